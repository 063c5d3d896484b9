/*
 * Fills in a suggested network port, protocol and note on extra ports for a game server by
 * matching its folder name against known game names. Apply is the only entry point and works on a
 * GameLaunchConfig that already exists. It only writes to a config whose port has not been chosen
 * yet, and Set writes all three port fields in one step. A folder name that matches no game leaves
 * the config unchanged, so the caller keeps its own defaults.
 */
using System;
using System.IO;

namespace ValbeBex
{
    public static class GamePortDefaults
    {
        public static void Apply(string folder, GameLaunchConfig config)
        {
            // A port already above 0 means it was chosen before, so it is never overwritten. A
            // null config is ignored.
            if (config == null || config.Port > 0) return;
            // Only the last path segment is matched, lowercased, by substring. The first branch
            // that matches wins, so the order settles overlaps. Example: a folder "ark-survival"
            // fails every earlier test and gets 7777 UDP with the peer and query note.
            string name = Path.GetFileName(folder).ToLowerInvariant();
            if (name.Contains("minecraft")) Set(config,25565,"TCP","Query optional: 25565 UDP");
            else if (name.Contains("rust")) Set(config,28015,"UDP","Query: 28016 UDP; RCON: 28016 TCP");
            else if (name.Contains("euro-truck") || name.Contains("ets2")) Set(config,27015,"TCP/UDP","Query-Bereich: 27015-27020");
            else if (name.Equals("eco") || name.Contains("eco-server")) Set(config,3000,"TCP","Web/HTTP: 3001 TCP; Steam Server: 3003 UDP");
            else if (name.Contains("valheim")) Set(config,2456,"UDP","Portbereich: 2456-2458 UDP");
            else if (name.Contains("palworld")) Set(config,8211,"UDP","Query: 27015 UDP");
            else if (name.Contains("satisfactory")) Set(config,7777,"TCP/UDP","");
            else if (name.Contains("project-zomboid")) Set(config,16261,"UDP","Spielerports ab 16262 UDP");
            else if (name.Contains("7-days")) Set(config,26900,"TCP/UDP","Bereich: 26900-26903");
            else if (name.Contains("arma")) Set(config,2302,"UDP","Bereich: 2302-2306 UDP");
            else if (name.Contains("ark")) Set(config,7777,"UDP","Peer: 7778 UDP; Query: 27015 UDP");
            else if (name.Contains("conan")) Set(config,7777,"UDP","Query: 27015 UDP");
            else if (name.Contains("v-rising")) Set(config,9876,"UDP","Query: 9877 UDP");
            else if (name.Contains("squad")) Set(config,7787,"UDP","Query: 27165 UDP");
            else if (name.Contains("killing-floor")) Set(config,7777,"UDP","Query: 27015 UDP; WebAdmin: 8080 TCP");
            else if (name.Contains("unturned")) Set(config,27015,"TCP/UDP","Weitere Ports: 27016-27017");
            else if (name.Contains("the-forest")) Set(config,8766,"UDP","Query: 27016 UDP");
            else if (name.Contains("space-engineers")) Set(config,27016,"UDP","");
            else if (name.Contains("assetto")) Set(config,9600,"TCP/UDP","HTTP: 8081 TCP");
            else if (name.Contains("dayz")) Set(config,2302,"UDP","Query: 27016 UDP");
            else if (name.Contains("enshrouded")) Set(config,15636,"UDP","Query: 15637 UDP");
            else if (name.Contains("dont-starve")) Set(config,10999,"UDP","");
            else if (name.Contains("counter-strike") || name.Contains("team-fortress") || name.Contains("garrys") || name.Contains("left-4-dead")) Set(config,27015,"TCP/UDP","Client/Query je nach Spiel");
        }

        /// <summary>
        /// Port, protocol and note are replaced together, so a note left over from an earlier
        /// default cannot stay next to a new port.
        /// </summary>
        private static void Set(GameLaunchConfig config,int port,string protocol,string additional)
        {
            config.Port=port;
            config.Protocol=protocol;
            config.AdditionalPorts=additional;
        }
    }
}
