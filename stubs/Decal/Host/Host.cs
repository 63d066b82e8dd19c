// A stand-in for Decal's part in the Asheron's Call client, not Decal itself: a console program that
// loads VirindiViewService and a plugin assembly, creates and starts its PluginBase classes, logs in
// the character named on its command line, raises RenderFrame about 20 times a second, and takes
// each line of standard input as text typed into the chat bar. Two lines of its own stand for the
// game's mouse and options: "!click Name@Server" clicks the newest chat link that shows that text,
// and "!offline on|off" sets the game's Appear Offline option. At end of input it logs off.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Decal.Adapter;

namespace DecalHost
{
    public sealed class Host
    {
        // The game's Appear Offline bit in CharacterOptionFlags.
        public const int AppearOfflineOption = 0x1000;

        private static readonly Regex ChatLink = new Regex(@"<Tell:IIDString:(-?\d+):([^>]*)>(.*?)<\\Tell>");

        public readonly CoreManager Core = new CoreManager();
        public readonly List<string> Chat = new List<string>();
        public readonly List<PluginBase> Plugins = new List<PluginBase>();
        public string ChatBar = string.Empty;

        public Host()
        {
            Core.Actions.ChatOutput = delegate(string text, int color, int window)
            {
                Chat.Add(text);
                Console.WriteLine("[window " + window + ", color " + color + "] " + text);
            };
            Core.Actions.ChatBarOutput = delegate(string text)
            {
                ChatBar = text;
                Console.WriteLine("[chat bar] " + text);
            };
        }

        // Decal's services, VirindiViewService among them, are up before any plugin starts.
        public void LoadPlugins(Assembly assembly)
        {
            Assembly.Load("VirindiViewService");
            foreach (Type type in assembly.GetTypes())
            {
                if (type.IsAbstract || !type.IsSubclassOf(typeof(PluginBase))) continue;
                PluginBase plugin = (PluginBase)Activator.CreateInstance(type);
                Plugins.Add(plugin);
                plugin.Start(Core);
            }
        }

        public void Login(string name, string server)
        {
            Core.CharacterFilter.Name = name;
            Core.CharacterFilter.Server = server;
            Core.CharacterFilter.RaiseLoginComplete();
        }

        public void Type(string line)
        {
            if (line.StartsWith("!click ", StringComparison.Ordinal))
            {
                Click(line.Substring(7).Trim());
            }
            else if (line.StartsWith("!offline ", StringComparison.Ordinal))
            {
                bool on = line.Substring(9).Trim() == "on";
                Core.CharacterFilter.CharacterOptionFlags = on
                    ? Core.CharacterFilter.CharacterOptionFlags | AppearOfflineOption
                    : Core.CharacterFilter.CharacterOptionFlags & ~AppearOfflineOption;
            }
            else if (!Core.RaiseCommandLineText(line))
            {
                Console.WriteLine("You say, \"" + line + "\"");
            }
        }

        // Clicks the newest chat link that shows this text.
        public bool Click(string shown)
        {
            for (int i = Chat.Count - 1; i >= 0; i--)
            {
                foreach (Match link in ChatLink.Matches(Chat[i]))
                {
                    if (!string.Equals(link.Groups[3].Value, shown, StringComparison.OrdinalIgnoreCase)) continue;
                    Core.RaiseChatNameClicked(int.Parse(link.Groups[1].Value, CultureInfo.InvariantCulture),
                        link.Groups[2].Value);
                    return true;
                }
            }
            Console.WriteLine("No chat link shows " + shown + ".");
            return false;
        }

        public void Frame()
        {
            Core.RaiseRenderFrame();
        }

        public void Logoff()
        {
            Core.CharacterFilter.RaiseLogoff();
            foreach (PluginBase plugin in Plugins) plugin.Stop();
        }

        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: DecalHost.exe <character name> <server> <plugin.dll>");
                return 2;
            }
            Host host = new Host();
            host.LoadPlugins(Assembly.LoadFrom(args[2]));
            host.Login(args[0], args[1]);

            Queue<string> typed = new Queue<string>();
            bool ended = false;
            Thread reader = new Thread(delegate()
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                    lock (typed) typed.Enqueue(line);
                lock (typed) ended = true;
            });
            reader.IsBackground = true;
            reader.Start();

            // The game thread: typed lines and frames, one after another.
            while (true)
            {
                string[] lines;
                bool done;
                lock (typed)
                {
                    lines = typed.ToArray();
                    typed.Clear();
                    done = ended;
                }
                foreach (string line in lines) host.Type(line);
                host.Frame();
                if (done) break;
                Thread.Sleep(50);
            }
            host.Logoff();
            return 0;
        }
    }
}
