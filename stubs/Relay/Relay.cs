// A stand-in for the Unity relay, the maker's server, which can't be had here. It is a small working
// relay that speaks src/Protocol.cs (compiled in, so both sides stay in sync) over TLS,
// with a self-signed certificate it makes with openssl on first start and keeps beside it. It keeps
// everything in memory but the reports, which go to reports.txt beside it.
//
// Usage: mono Relay.exe [port] [Name@Server of each moderator...]   (port 0 picks a free one)
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using UnityAC;

namespace UnityRelay
{
    // Everything the relay knows of one Name@Server.
    internal sealed class Player
    {
        public string Name, Server, TokenHash, WebCode;
        public bool Muted, Banned;
        public Session Session; // null while offline
        public readonly List<Player> Friends = new List<Player>();
        public readonly List<Player> Squelched = new List<Player>();
        public readonly List<Pending> Inbox = new List<Pending>();

        public string Display { get { return Name + "@" + Server; } }
        public bool Online { get { return Session != null && !Session.Hidden; } }
    }

    // A private message kept until its reader ACKs it.
    internal sealed class Pending
    {
        public string Id, Text;
        public Player From;
        public long Time;
    }

    internal sealed class Session
    {
        private readonly TcpClient client;
        private readonly SslStream stream;
        public Player Player;
        public bool Hidden;

        public Session(TcpClient client, SslStream stream)
        {
            this.client = client;
            this.stream = stream;
        }

        public void Send(params string[] fields)
        {
            SendLine(Protocol.Encode(fields));
        }

