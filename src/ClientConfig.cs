/*
 * Reads and writes the client's settings as key=value lines in a file under the Identity folder.
 * Load starts from the defaults and overrides them with any recognised keys. If the file is
 * absent, Load creates it with the defaults. Save writes default values back as empty values,
 * which a later Load reads as a request for the built-in value. Chat windows are kept internally
 * as numbers 1-5 and shown to the user as Main or 1-4; ParseChatWindows and FormatChatWindows
 * convert between the two forms.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityAC
{
    /// <summary>
    /// Everything about how THIS player's client behaves, in unity.ini in the UnityAC
    /// folder under Application Data.
    /// </summary>
    internal sealed class ClientConfig
    {
        public const string DefaultRelayHost = "relay.chat-relay.example";
        public const string DefaultPinSha256 = "bf6334e6ffb33dc5fb656a64235cc5520c953af97adf672a6fcbcae74fc4d28f";

        // AC/Virindi chat colours. 13 is white.
        public const int DefaultChatColor = 13;

        /// <summary>1 = the main chat tab, 2-5 = the chat windows drawn above it.</summary>
        public const int MainChatWindow = 1;
        public const int LastChatWindow = 5;

        /// <summary>
        /// Internal 1 becomes Main and every other number drops by one, so window 3 is labelled 2.
        /// </summary>
        public static string ChatWindowLabel(int target)
        {
            return target == MainChatWindow ? "Main" : (target - 1).ToString(CultureInfo.InvariantCulture);
        }

        public string RelayHost = DefaultRelayHost;
        public int RelayPort = Protocol.DefaultPort;
        public string PinSha256 = DefaultPinSha256;

        public bool Enabled = true;
        public int ChatColor = DefaultChatColor;

        /// <summary>Which chat tabs Unity writes to. 1 is the main tab, 2-5 are pop-out windows.</summary>
        public readonly List<int> ChatWindows = new List<int> { MainChatWindow };

        /// <summary>
        /// Names from Ignore= lines, split on ';', trimmed and kept once each in first-seen order.
        /// Save writes them back in the same semicolon form.
        /// </summary>
        public readonly List<string> LegacyIgnored = new List<string>();

        public static readonly string FilePath = Path.Combine(Identity.Folder, "unity.ini");

        // Unity's own relay is used unless you point unity.ini somewhere else
        private bool UsesDefaultRelay
        {
            // The host is compared after trimming and without regard to case, so spacing or casing
            // changes still count as the built-in host.
            get { return string.Equals(RelayHost.Trim(), DefaultRelayHost, StringComparison.OrdinalIgnoreCase); }
        }

        public static ClientConfig Load()
        {
            ClientConfig config = new ClientConfig();
            // A missing file is written with the defaults before they are returned, so the file
            // exists afterwards.
            if (!File.Exists(FilePath))
            {
                config.Save();
                return config;
            }

            // Host and pin are held until every line is read, because whether the pin is kept
            // depends on the final host.
            string host = null;
            string pin = null;

            foreach (string raw in File.ReadAllLines(FilePath))
            {
                string line = raw.Trim();
                // Blank lines and lines starting with # are skipped.
                if (line.Length == 0 || line[0] == '#') continue;

                int at = line.IndexOf('=');
                // Lines with no '=' or with an empty key are ignored. Only the first '=' splits
                // the line, so a value may contain more of them.
                if (at <= 0) continue;

                // Keys match without regard to case. Unknown keys fall through the switch and
                // change nothing.
                string key = line.Substring(0, at).Trim().ToLowerInvariant();
                string value = line.Substring(at + 1).Trim();
                int number;

                switch (key)
                {
                    case "relayhost":
                        host = value;
                        break;

                    case "relayport":
                        // A non-numeric or out-of-range port leaves the default in place. This
                        // includes the empty value that Save writes for the default port.
                        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number)
                            && number > 0 && number < 65536)
                        {
                            config.RelayPort = number;
                        }
                        break;

                    case "pinsha256":
                        pin = value;
                        break;

                    case "enabled":
                        // Only false (in any case) and 0 disable the client; any other value, even
                        // an empty one, enables it.
                        config.Enabled = !value.Equals("false", StringComparison.OrdinalIgnoreCase)
                                         && value != "0";
                        break;

                    case "chatcolor":
                        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                            config.ChatColor = number;
                        break;

                    case "chatwindows":
                    {
                        List<int> parsed = ParseChatWindows(value);
                        // If no token parses, the earlier list (Main by default) stays, so the
                        // client is never left with no window.
                        if (parsed.Count > 0)
                        {
                            config.ChatWindows.Clear();
                            config.ChatWindows.AddRange(parsed);
                        }
                        break;
                    }

                    case "ignore":
                        string[] names = value.Split(';');
                        for (int i = 0; i < names.Length; i++)
                        {
                            string name = names[i].Trim();
                            // Duplicates are dropped using a case-sensitive comparison.
                            if (name.Length > 0 && !config.LegacyIgnored.Contains(name))
                                config.LegacyIgnored.Add(name);
                        }
                        break;
                }
            }

            // An empty RelayHost, which is what Save writes for the built-in relay, keeps the
            // default host.
            if (!string.IsNullOrEmpty(host))
                config.RelayHost = host;

            // The built-in certificate is bound to the built-in relay only. Changing
            // RelayHost does not change it, so an edit to unity.ini must never be able to
            // talk the client into trusting a relay this build has no business trusting.
            if (!string.IsNullOrEmpty(pin))
                config.PinSha256 = pin;
            else if (!config.UsesDefaultRelay)
                config.PinSha256 = string.Empty;

            return config;
        }

        public void Save()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# Unity - cross-server chat for Asheron's Call");
            sb.AppendLine("# Changes made with /unity commands are saved here automatically.");
            sb.AppendLine();
            sb.AppendLine("# Leave RelayHost, RelayPort and PinSha256 empty to use the built-in relay.");
            // Default host and port are written as empty, and Load reads empty as the built-in
            // value.
            sb.AppendLine("RelayHost=" + (UsesDefaultRelay ? string.Empty : RelayHost));
            sb.AppendLine("RelayPort=" + (RelayPort == Protocol.DefaultPort ? string.Empty
                : RelayPort.ToString(CultureInfo.InvariantCulture)));
            sb.AppendLine("# Only needed for another relay that uses a self-signed certificate.");
            // The pin is left empty only when both host and pin are the built-in ones. With a
            // custom host, the pin is written as it is, even when empty.
            sb.AppendLine("PinSha256=" + (UsesDefaultRelay && PinSha256 == DefaultPinSha256 ? string.Empty : PinSha256));
            sb.AppendLine("Enabled=" + (Enabled ? "true" : "false"));
            sb.AppendLine("ChatColor=" + ChatColor.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("# Any of Main, 1, 2, 3, 4 - which chat windows Unity writes to.");
            sb.AppendLine("ChatWindows=" + FormatChatWindows(ChatWindows));
            if (LegacyIgnored.Count > 0)
                sb.AppendLine("Ignore=" + string.Join(";", LegacyIgnored.ToArray()));

            // The folder is created first because Load may call Save before anything exists there.
            Directory.CreateDirectory(Identity.Folder);
            File.WriteAllText(FilePath, sb.ToString());
        }

        /// <summary>"Main", "1" .. "4" and back to internal numbers (Main = 1, then +1).</summary>
        public static List<int> ParseChatWindows(string text)
        {
            List<int> result = new List<int>();
            // Commas, spaces and semicolons all separate tokens. A null text gives an empty list.
            string[] parts = (text ?? string.Empty).Split(new char[] { ',', ' ', ';' },
                StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                string token = parts[i].Trim().ToLowerInvariant();
                int window;
                // Example: Main, 2, 7 gives 1 for Main and 3 for 2, skips 7 as out of range, and
                // returns [1, 3].
                if (token == "main" || token == "m")
                {
                    window = MainChatWindow;
                }
                else if (int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out window)
                         && window >= 1 && window <= 4)
                {
                    // "1".."4" are pop-out windows 1..4, which are wParams 2..5
                    window = window + 1;
                }
                else
                {
                    // Unknown tokens are skipped without any error.
                    continue;
                }

                // Repeats are kept once and the result is sorted, so 3 main 3 becomes [1, 4].
                if (!result.Contains(window)) result.Add(window);
            }
            result.Sort();
            return result;
        }

        public static string FormatChatWindows(List<int> windows)
        {
            List<string> labels = new List<string>();
            foreach (int window in windows)
                labels.Add(ChatWindowLabel(window));
            // Reverses ParseChatWindows: [1, 3] gives Main, 2.
            return string.Join(", ", labels.ToArray());
        }
    }
}
