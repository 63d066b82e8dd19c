using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using DecalHost;
using UnityAC;
using VirindiViewService;
using VirindiViewService.Controls;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UnityAC.Tests
{
    // A fresh UnityAC folder (unity.ini, key, messages), and the relay stand-in when a test wants one.
    internal sealed class World : IDisposable
    {
        /// <summary>
        /// All World instances in one test run share this one folder. The process id keeps separate
        /// runs apart.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "unityac-tests-" + Process.GetCurrentProcess().Id);
        public static string UnityFolder { get { return Path.Combine(Folder, "UnityAC"); } }
        public static string Ini { get { return Path.Combine(UnityFolder, "unity.ini"); } }

        /// <summary>
        /// This runs once per process, so every test points the plugin at the same Folder, which
        /// Dispose empties after each test.
        /// </summary>
        static World()
        {
            // Before anything reads Identity.Folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
        }

        /// <summary>
        /// Null when withRelay is false, and Dispose checks for that.
        /// </summary>
        private readonly Process relay;
        private readonly List<Player> players = new List<Player>();

        public World(bool withRelay = true, string moderator = "")
        {
            if (!withRelay) return;
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Relay.exe");
            // The executable path is quoted so a base directory with spaces still works.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\" 0 " + moderator);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            relay = Process.Start(start);
            // The relay must print the pin and then the port as its first two stdout lines.
            // ReadLine blocks until they arrive, so the constructor returns only after the relay
            // is ready.
            string pin = relay.StandardOutput.ReadLine();
            string port = relay.StandardOutput.ReadLine();
            Directory.CreateDirectory(UnityFolder);
            // This ini is written before any Login, so the plugin starts with these values. The
            // port and pin lines are written exactly as the relay printed them.
            File.WriteAllText(Ini, "RelayHost=localhost\n" + port + "\n" + pin + "\n");
        }

        /// <summary>
        /// Nothing is pumped here. Adding the player to the list lets Until drive its frames and
        /// lets Dispose log it off.
        /// </summary>
        public Player Login(string name, int optionFlags = 0)
        {
            Player player = new Player(name, optionFlags);
            players.Add(player);
            return player;
        }

        public Player Connect(string name, int optionFlags = 0)
        {
            Player player = Login(name, optionFlags);
            // Connected also needs Model.Me to be set, so this waits for the relay to confirm the
            // identity, not just for the socket to open.
            Until(() => player.Connected, name + " connected");
            return player;
        }

        // Pumps every player's frames until done() holds.
        public void Until(Func<bool> done, string what)
        {
            // Pumping stops at 20 seconds. The assertion calls done() once more, and on timeout
            // the message names what was awaited.
            Pump(done, 20);
            Assert.True(done(), "Timed out waiting for: " + what);
        }

        // Pumps for a while, for what must not happen.
        public void Settle()
        {
            // Because done is always false, this pumps for the full 1.5 seconds.
            Pump(() => false, 1.5);
        }

        private void Pump(Func<bool> done, double seconds)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            // done() is checked before the first frame, so a condition that already holds returns
            // at once.
            while (!done() && DateTime.UtcNow < deadline)
            {
                // ToArray copies the list, so it can change during a frame without breaking the
                // loop.
                foreach (Player player in players.ToArray()) player.Host.Frame();
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            // Players who already left are skipped by Leave's own flag.
            foreach (Player player in players) player.Leave();
            if (relay != null)
            {
                relay.Kill();
                relay.Dispose();
            }
            // The recursive delete removes the ini, key and messages, so the next test starts from
            // nothing.
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        }
    }

    // One character in the Decal host stand-in with the plugin loaded.
    internal sealed class Player
    {
        /// <summary>
        /// Each player has its own host, so each has its own plugin instance and chat log.
        /// </summary>
        public readonly Host Host = new Host();
        public readonly string Name;
        private bool left;

        public Player(string name, int optionFlags)
        {
            Name = name;
            Host.LoadPlugins(typeof(PluginCore).Assembly);
            // The flags are set before Login so the plugin sees them as the character logs in.
            Host.Core.CharacterFilter.CharacterOptionFlags = optionFlags;
            Host.Login(name, "Test");
        }

        /// <summary>
        /// This relies on the plugin being the first one the host loaded.
        /// </summary>
        public PluginCore Plugin { get { return (PluginCore)Host.Plugins[0]; } }
        public SocialModel Model { get { return Plugin.model; } }
        public bool Connected { get { return Plugin.relay != null && Plugin.relay.IsConnected && Model.Me.Length > 0; } }

        public bool Saw(string text)
        {
            // The whole chat history is scanned for a substring, so a line from any earlier frame
            // still counts.
            foreach (string line in Host.Chat)
                if (line.Contains(text)) return true;
            return false;
        }

        public void Type(string line)
        {
            Host.Type(line);
        }

        public void Leave()
        {
            // The flag turns repeat calls into no-ops, which lets tests call Leave before
            // World.Dispose does.
            if (left) return;
            left = true;
            Host.Logoff();
        }

        /// <summary>
        /// Both properties read private UnityWindow fields by name, so renaming those fields breaks
        /// them.
        /// </summary>
        public HudView View { get { return WindowField("view"); } }
        public HudView Popup { get { return WindowField("popup"); } }

        // The window's controls, in the order the window built them.
        public List<T> Controls<T>() where T : HudControl
        {
            List<T> found = new List<T>();
            // The walk is depth-first and adds each parent before its children, which gives the
            // build order.
            Walk(View.Controls.HeadControl, found);
            return found;
        }

        public HudButton Button(string text)
        {
            // Returns the first match in build order, or null when no button has that text.
            return Controls<HudButton>().Find(b => b.Text == text);
        }

        private HudView WindowField(string name)
        {
            return (HudView)typeof(UnityWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(Plugin.ui);
        }

        private static void Walk<T>(HudControl control, List<T> found) where T : HudControl
        {
            if (control is T) found.Add((T)control);
            HudFixedLayout layout = control as HudFixedLayout;
            // Only HudFixedLayout children and HudTabView tabs are entered. Controls inside any
            // other kind of container are not found.
            if (layout != null) foreach (HudControl child in layout.Children) Walk(child, found);
            HudTabView tabs = control as HudTabView;
            if (tabs != null) foreach (HudControl tab in tabs.Tabs) Walk(tab, found);
        }
    }
}
