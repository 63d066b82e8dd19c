using System;
using System.Collections.Generic;

namespace UnityAC
{
    /// <summary>
    /// Display is matched case-insensitively by SocialModel.
    /// </summary>
    internal sealed class FriendEntry
    {
        public string Display;
        public bool Online;
    }

    // Everything the window shows, in one place. Only the dispatch thread
    // touches it, so there is no locking here.
    internal sealed class SocialModel
    {
        public readonly List<FriendEntry> Friends = new List<FriendEntry>();
        public readonly List<string> Squelched = new List<string>();
        public readonly MessageStore Messages = new MessageStore();

        public string Me = string.Empty;             // my character name
        public string Status = string.Empty;         // one line for the status bar
        public string WebCode = string.Empty;

        public DateTime WebCodeExpiresUtc;

        public bool AppearOffline;

        // Identities are case-insensitive, so every lookup here compares the
        // same way.
        public string MeIdentity { get { return Me.ToLowerInvariant(); } }

        public FriendEntry FindFriend(string display)
        {
            // Returns the first case-insensitive match, or null when there is none.
            foreach (FriendEntry f in Friends)
                if (String.Equals(f.Display, display, StringComparison.OrdinalIgnoreCase))
                    return f;
            return null;
        }

        public bool IsSquelched(string display)
        {
            foreach (string s in Squelched)
                if (String.Equals(s, display, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }
    }
}
