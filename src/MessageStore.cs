/*
 * Keeps private-message history for the player's characters in an append-only log and keeps unread
 * message keys in a separate file, both under the Identity folder. A named mutex coordinates
 * writes across processes. In memory, messages are grouped into conversations keyed by my identity
 * and the other player's identity, and a set of known keys rejects duplicates. Load rebuilds
 * everything from the files and compacts the log when it is too large. RefreshIfChanged reloads
 * when the log length or the unread file's write time differs from what this instance last
 * recorded. Add and MarkRead call it before writing, so changes made by another character are
 * picked up first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace UnityAC
{
    /// <summary>One private message, as the person reading it saw it.</summary>
    internal sealed class PrivateMessage
    {
        /// <summary>
        /// Together with Outgoing this forms Key, which is what duplicate detection and unread
        /// marking work on.
        /// </summary>
        public string Id;
        public bool Outgoing;      // true => I wrote it, false => they wrote it
        public DateTime SentUtc;
        public string OtherName;
        public string OtherServer;
        public string MyName;      // which of MY characters was involved
        public string MyServer;
        public string Text;

        /// <summary>
        /// Display form built from the name and server as given; conversations are keyed on
        /// OtherIdentity instead.
        /// </summary>
        public string OtherDisplay { get { return OtherName + "@" + OtherServer; } }
        public string OtherIdentity { get { return Protocol.Identity(OtherName, OtherServer); } }
        public string MyIdentity { get { return Protocol.Identity(MyName, MyServer); } }

        /// <summary>The id alone is not enough - the same id can be used in each direction.</summary>
        public string Key { get { return Id + (Outgoing ? "/out" : "/in"); } }
    }

    /// <summary>All my messages with one other player, newest last.</summary>
    internal sealed class Conversation
    {
        public string MyIdentity;
        public string Identity;
        public string Display;
        /// <summary>
        /// Set by Recount from the unread keys and set to zero by MarkRead.
        /// </summary>
        public int Unread;
        public readonly List<PrivateMessage> Messages = new List<PrivateMessage>();

        public DateTime LastActivityUtc
        {
            // The last message is the newest because Index keeps Messages sorted by SentUtc. An
            // empty conversation reports MinValue and so counts as the oldest.
            get { return Messages.Count == 0 ? DateTime.MinValue : Messages[Messages.Count - 1].SentUtc; }
        }
    }

    /// <summary>
    /// Duplicate means the key was already known in memory. Failed means the history file could not
    /// be written.
    /// </summary>
    internal enum AddResult { Added, Duplicate, Failed }

    /// <summary>
    /// Persists private messages in their own file, as a plain append-only log.
    /// </summary>
    internal sealed class MessageStore
    {
        /// <summary>
        /// Compaction runs during Load only when the log holds more parseable messages than this.
        /// </summary>
        private const int CompactAbove = 4000;
        private const int KeepPerConversation = 200;

        private static readonly string HistoryPath = Path.Combine(Identity.Folder, "messages.txt");
        private static readonly string UnreadPath = Path.Combine(Identity.Folder, "unread.txt");

        // One writer at a time, because every character on this computer shares these files.
        private static readonly Mutex FileLock = new Mutex(false, "UnityAC.Messages");

        private readonly Dictionary<string, Conversation> conversations = new Dictionary<string, Conversation>();
        /// <summary>
        /// Keys (id plus direction) of every message loaded or added, used as a set.
        /// </summary>
        private readonly Dictionary<string, bool> knownIds = new Dictionary<string, bool>();
        /// <summary>
        /// Keys marked unread. Load keeps only those that also appear in the history.
        /// </summary>
        private readonly Dictionary<string, bool> unreadIds = new Dictionary<string, bool>();

        // The length of the file when we last read it, so we can notice that another
        // of this player's characters wrote in it since.
        private long loadedLength = -1;
        // The same for the unread marks, which a character writes without touching the history.
        private DateTime unreadWrittenUtc;

        /// <summary>
        /// Joins my identity and the other identity with '|'. Compact groups messages the same way.
        /// </summary>
        private static string ConversationKey(string me, string other) { return me + "|" + other; }

        public int UnreadFor(string me)
        {
            // Counted at the moment you ask, not remembered.
            int total = 0;
            // Sums Unread over the conversations whose MyIdentity equals me; conversations of
            // other characters are left out.
            foreach (Conversation conversation in conversations.Values)
                if (conversation.MyIdentity == me) total += conversation.Unread;
            return total;
        }

        /// <summary>Reads this player's history. Safe to call again to pick up new messages.</summary>
        public void Load()
        {
            // All in-memory state is cleared and rebuilt under the mutex, so a reload replaces
            // whatever was held with what the files contain.
            WithFileLock(delegate
            {
                conversations.Clear();
                knownIds.Clear();
                unreadIds.Clear();

                List<PrivateMessage> all = ReadHistory();
                // Compact rewrites the file before loadedLength is read below, so RefreshIfChanged
                // compares against the compacted size.
                if (all.Count > CompactAbove) all = Compact(all);

                foreach (PrivateMessage pm in all) Index(pm);

                if (File.Exists(UnreadPath))
                {
                    foreach (string raw in File.ReadAllLines(UnreadPath))
                    {
                        string entry = raw.Trim();
                        // Unread entries for messages no longer in the history, such as those
                        // removed by compaction, are discarded.
                        if (entry.Length > 0 && knownIds.ContainsKey(entry)) unreadIds[entry] = true;
                    }
                }
                loadedLength = File.Exists(HistoryPath) ? new FileInfo(HistoryPath).Length : 0;
                // Recorded so that a change to the unread file alone also triggers a reload.
                unreadWrittenUtc = File.GetLastWriteTimeUtc(UnreadPath);
                Recount();
            });
        }

        /// <summary>
        /// Picks up anything written elsewhere since the file was last read, for example
        /// by another of this player's characters.
        /// </summary>
        public void RefreshIfChanged()
        {
            long length;
            DateTime unreadWritten;
            // A missing history counts as length 0, which matches what Load records. If the files
            // cannot be inspected, the refresh is skipped and the current state is kept.
            try
            {
                length = File.Exists(HistoryPath) ? new FileInfo(HistoryPath).Length : 0;
                unreadWritten = File.GetLastWriteTimeUtc(UnreadPath);
            }
            catch (IOException) { return; }

            // Either difference reloads everything. An outside change is only noticed if it alters
            // the history length or the unread file's write time.
            if (length != loadedLength || unreadWritten != unreadWrittenUtc) Load();
        }

        /// <summary>
        /// Because a Mutex can be re-entered by the thread that owns it, the RefreshIfChanged call
        /// inside the lock can reach Load and take the lock again without blocking.
        /// </summary>
        public AddResult Add(PrivateMessage pm, bool unread)
        {
            // Checked against memory before the lock, so a message already indexed here is not
            // appended again.
            if (knownIds.ContainsKey(pm.Key)) return AddResult.Duplicate;

            AddResult result = AddResult.Failed;
            WithFileLock(delegate
            {
                try
                {
                    RefreshIfChanged(); // keeps the unread marks another character wrote meanwhile
                    Directory.CreateDirectory(Identity.Folder);
                    // Each message is one encoded line appended at the end. The new length is
                    // stored at once so that this instance's own write does not look like an
                    // outside change.
                    File.AppendAllText(HistoryPath, Serialize(pm) + "\n", Encoding.UTF8);
                    loadedLength = new FileInfo(HistoryPath).Length;

                    // Indexed only after the append succeeds, so a failed write leaves the message
                    // out of memory.
                    Index(pm);
                    if (unread)
                    {
                        unreadIds[pm.Key] = true;
                        // The whole unread set is rewritten each time instead of being appended.
                        WriteUnread();
                    }
                    result = AddResult.Added;
                }
                catch (IOException) { result = AddResult.Failed; }
                catch (UnauthorizedAccessException) { result = AddResult.Failed; }
            });

            // On success only, Unread is rebuilt for every conversation from the key set, outside
            // the mutex.
            if (result == AddResult.Added) Recount();
            return result;
        }

        public void MarkRead(string me, string other)
        {
            // Refreshes first, so the unread set written below keeps marks that another character
            // added.
            RefreshIfChanged();
            Conversation conversation;
            if (!conversations.TryGetValue(ConversationKey(me, other), out conversation)) return;
            // Nothing is written when the conversation is unknown or already has no unread
            // messages.
            if (conversation.Unread == 0) return;

            foreach (PrivateMessage pm in conversation.Messages) unreadIds.Remove(pm.Key);
            conversation.Unread = 0;

            // A failed write is ignored here; the in-memory marks are already cleared.
            WithFileLock(delegate { try { WriteUnread(); } catch (IOException) { } });
        }

        public Conversation Find(string me, string other)
        {
            Conversation conversation;
            // Returns null when no conversation exists yet; unlike GetOrCreate, this never adds
            // one.
            return conversations.TryGetValue(ConversationKey(me, other), out conversation) ? conversation : null;
        }

        /// <summary>My conversations with this character, most recent first.</summary>
        public List<Conversation> GetConversations(string me)
        {
            List<Conversation> result = new List<Conversation>();
            foreach (Conversation conversation in conversations.Values)
                if (conversation.MyIdentity == me) result.Add(conversation);

            // Sorted newest activity first, so conversations with no messages end up last.
            result.Sort(delegate(Conversation a, Conversation b)
            {
                return b.LastActivityUtc.CompareTo(a.LastActivityUtc);
            });
            return result;
        }

        /// <summary>
        /// Creates an empty conversation on first use. Index relies on this so that every message
        /// lands in a conversation.
        /// </summary>
        public Conversation GetOrCreate(string me, string otherName, string otherServer)
        {
            string otherIdentity = Protocol.Identity(otherName, otherServer);
            string key = ConversationKey(me, otherIdentity);

            Conversation conversation;
            if (!conversations.TryGetValue(key, out conversation))
            {
                conversation = new Conversation
                {
                    MyIdentity = me,
                    Identity = otherIdentity,
                    Display = otherName + "@" + otherServer
                };
                conversations[key] = conversation;
            }
            return conversation;
        }

        private void Index(PrivateMessage pm)
        {
            if (knownIds.ContainsKey(pm.Key)) return;
            knownIds[pm.Key] = true;

            Conversation conversation = GetOrCreate(pm.MyIdentity, pm.OtherName, pm.OtherServer);
            // Display follows the most recently indexed message from that player.
            conversation.Display = pm.OtherDisplay;

            // Messages may arrive out of order - keep them sorted.
            int i = conversation.Messages.Count;
            while (i > 0 && conversation.Messages[i - 1].SentUtc > pm.SentUtc) i--;
            conversation.Messages.Insert(i, pm);
        }

        private void Recount()
        {
            foreach (Conversation conversation in conversations.Values)
            {
                int unread = 0;
                foreach (PrivateMessage pm in conversation.Messages)
                    if (unreadIds.ContainsKey(pm.Key)) unread++;
                conversation.Unread = unread;
            }
        }

        private static List<PrivateMessage> ReadHistory()
        {
            List<PrivateMessage> result = new List<PrivateMessage>();
            if (!File.Exists(HistoryPath)) return result;

            string[] lines = File.ReadAllLines(HistoryPath, Encoding.UTF8);
            foreach (string line in lines)
            {
                PrivateMessage pm = Deserialize(line);
                // Lines that fail to decode are skipped; they do not stop the load.
                if (pm != null) result.Add(pm);
            }
            return result;
        }

        /// <summary>
        /// Keeps the most recent messages in every conversation, so the file does not
        /// grow forever while staying small enough to read at login.
        /// </summary>
        private static List<PrivateMessage> Compact(List<PrivateMessage> messages)
        {
            Dictionary<string, int> counted = new Dictionary<string, int>();
            List<PrivateMessage> kept = new List<PrivateMessage>();

            // Walks from the end of the file toward the start, so each conversation keeps its last
            // 200 messages in file order, not by SentUtc. For example, a conversation with 250
            // lines keeps its final 200, and smaller ones stay whole.
            for (int i = messages.Count - 1; i >= 0; i--)
            {
                PrivateMessage pm = messages[i];
                string key = ConversationKey(pm.MyIdentity, pm.OtherIdentity);

                int soFar; counted.TryGetValue(key, out soFar);
                if (soFar >= KeepPerConversation) continue;

                counted[key] = soFar + 1;
                kept.Add(pm);
            }
            // Restores file order after the backward walk.
            kept.Reverse();

            StringBuilder sb = new StringBuilder();
            foreach (PrivateMessage pm in kept) sb.Append(Serialize(pm)).Append('\n');

            // The new log is fully written to a temporary file and only then moved over the
            // history.
            string temp = HistoryPath + ".tmp";
            File.WriteAllText(temp, sb.ToString(), Encoding.UTF8);
            File.Delete(HistoryPath);
            File.Move(temp, HistoryPath);

            return kept;
        }

        private void WriteUnread()
        {
            StringBuilder sb = new StringBuilder();
            // One key per line, in whatever order the dictionary enumerates them.
            foreach (string key in unreadIds.Keys) sb.Append(key).Append('\n');

            Directory.CreateDirectory(Identity.Folder);
            File.WriteAllText(UnreadPath, sb.ToString());
            // Recorded immediately so that this instance's own write does not trigger a reload.
            unreadWrittenUtc = File.GetLastWriteTimeUtc(UnreadPath);
        }

        // id, direction, unix time, other name, other server, my name, my server, text
        private static string Serialize(PrivateMessage pm)
        {
            // The field order here must match the indexes that Deserialize reads. The time is
            // stored as integer Unix seconds.
            return Protocol.Encode(new string[]
            {
                pm.Id,
                pm.Outgoing ? "out" : "in",
                Protocol.ToUnixSeconds(pm.SentUtc).ToString(CultureInfo.InvariantCulture),
                pm.OtherName, pm.OtherServer,
                pm.MyName, pm.MyServer,
                pm.Text
            });
        }

        private static PrivateMessage Deserialize(string line)
        {
            string[] fields = Protocol.Decode(line);
            // Lines with fewer than eight fields or an empty id are skipped; any extra fields are
            // ignored.
            if (fields.Length < 8 || fields[0].Length == 0) return null;

            long seconds;
            if (!long.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out seconds))
                return null;

            // Any direction value other than out is read as incoming.
            return new PrivateMessage
            {
                Id = fields[0],
                Outgoing = fields[1] == "out",
                SentUtc = Protocol.FromUnixSeconds(seconds),
                OtherName = fields[3],
                OtherServer = fields[4],
                MyName = fields[5],
                MyServer = fields[6],
                Text = fields[7]
            };
        }

        private static void WithFileLock(ThreadStart action)
        {
            bool held = false;
            try
            {
                // Waits up to three seconds. An abandoned mutex is still acquired by this thread,
                // so it counts as held.
                try { held = FileLock.WaitOne(3000, false); }
                catch (AbandonedMutexException) { held = true; }

                // The action runs even when the wait timed out. The mutex is released only if it
                // was obtained.
                action();
            }
            finally
            {
                if (held) FileLock.ReleaseMutex();
            }
        }
    }
}
