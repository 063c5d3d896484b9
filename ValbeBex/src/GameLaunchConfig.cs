/*
 * Holds one game server's launch settings: port, executable, arguments, protocol and extra-port
 * notes.
 */
using System;

namespace ValbeBex
{
    [Serializable]
    public class GameLaunchConfig
    {
        public int Port;
        public string Executable = "";
        public string Arguments = "";
        public string Protocol = "TCP/UDP";
        public string AdditionalPorts = "";
    }
}
