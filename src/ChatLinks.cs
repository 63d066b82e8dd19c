using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityAC
{
    /// <summary>
    /// Turns a player into an AC chat link (<Tell>...<\Tell>), so handles and
    /// @names in Global and Private chat are clickable.
    /// 
    /// The target travels behind a small index that we keep a table of.
    /// </summary>
    internal sealed class ChatLinks
    {
        /// <summary>
        /// Every link carries this same value. Only the index after it differs.
        /// </summary>
        public const int LinkId = 1431193940; // U N I T

        /// <summary>
        /// A ring of remembered targets: link 2000 reuses the slot of link 0.
        /// </summary>
        private const int Capacity = 2000;

        private readonly string[] targets = new string[Capacity];
        private int next;

        public string Link(string name, string server)
        {
            string identity = name + "@" + server;
            int id = next++;
            // The entry keeps its own id so a reused slot is not mistaken for an old link. Ids 5
            // and 2005 share slot 5, and once 2005 is stored, resolving 5 fails the prefix check.
            targets[id % Capacity] = id.ToString(CultureInfo.InvariantCulture) + "|" + identity;

            return "<Tell:IIDString:" + LinkId.ToString(CultureInfo.InvariantCulture)
                 + ":" + id.ToString(CultureInfo.InvariantCulture) + ">"
                 + identity + "<\\Tell>";
        }

        /// <summary>Resolve a link index to its Name@Server, if it is still remembered.</summary>
        public bool TryResolve(string text, out string display)
        {
            display = null;
            int id;
            // Negative ids are refused because `%` would give a negative index.
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out id) || id < 0)
                return false;

            string entry = targets[id % Capacity];
            string prefix = id.ToString(CultureInfo.InvariantCulture) + "|";
            if (entry == null || !entry.StartsWith(prefix, StringComparison.Ordinal))
                return false;

            display = entry.Substring(prefix.Length);
            return true;
        }

        /// <summary>Link every Name@Server handle in a comma separated list.</summary>
        public string LinkList(List<string> displays)
        {
            List<string> parts = new List<string>();
            foreach (string display in displays)
            {
                string name, server;
                // Entries that do not split into a name and a server are shown as cleaned text
                // without a link.
                parts.Add(Protocol.TrySplitIdentity(display, out name, out server)
                          ? Link(name, server)
                          : Protocol.CleanText(display));
            }
            return string.Join(", ", parts.ToArray());
        }
    }
}
