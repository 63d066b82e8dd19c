/*
 * Holds the shared text protocol: verb and error-code constants, escaping and splitting of
 * tab-separated fields, name and identity cleanup, paginated list lines, unix-time helpers and
 * token hashing. Encode escapes each field and joins them with tabs, and Decode reverses this, so
 * a line built by Encode splits back into the same fields. CleanText feeds CleanName and
 * CleanServer, which TrySplitIdentity applies before Identity lowercases the pair into one key.
 * EncodeList measures entries and cuts pages, handing each page to EncodeListLine and then Encode.
 * DeriveToken, TokenHash and Fingerprint chain: a derived token decodes to 32 bytes, hashes to
 * hex, and the fingerprint is that hex's prefix.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace UnityAC
{
    // UnityAC wire protocol — the channel relay and the plugin MUST stay in sync.
    //
    // Framing: LF-delimited lines over TCP (relay default port 7654),
    // max 4096 bytes per line. Every line is one logical record; the first field is its verb.
    //
    // Fields are TAB separated. Within a field TAB/CR/LF/backslash ride as \t \r \n \\,
    // so decoding is per-field and unambiguous.
    public static class Protocol
    {
        public const int Version = 2;

        // Oldest plugin version the current relay still speaks.
        public const int MinVersion = 1;
        public const int DefaultPort = 7654;
        public const int MaxLineBytes = 4096;
        public const int MaxMessageLength = 300;
        public const int MaxNameLength = 32;
        public const int MaxServerLength = 48;
        public const int MaxFriends = 200;
        public const int MaxSquelches = 500;
        public const int MaxInbox = 100;         // pending PMs stored per identity
        public const int InboxDays = 30;         // pending PMs expire after this
        /// <summary>
        /// This sits below MaxLineBytes so a page, plus its verb and first-page flag, stays inside
        /// one wire line.
        /// </summary>
        public const int MaxListLineBytes = 3000; // paginate list lines past this

        public const string GlobalChannel = "global";

        // Client -> server
        public const string Hello = "HELLO";
        public const string Say = "SAY";
        public const string Who = "WHO";
        public const string Mod = "MOD";
        public const string Ping = "PING";
        public const string Pm = "PM";
        public const string Ack = "ACK";
        public const string Friend = "FRIEND";
        public const string Squelch = "SQUELCH";
        public const string Presence = "PRESENCE";
        public const string Report = "REPORT";
        public const string Web = "WEB";

        public const int MaxReportReasonLength = 200;

        // Server -> client
        public const string Welcome = "WELCOME";
        public const string Msg = "MSG";
        public const string Sys = "SYS";
        public const string Err = "ERR";
        public const string Pong = "PONG";
        public const string PmIn = "PMIN";
        public const string PmOut = "PMOUT";
        public const string WebCode = "WEBCODE";
        public const string Friends = "FRIENDS";
        public const string FriendStatus = "FSTATUS";
        public const string Squelched = "SQUELCHED";

        public const string ModeratorFlag = "m";
        public const string HiddenFlag = "h";

        // WEB actions.
        public const string WebLink = "link";
        public const string WebStatus = "status";
        public const string WebUnlink = "unlink";

        // FRIEND / SQUELCH actions.
        public const string ListAdd = "add";
        public const string ListRemove = "remove";

        // PRESENCE states.
        public const string PresenceOnline = "online";
        public const string PresenceHidden = "hidden";

        public const string StatusOn = "on";
        public const string StatusOff = "off";

        // ERR codes (stable; UI keys off these, not the human text).
        public const string ErrBadHello = "BAD_HELLO";
        public const string ErrVersion = "VERSION";
        public const string ErrNameTaken = "NAME_TAKEN";
        public const string ErrBanned = "BANNED";
        public const string ErrReplaced = "REPLACED";
        public const string ErrKicked = "KICKED";
        public const string ErrFull = "FULL";
        public const string ErrMuted = "MUTED";
        public const string ErrRate = "RATE";
        public const string ErrTooLong = "TOO_LONG";
        public const string ErrEmpty = "EMPTY";
        public const string ErrNotModerator = "NOT_MOD";
        public const string ErrBadTarget = "BAD_TARGET";
        public const string ErrUnknown = "UNKNOWN";
        public const string ErrInboxFull = "INBOX_FULL";
        public const string ErrListFull = "LIST_FULL";

        // Fatal codes: the client must not reconnect-loop after these.
        public static bool IsFatal(string code)
        {
            // Only these six codes count as fatal. RATE, MUTED, FULL and every other code return
            // false, and so does null.
            return code == ErrBadHello || code == ErrVersion || code == ErrNameTaken ||
                   code == ErrBanned || code == ErrReplaced || code == ErrKicked;
        }

        /// <summary>
        /// Encode("PM", "a&lt;TAB&gt;b") yields PM, a tab, then a, backslash, t, b. With no fields
        /// the result is an empty string.
        /// </summary>
        public static string Encode(params string[] fields)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < fields.Length; i++)
            {
                if (i > 0)
                {
                    sb.Append('\t');
                }
                // A null field is sent as an empty field, so the field count on the wire still
                // matches the argument count.
                Escape(sb, fields[i] ?? string.Empty);
            }
            return sb.ToString();
        }

        /// <summary>
        /// line must be non-null, because its length is read without a check. The result always
        /// holds at least one field: an empty line decodes to a single empty string, and n tabs
        /// give n+1 fields.
        /// </summary>
        public static string[] Decode(string line)
        {
            List<string> result = new List<string>();
            StringBuilder current = new StringBuilder();
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '\t')
                {
                    result.Add(current.ToString());
                    current.Length = 0;
                    continue;
                }
                // A backslash that is the last character fails this test and is kept literally. An
                // unknown escape such as backslash-x keeps only the x.
                if (c == '\\' && i + 1 < line.Length)
                {
                    char next = line[++i];
                    switch (next)
                    {
                        case 'n': current.Append('\n'); break;
                        case 'r': current.Append('\r'); break;
                        case 't': current.Append('\t'); break;
                        // This default branch also turns a doubled backslash back into one
                        // backslash.
                        default: current.Append(next); break;
                    }
                    continue;
                }
                current.Append(c);
            }
            result.Add(current.ToString());
            return result.ToArray();
        }

        public static string Field(string[] fields, int index)
        {
            // An index past the end gives an empty string instead of throwing, so optional
            // trailing fields can be read freely.
            return fields != null && index < fields.Length ? fields[index] : string.Empty;
        }

        private static void Escape(StringBuilder sb, string value)
        {
            foreach (char ch in value)
            {
                switch (ch)
                {
                    // Escaping the backslash itself is what keeps a literal backslash followed by
                    // n from decoding as a newline.
                    case '\\': sb.Append("\\\\"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    default: sb.Append(ch); break;
                }
            }
        }

        // Strip control characters and angle brackets so nothing can be re-sent
        // into game chat as markup.
        public static string CleanText(string text)
        {
            if (text == null)
            {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder(text.Length);
            foreach (char ch in text)
            {
                // Tab, CR and LF are below 32, so they are dropped along with DEL and angle
                // brackets. For example, "  <b>hi</b> " becomes "bhi/b" after the Trim below.
                if (ch < 32 || ch == 127 || ch == '<' || ch == '>')
                {
                    continue;
                }
                sb.Append(ch);
            }
            return sb.ToString().Trim();
        }

        // Character names: a leading '+' is stripped and any '@' is removed.
        public static string CleanName(string name)
        {
            string cleaned = CleanText(name);
            // TrimStart removes every leading '+', not just one. CleanText has already trimmed, so
            // the plus signs are at the very start.
            cleaned = cleaned.TrimStart('+');
            // Removing '@' keeps a name from introducing a second separator into the Name@Server
            // identity. The Trim catches spaces left exposed after the plus signs.
            cleaned = cleaned.Replace("@", string.Empty).Trim();
            return Truncate(cleaned, MaxNameLength);
        }

        public static string CleanServer(string server)
        {
            string cleaned = CleanText(server);
            cleaned = cleaned.Replace("@", string.Empty).Trim();
            return Truncate(cleaned, MaxServerLength);
        }

        public static string Truncate(string text, int maxLength)
        {
            // Length is counted in UTF-16 chars, not bytes, and text must be non-null.
            return text.Length <= maxLength ? text : text.Substring(0, maxLength);
        }

        public static string Identity(string name, string server)
        {
            // No cleaning happens here, so callers pass parts that are already cleaned.
            // Lowercasing makes "Bob@Srv" and "bob@srv" the same key.
            return (name + "@" + server).ToLowerInvariant();
        }

        // Parse "Name@Server", quoted or not.
        public static bool TrySplitIdentity(string text, out string name, out string server)
        {
            name = string.Empty;
            server = string.Empty;
            // The trim, quote-trim, trim sequence accepts input such as '" Bob@Srv "'.
            string trimmed = (text ?? string.Empty).Trim().Trim('"').Trim();
            int at = trimmed.IndexOf('@');
            // This rejects a missing '@' (at is -1), a leading '@' (at is 0) and a trailing '@'.
            // "Bob@Srv" gives at = 3, which passes. Any later '@' falls into the server part and
            // is removed there by CleanServer.
            if (at <= 0 || at == trimmed.Length - 1)
            {
                return false;
            }
            name = CleanName(trimmed.Substring(0, at));
            server = CleanServer(trimmed.Substring(at + 1));
            // Cleaning can empty a part even though it passed the position check: "+@x" yields an
            // empty name, so this returns false.
            return name.Length > 0 && server.Length > 0;
        }

        // Paginate a friend/squelch list: each <=MaxListLineBytes line is
        // "<verb> <first:1|0> <fieldsPerEntry fields per entry...>". Returns the lines.
        public static List<string> EncodeList(string verb, List<string> values, int fieldsPerEntry)
        {
            List<string> lines = new List<string>();
            List<string> page = new List<string>();
            int pageBytes = 0;
            // fieldsPerEntry must be at least 1, because at 0 the index i never advances. If the
            // count is not a multiple of it, the last entry comes out short.
            for (int i = 0; i < values.Count; i += fieldsPerEntry)
            {
                int entryBytes = 0;
                for (int f = 0; f < fieldsPerEntry && i + f < values.Count; f++)
                {
                    // Escaped characters are single-byte ASCII that grow to two bytes, so doubling
                    // the UTF-8 count bounds the worst case. The +1 covers the separating tab.
                    entryBytes += Encoding.UTF8.GetByteCount(values[i + f]) * 2 + 1;
                }
                // The page.Count check places an entry that is larger than the limit on its own
                // page, so it is never dropped and the loop never stalls.
                if (page.Count > 0 && pageBytes + entryBytes > MaxListLineBytes)
                {
                    lines.Add(EncodeListLine(verb, lines.Count == 0, page));
                    page.Clear();
                    pageBytes = 0;
                }
                for (int f = 0; f < fieldsPerEntry && i + f < values.Count; f++)
                {
                    page.Add(values[i + f]);
                }
                pageBytes += entryBytes;
            }
            // The last page is always emitted, so an empty list still produces one line: the verb
            // followed by "1".
            lines.Add(EncodeListLine(verb, lines.Count == 0, page));
            return lines;
        }

        private static string EncodeListLine(string verb, bool first, List<string> entries)
        {
            string[] fields = new string[entries.Count + 2];
            fields[0] = verb;
            // Only the first page carries "1". For example, four values with two fields each that
            // all fit on one page give one line: verb, 1, a, b, c, d.
            fields[1] = first ? "1" : "0";
            entries.CopyTo(fields, 2);
            return Encode(fields);
        }

        // ---- inbox / receipts: integer unix timestamps ----
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static long ToUnixSeconds(DateTime utc)
        {
            // The subtraction ignores DateTimeKind, so the argument must already be UTC. The cast
            // truncates toward zero.
            return (long)(utc - Epoch).TotalSeconds;
        }

        public static DateTime FromUnixSeconds(long seconds)
        {
            // Epoch is UTC, and AddSeconds keeps that kind, so the result is a UTC DateTime.
            return Epoch.AddSeconds(seconds);
        }

        // ---- login secrets ----
        // HMAC-SHA256 of the normalized relay host keyed by the master key, base64.
        public static string DeriveToken(byte[] masterKey, string relayHost)
        {
            using (HMACSHA256 hmac = new HMACSHA256(masterKey))
            {
                // Trimming and lowercasing the host make " Relay.Host " and "relay.host" derive
                // the same token. The 32-byte MAC encodes to 44 base64 characters.
                byte[] mac = hmac.ComputeHash(Encoding.UTF8.GetBytes(relayHost.Trim().ToLowerInvariant()));
                return Convert.ToBase64String(mac);
            }
        }

        // Lowercase hex SHA-256 of the token's decoded bytes; null when the token
        // is not base64 or decodes to fewer than 16 or more than 64 bytes.
        public static string TokenHash(string token)
        {
            byte[] bytes;
            try
            {
                // A null token becomes an empty string, which decodes to zero bytes and then fails
                // the length check, so the method returns null.
                bytes = Convert.FromBase64String(token ?? string.Empty);
            }
            catch (FormatException)
            {
                return null;
            }
            // The 32 bytes of a DeriveToken result fall inside this 16 to 64 range.
            if (bytes.Length < 16 || bytes.Length > 64)
            {
                return null;
            }
            using (SHA256 sha = SHA256.Create())
            {
                // SHA-256 gives 32 bytes, so the result is 64 lowercase hex characters.
                return ToHex(sha.ComputeHash(bytes));
            }
        }

        // The hash's first 16 hex characters.
        public static string Fingerprint(string tokenHash)
        {
            // The 16 hex characters correspond to the hash's first 8 bytes. A null or shorter
            // input gives an empty string.
            return tokenHash != null && tokenHash.Length >= 16 ? tokenHash.Substring(0, 16) : string.Empty;
        }

        public static string ToHex(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                // The "x2" format always writes two lowercase digits, so the byte 5 becomes "05"
                // and the output length is exactly twice the input.
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }
    }
}