        public void SendLine(string line)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
            try
            {
                lock (this)
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush();
                }
            }
            catch (Exception)
            {
                Close(); // its reader sees the same and leaves
            }
        }

        public void Close()
        {
            client.Close();
        }
    }

    internal static class Relay
    {
        private static readonly object Sync = new object();
        private static readonly Dictionary<string, Player> Players = new Dictionary<string, Player>();
        private static readonly List<string> Moderators = new List<string>();
        private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        private static X509Certificate2 certificate;

        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : Protocol.DefaultPort;
            for (int i = 1; i < args.Length; i++) Moderators.Add(args[i].ToLowerInvariant());

            certificate = LoadOrCreateCertificate();
            using (SHA256 sha = SHA256.Create())
                Console.WriteLine("PinSha256=" + Protocol.ToHex(sha.ComputeHash(certificate.GetRawCertData())));

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("RelayPort=" + ((IPEndPoint)listener.LocalEndpoint).Port.ToString(CultureInfo.InvariantCulture));
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Thread thread = new Thread(() => Serve(client));
                thread.IsBackground = true;
                thread.Start();
            }
        }

        private static X509Certificate2 LoadOrCreateCertificate()
        {
            string pfx = Path.Combine(Folder, "relay.pfx");
            if (!File.Exists(pfx))
            {
                string key = Path.Combine(Folder, "relay.key"), crt = Path.Combine(Folder, "relay.crt");
                OpenSsl("req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost -keyout \"" + key + "\" -out \"" + crt + "\"");
                // Mono reads only the older PKCS#12 encryption.
                OpenSsl("pkcs12 -export -in \"" + crt + "\" -inkey \"" + key + "\" -out \"" + pfx
                    + "\" -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            }
            return new X509Certificate2(pfx, string.Empty);
        }

        private static void OpenSsl(string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("openssl", arguments);
            start.UseShellExecute = false;
            start.RedirectStandardError = true;
            using (Process process = Process.Start(start))
            {
                string errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new IOException("openssl " + arguments + " failed: " + errors);
            }
        }

        private static void Serve(TcpClient client)
        {
            Session session = null;
            try
            {
                using (SslStream ssl = new SslStream(client.GetStream(), false))
                {
                    ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                    ssl.ReadTimeout = 120000; // the client pings every 30 seconds
                    ssl.WriteTimeout = 10000;
                    session = new Session(client, ssl);
                    LineReader reader = new LineReader(ssl);
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string[] fields = Protocol.Decode(line);
                        lock (Sync)
                        {
                            if (!Handle(session, fields)) break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A dropped or broken connection ends the session like a goodbye.
            }
            finally
            {
                lock (Sync) Leave(session);
                client.Close();
            }
        }

        // Returns false when the connection is to close.
        private static bool Handle(Session session, string[] fields)
        {
            string verb = fields[0];
            Player me = session.Player;
            if (me == null)
            {
                if (verb == Protocol.Hello) return Hello(session, fields);
                return Refuse(session, Protocol.ErrBadHello, "Say HELLO first.");
            }

            switch (verb)
            {
                case Protocol.Say:
                    string text = Protocol.Field(fields, 2);
                    if (!CheckText(session, text)) break;
                    if (me.Muted)
                    {
                        session.Send(Protocol.Err, Protocol.ErrMuted, "A moderator has muted you on Unity.");
                        break;
                    }
                    foreach (Player p in Players.Values)
                        if (p.Session != null && !p.Squelched.Contains(me))
                            p.Session.Send(Protocol.Msg, Protocol.GlobalChannel, me.Name, me.Server, Flags(me), text);
                    break;

                case Protocol.Who:
                    List<string> online = new List<string>();
                    foreach (Player p in Players.Values)
                        if (p.Online) online.Add(p.Display);
                    foreach (string line in Protocol.EncodeList(Protocol.Who, online, 1)) session.SendLine(line);
                    break;

                case Protocol.Pm:
                    Player to = Target(session, fields, 1);
                    string message = Protocol.Field(fields, 2);
                    if (to == null || !CheckText(session, message)) break;
                    bool squelched = to.Squelched.Contains(me); // the sender is not told
                    if (!squelched && to.Inbox.Count >= Protocol.MaxInbox)
                    {
                        session.Send(Protocol.Err, Protocol.ErrInboxFull, to.Display + "'s inbox is full.");
                        break;
                    }
                    Pending pm = new Pending
                    {
                        Id = Guid.NewGuid().ToString("N"), From = me, Text = message,
                        Time = Protocol.ToUnixSeconds(DateTime.UtcNow)
                    };
                    session.Send(Protocol.PmOut, pm.Id, to.Name, to.Server, Seconds(pm.Time), message);
                    if (squelched) break;
                    to.Inbox.Add(pm);
                    if (to.Session != null) SendPm(to.Session, pm);
                    break;

                case Protocol.Ack:
                    me.Inbox.RemoveAll(p => p.Id == Protocol.Field(fields, 1));
                    break;

                case Protocol.Friend:
                case Protocol.Squelch:
                    bool friends = verb == Protocol.Friend;
                    Player who = Target(session, fields, 2);
                    if (who == null) break;
                    List<Player> list = friends ? me.Friends : me.Squelched;
                    if (Protocol.Field(fields, 1) == Protocol.ListRemove) list.Remove(who);
                    else if (!list.Contains(who))
                    {
                        if (list.Count >= (friends ? Protocol.MaxFriends : Protocol.MaxSquelches))
                        {
                            session.Send(Protocol.Err, Protocol.ErrListFull, "Your list is full.");
                            break;
                        }
                        list.Add(who);
                    }
                    if (friends) SendFriends(session);
                    else SendSquelched(session);
                    break;

                case Protocol.Presence:
                    bool hidden = Protocol.Field(fields, 1) == Protocol.PresenceHidden;
                    if (hidden == session.Hidden) break;
                    session.Hidden = hidden;
                    Announce(me, !hidden);
                    break;

                case Protocol.Report:
                    Player reported = Target(session, fields, 1);
                    if (reported == null) break;
                    string reason = Protocol.Truncate(Protocol.CleanText(Protocol.Field(fields, 2)), Protocol.MaxReportReasonLength);
                    File.AppendAllText(Path.Combine(Folder, "reports.txt"), Protocol.Encode(
                        DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture), me.Display, reported.Display, reason) + "\n");
                    session.Send(Protocol.Sys, "Thank you. Your report about " + reported.Display + " was sent to the moderators.");
                    break;

                case Protocol.Web:
                    string action = Protocol.Field(fields, 1);
                    if (action == Protocol.WebLink)
                    {
                        me.WebCode = NewCode();
                        session.Send(Protocol.WebCode, me.WebCode, Seconds(Protocol.ToUnixSeconds(DateTime.UtcNow.AddMinutes(10))));
                    }
                    else if (action == Protocol.WebUnlink)
                    {
                        me.WebCode = null;
                        session.Send(Protocol.Sys, "Every phone and browser linked to " + me.Display + " is unlinked.");
                    }
                    else session.Send(Protocol.Err, Protocol.ErrUnknown, "Unknown WEB action.");
                    break;

                case Protocol.Mod:
                    Moderate(session, fields);
                    break;

                case Protocol.Ping:
                    session.Send(Protocol.Pong);
                    break;

                default:
                    session.Send(Protocol.Err, Protocol.ErrUnknown, "Unknown command " + verb + ".");
                    break;
            }
            return true;
        }

        // HELLO version, clientVersion, token, name, server, flags
        private static bool Hello(Session session, string[] fields)
        {
            int version;
            int.TryParse(Protocol.Field(fields, 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out version);
            if (version < Protocol.MinVersion)
                return Refuse(session, Protocol.ErrVersion, "This version of the plugin is too old for Unity.");

            string hash = Protocol.TokenHash(Protocol.Field(fields, 3));
            string name = Protocol.CleanName(Protocol.Field(fields, 4));
            string server = Protocol.CleanServer(Protocol.Field(fields, 5));
            if (hash == null || name.Length == 0 || server.Length == 0)
                return Refuse(session, Protocol.ErrBadHello, "The relay couldn't read your login.");

            string identity = Protocol.Identity(name, server);
            Player me;
            if (!Players.TryGetValue(identity, out me))
            {
                me = new Player { Name = name, Server = server, TokenHash = hash };
                Players[identity] = me;
            }
            if (me.Banned) return Refuse(session, Protocol.ErrBanned, "You are banned from Unity.");
            if (me.TokenHash != hash)
                return Refuse(session, Protocol.ErrNameTaken, me.Display + " belongs to another Unity key on another PC.");

            if (me.Session != null)
            {
                Session old = me.Session;
                Leave(old);
                old.Send(Protocol.Err, Protocol.ErrReplaced, "You logged in to Unity from somewhere else.");
                old.Close();
            }
            session.Player = me;
            session.Hidden = Protocol.Field(fields, 6).Contains(Protocol.HiddenFlag);
            me.Session = session;

            session.Send(Protocol.Welcome, Protocol.Version.ToString(CultureInfo.InvariantCulture), me.Name, me.Server, Flags(me));
            SendFriends(session);
            SendSquelched(session);
            long oldest = Protocol.ToUnixSeconds(DateTime.UtcNow.AddDays(-Protocol.InboxDays));
            me.Inbox.RemoveAll(p => p.Time < oldest);
            foreach (Pending pm in me.Inbox) SendPm(session, pm);
            if (!session.Hidden) Announce(me, true);
            return true;
        }

        private static void Leave(Session session)
        {
            if (session == null || session.Player == null || session.Player.Session != session) return;
            session.Player.Session = null;
            if (!session.Hidden) Announce(session.Player, false);
        }

        // MOD mute|unmute|kick|ban, target
        private static void Moderate(Session session, string[] fields)
        {
            if (!IsModerator(session.Player))
            {
                session.Send(Protocol.Err, Protocol.ErrNotModerator, "Only moderators can do that.");
                return;
            }
            Player target = Target(session, fields, 2);
            if (target == null) return;
            string action = Protocol.Field(fields, 1);
            switch (action)
            {
                case "mute": target.Muted = true; break;
                case "unmute": target.Muted = false; break;
                case "kick": Drop(target, Protocol.ErrKicked, "A moderator removed you from Unity."); break;
                case "ban":
                    target.Banned = true;
                    Drop(target, Protocol.ErrBanned, "You are banned from Unity.");
                    break;
                default:
                    session.Send(Protocol.Err, Protocol.ErrUnknown, "Unknown MOD action.");
                    return;
            }
            session.Send(Protocol.Sys, target.Display + ": " + action + " done.");
        }

        private static void Drop(Player target, string code, string text)
        {
            Session old = target.Session;
            if (old == null) return;
            Leave(old);
            old.Send(Protocol.Err, code, text);
            old.Close();
        }

        // FSTATUS to whoever has this player as a friend.
        private static void Announce(Player player, bool on)
        {
            foreach (Player p in Players.Values)
                if (p.Session != null && p.Friends.Contains(player))
                    p.Session.Send(Protocol.FriendStatus, player.Display, on ? Protocol.StatusOn : Protocol.StatusOff);
        }

        private static void SendFriends(Session session)
        {
            List<string> values = new List<string>();
            foreach (Player friend in session.Player.Friends)
            {
                values.Add(friend.Display);
                values.Add(friend.Online ? Protocol.StatusOn : Protocol.StatusOff);
            }
            foreach (string line in Protocol.EncodeList(Protocol.Friends, values, 2)) session.SendLine(line);
        }

        private static void SendSquelched(Session session)
        {
            List<string> values = new List<string>();
            foreach (Player squelched in session.Player.Squelched) values.Add(squelched.Display);
            foreach (string line in Protocol.EncodeList(Protocol.Squelched, values, 1)) session.SendLine(line);
        }

        private static void SendPm(Session session, Pending pm)
        {
            session.Send(Protocol.PmIn, pm.Id, pm.From.Name, pm.From.Server, Seconds(pm.Time), pm.Text);
        }

        // A known player named by Name@Server in fields[index], or null after ERR BAD_TARGET.
        private static Player Target(Session session, string[] fields, int index)
        {
            string name, server;
            Player player = null;
            if (Protocol.TrySplitIdentity(Protocol.Field(fields, index), out name, out server))
                Players.TryGetValue(Protocol.Identity(name, server), out player);
            if (player == null)
                session.Send(Protocol.Err, Protocol.ErrBadTarget, "Unity doesn't know " + Protocol.CleanText(Protocol.Field(fields, index)) + ".");
            return player;
        }

        private static bool CheckText(Session session, string text)
        {
            if (Protocol.CleanText(text).Length == 0)
                session.Send(Protocol.Err, Protocol.ErrEmpty, "There was nothing to send.");
            else if (text.Length > Protocol.MaxMessageLength)
                session.Send(Protocol.Err, Protocol.ErrTooLong, "That message is too long to send.");
            else return true;
            return false;
        }

        private static bool Refuse(Session session, string code, string text)
        {
            session.Send(Protocol.Err, code, text);
            return false;
        }

        private static bool IsModerator(Player player)
        {
            return Moderators.Contains(Protocol.Identity(player.Name, player.Server));
        }

        private static string Flags(Player player)
        {
            return IsModerator(player) ? Protocol.ModeratorFlag : string.Empty;
        }

        private static string Seconds(long seconds)
        {
            return seconds.ToString(CultureInfo.InvariantCulture);
        }

        private static string NewCode()
        {
            const string Letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            byte[] bytes = new byte[6];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            StringBuilder code = new StringBuilder();
            foreach (byte b in bytes) code.Append(Letters[b % Letters.Length]);
            return code.ToString();
        }
    }
}
