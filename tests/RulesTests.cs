/*
 * Tests the rules that the manager's jobs rest on: port defaults chosen from a folder name, a
 * launch dialog that drops extra ports once the port changes, start commands picked by file
 * extension, firewall rules written to a file under HOME, the check for folders that may be
 * removed, and config defaults. ManagerTest's constructor has already cleared the manager folder,
 * so ConfigStore starts with no config file.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using ValbeBex;
using Xunit;

namespace VeldeTo.Tests
{
    /// <summary>
    /// The rules the jobs rest on: port defaults, launch configs, start commands, firewall rules
    /// and the folder checks.
    /// </summary>
    public class RulesTests : ManagerTest
    {
        [Fact]
        public void PortDefaultsFollowTheNameInTheirOrderAndKeepAChosenPort()
        {
            // apply runs the defaults for a folder of that name under ServerRoot and joins the
            // resulting port, protocol and extra ports into one string.
            Func<string, GameLaunchConfig, string> apply = (name, config) =>
            {
                GamePortDefaults.Apply(Path.Combine(AppPaths.ServerRoot, name), config);
                return config.Port + " " + config.Protocol + " " + config.AdditionalPorts;
            };
            Assert.Equal("7777 UDP Peer: 7778 UDP; Query: 27015 UDP", apply("ark-survival", new GameLaunchConfig()));
            // A folder named after two games gets the Minecraft ports, not the Rust ones.
            Assert.Equal("25565 TCP Query optional: 25565 UDP", apply("Minecraft-Rust", new GameLaunchConfig()));
            Assert.Equal("3000 TCP Web/HTTP: 3001 TCP; Steam Server: 3003 UDP", apply("eco", new GameLaunchConfig()));
            // "economy" gets nothing, shown as port 0, "TCP/UDP" and no extras, while "eco"
            // matches, so the name is not matched as a plain substring.
            Assert.Equal("0 TCP/UDP ", apply("economy", new GameLaunchConfig()));
            // A config that already has a port keeps its port, protocol and extras.
            Assert.Equal("27020 TCP 27021", apply("rust", new GameLaunchConfig { Port = 27020, Protocol = "TCP", AdditionalPorts = "27021" }));
            // A null config must not throw.
            GamePortDefaults.Apply("rust", null);
        }

        [Fact]
        public void LaunchConfigKeepsExtraPortsOnlyForTheUnchangedPort()
        {
            string folder = Instance("squad", "server.exe");
            Ui.Run(() =>
            {
                // Keeping port 27015 keeps the extra port "27016"; changing it to 27020 clears the
                // extras to "".
                foreach (var (port, extra) in new[] { (27015, "27016"), (27020, "") })
                {
                    var dialog = new GameLaunchConfigForm(folder, new GameLaunchConfig { Executable = "server.exe", Port = 27015, AdditionalPorts = "27016" });
                    Ui.Field<CheckBox>(dialog, "firewallBox").Checked = false;
                    Ui.Field<NumericUpDown>(dialog, "portBox").Value = port;
                    // Save is not public, so it is invoked by reflection.
                    Ui.Call(dialog, "Save");
                    Assert.Equal(DialogResult.OK, dialog.DialogResult);
                    Assert.Equal(extra, dialog.Result.AdditionalPorts);
                    dialog.Dispose();
                }
            });
        }

        [Fact]
        public void StartInfoDependsOnTheExtension()
        {
            // The path holds a space to show how each case quotes it.
            Func<string, string> start = file => { var p = GameServerDashboardForm.BuildStartInfo("/srv/a b/" + file, "-x 1", "/srv/a b"); return p.FileName + " " + p.Arguments; };
            // .bat and .cmd, in any case, run through COMSPEC /c, with the quoted path and the
            // arguments inside one outer pair of quotes.
            Assert.Equal(Environment.GetEnvironmentVariable("COMSPEC") + " /c \"\"/srv/a b/start.bat\" -x 1\"", start("start.bat"));
            Assert.Equal(Environment.GetEnvironmentVariable("COMSPEC") + " /c \"\"/srv/a b/run.CMD\" -x 1\"", start("run.CMD"));
            // .ps1 goes through powershell -File; .jar through java.exe with the arguments before
            // -jar and --nogui after it; any other file runs directly.
            Assert.Equal("powershell.exe -NoProfile -ExecutionPolicy Bypass -File \"/srv/a b/start.ps1\" -x 1", start("start.ps1"));
            Assert.Equal("java.exe -x 1 -jar \"/srv/a b/paper.jar\" --nogui", start("paper.jar"));
            Assert.Equal("/srv/a b/server.exe -x 1", start("server.exe"));
            var info = GameServerDashboardForm.BuildStartInfo("/srv/server.exe", "", "/srv");
            // A shell-less start with both streams redirected lets the output be read.
            Assert.Equal(("/srv", false, true, true), (info.WorkingDirectory, info.UseShellExecute, info.RedirectStandardOutput, info.RedirectStandardError));
        }

        [Fact]
        public void FirewallRulesFilterTheNameSplitTheProtocolAndCheckThePort()
        {
            // HOME points at a temp folder because the rules file is written there; finally
            // restores it.
            string home = Temp("home"), oldHome = Environment.GetEnvironmentVariable("HOME");
            Environment.SetEnvironmentVariable("HOME", home);
            try
            {
                // "My Server!&x" is filtered to "My Serverx"; "&&" filters to nothing and falls
                // back to "Gameserver"; "TCP/UDP" gives one rule per protocol. The third call
                // replaces the 27015 rules instead of adding to them, and the new rules end up
                // after the 8211 rule.
                FirewallManager.UpdateRule("My Server!&x", new GameLaunchConfig { Port = 27015, Protocol = "TCP/UDP" });
                FirewallManager.UpdateRule("&&", new GameLaunchConfig { Port = 8211, Protocol = "UDP" });
                FirewallManager.UpdateRule("My Server!&x", new GameLaunchConfig { Port = 27016, Protocol = "TCP/UDP" });
                Assert.Equal(new[]
                {
                    "name=VeldeTo Gameserver UDP|dir=in|action=allow|protocol=UDP|localport=8211|profile=any|",
                    "name=VeldeTo My Serverx TCP|dir=in|action=allow|protocol=TCP|localport=27016|profile=any|",
                    "name=VeldeTo My Serverx UDP|dir=in|action=allow|protocol=UDP|localport=27016|profile=any|",
                }, File.ReadAllLines(Path.Combine(home, ".veldeto-firewall-rules")));
                // Port 0 throws ArgumentOutOfRangeException; an unknown protocol throws with a
                // message.
                Assert.Throws<ArgumentOutOfRangeException>(() => FirewallManager.UpdateRule("x", new GameLaunchConfig { Port = 0 }));
                Assert.Equal("Ungültiges Netzwerkprotokoll.", Assert.Throws<InvalidOperationException>(() => FirewallManager.UpdateRule("x", new GameLaunchConfig { Port = 1, Protocol = "ICMP" })).Message);
            }
            finally { Environment.SetEnvironmentVariable("HOME", oldHome); }
        }

        [Fact]
        public void OnlyFoldersBelowServerAreSafeToRemove()
        {
            // Only a folder strictly below ServerRoot passes. The root itself, a sibling whose
            // name starts with the root's text, a path that ".." takes above the root and a blank
            // path all fail.
            string root = AppPaths.ServerRoot;
            Assert.True(GameServerRemoval.IsSafeServerFolder(Path.Combine(root, "rust")));
            Assert.False(GameServerRemoval.IsSafeServerFolder(root));
            Assert.False(GameServerRemoval.IsSafeServerFolder(root + "X/rust"));
            Assert.False(GameServerRemoval.IsSafeServerFolder(Path.Combine(root, "..")));
            Assert.False(GameServerRemoval.IsSafeServerFolder(" "));
            string outside = Temp("outside");
            // Removal refuses a folder outside the root and leaves it in place.
            Assert.Throws<InvalidOperationException>(() => GameServerRemoval.BackupAndDelete(outside, false));
            Assert.True(Directory.Exists(outside));
        }

        [Fact]
        public void ConfigStoreFallsBackToDefaults()
        {
            // With no config file, Load returns defaults and a token of 64 lowercase hex digits.
            var missing = ConfigStore.Load();
            Assert.Equal(("VeldeTo", 8766, false, "Deutsch"), (missing.ServerName, missing.RemoteWebPort, missing.RemoteWebEnabled, missing.Language));
            Assert.Matches("^[0-9a-f]{64}$", missing.RemoteWebToken);
            // Truncated XML falls back to the defaults too, with a different token than the first
            // load, so each fallback makes a new one.
            File.WriteAllText(ConfigStore.ConfigFile, "<ManagerConfig><ServerName>");
            Assert.Equal("VeldeTo", ConfigStore.Load().ServerName);
            Assert.NotEqual(missing.RemoteWebToken, ConfigStore.Load().RemoteWebToken);
        }
    }
}
