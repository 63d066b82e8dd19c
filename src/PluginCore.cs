/*
 * Routes the player's chat-bar commands and chat-link clicks to the relay as protocol lines. It
 * turns relay events, drained on each render frame, into chat text and updates to the shared
 * SocialModel. Login loads the config, derives the token, loads stored messages and either
 * connects or records the off status, then tries to build the window; logoff and shutdown stop the
 * relay and dispose the window. The window calls back through the IUnityActions methods, which
 * check targets with Target and send with SendOrSay, so a bad name or a failed send is reported in
 * chat rather than thrown. config stays null until the first login, and the null checks on config,
 * relay and ui guard calls that come before it or after a logoff.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Decal.Adapter;

namespace UnityAC
{
    // The plugin Decal loads. It joins the game client (login, chat bar, chat links, frames) to the
    // relay client, the model and the window. Everything here runs on the game thread: relay events
    // are drained once a frame.
    [FriendlyName("UnityAC")]
    public sealed class PluginCore : PluginBase, IUnityActions
    {
        // The game's Appear Offline option in CharacterFilter.CharacterOptionFlags.
        private const int AppearOfflineOption = 0x1000;
        /// <summary>
        /// Put in front of every line Chat writes, in every chosen chat window.
        /// </summary>
        private const string ChatPrefix = "[Unity] ";
        private const string OffStatus = "Connect to Unity is off.";

        /// <summary>
        /// Set by Startup so the static ReportException can reach Chat; while it is null, reported
        /// exceptions are dropped.
        /// </summary>
        private static PluginCore current;

        /// <summary>
        /// Internal so the window, which gets it from UiLoader, reads the same friends, squelches,
        /// messages and status that the relay events update.
        /// </summary>
        internal readonly SocialModel model = new SocialModel();
        /// <summary>
        /// Turns name and server into clickable chat links, and OnChatNameClicked resolves a
        /// clicked link back to the player's display name.
        /// </summary>
        private readonly ChatLinks links = new ChatLinks();
        private ClientConfig config;
        internal RelayClient relay;
        internal IUnityUi ui;
        /// <summary>
        /// Derived once per login from the stored identity and the relay host, then handed to every
        /// RelayClient that Connect builds.
        /// </summary>
        private string token;
        private string replyTo;       // the last person who wrote to me, for /ur
        /// <summary>
        /// Cleared by Connect and by a successful WELCOME, so after a new attempt or a success the
        /// same problem text is said again.
        /// </summary>
        private string lastProblem;   // said once in chat, not again on every retry

        protected override void Startup()
        {
            // Set before any handler is hooked, so every handler's catch can already report
            // through ReportException.
            current = this;
            Core.CharacterFilter.LoginComplete += OnLoginComplete;
            Core.CharacterFilter.Logoff += OnLogoff;
            Core.CommandLineText += OnCommandLineText;
            Core.ChatNameClicked += OnChatNameClicked;
            Core.RenderFrame += OnRenderFrame;
        }

        protected override void Shutdown()
        {
            Core.CharacterFilter.LoginComplete -= OnLoginComplete;
            Core.CharacterFilter.Logoff -= OnLogoff;
            Core.CommandLineText -= OnCommandLineText;
            Core.ChatNameClicked -= OnChatNameClicked;
            Core.RenderFrame -= OnRenderFrame;
            // Close also runs on logoff, so it can run twice; Disconnect and the ui check null
            // both fields, which makes the second call do nothing.
            Close();
        }

        // Puts an exception in chat instead of losing it.
        public static void ReportException(Exception ex)
        {
            // Only the exception's type name and message reach chat; the stack trace is not shown.
            if (current != null) current.Chat("Error: " + ex.GetType().Name + ": " + ex.Message);
        }

        private bool GameAppearOffline
        {
            // Bit test on the option flags: 0x1001 AND 0x1000 gives 0x1000, so true; 0x0001 AND
            // 0x1000 gives 0, so false.
            get { return (Core.CharacterFilter.CharacterOptionFlags & AppearOfflineOption) != 0; }
        }

        // ---- the game's events ---------------------------------------------------------

        private void OnLoginComplete(object sender, EventArgs e)
        {
            try
            {
                // Order matters: the token needs config.RelayHost, and AppearOffline is set before
                // Connect, which copies it into relay.Hidden before Start.
                config = ClientConfig.Load();
                token = Protocol.DeriveToken(Identity.LoadOrCreate(), config.RelayHost);
                model.Messages.Load();
                model.AppearOffline = GameAppearOffline;
                if (config.Enabled) Connect();
                else model.Status = OffStatus;

                string problem;
                // The window is built after the connection starts; if it can't be made, problem
                // says why in chat and the plugin keeps working from the chat bar, with link
                // clicks falling back to StartChatTell.
                ui = UiLoader.TryCreate(model, this, out problem);
                if (ui == null) Chat(problem);
            }
            catch (Exception ex)
            {
                ReportException(ex);
            }
        }

        private void OnLogoff(object sender, EventArgs e)
        {
            Close();
        }

        private void OnRenderFrame(object sender, EventArgs e)
        {
            try
            {
                // An Appear Offline change counts as a change even when no relay events arrive, so
                // the window is refreshed for it too.
                bool changed = CheckAppearOffline();
                RelayEvent ev;
                // Drains every queued event this frame; while relay is null (off, logged off or
                // before login) nothing is drained.
                while (relay != null && relay.TryGetEvent(out ev))
                {
                    Apply(ev);
                    changed = true;
                }
                // At most one Refresh per frame, however many events were applied.
                if (changed) RefreshUi();
            }
            catch (Exception ex)
            {
                ReportException(ex);
            }
        }

        private void OnChatNameClicked(object sender, ChatClickInterceptEventArgs e)
        {
            // Clicks on other link ids return without Eat, so the game handles them as usual.
            if (e.Id != ChatLinks.LinkId) return;
            // Eaten before resolving, so even a link of this id that can't be resolved never
            // reaches the game.
            e.Eat = true;
            try
            {
                string display;
                if (!links.TryResolve(e.Text, out display)) return;
                // With the window the click shows the player there; without it the chat bar is
                // filled in for a tell.
                if (ui != null) ui.ShowPlayer(display);
                else StartChatTell(display);
            }
            catch (Exception ex)
            {
                ReportException(ex);
            }
        }

        private void OnCommandLineText(object sender, ChatParserInterceptEventArgs e)
        {
            string rest;
            // SplitWord lowercases the verb, so "/UT" and "/Unity" match as well.
            string verb = SplitWord(e.Text, out rest);
            // Any other text returns without Eat and reaches the game as typed.
            if (verb != "/u" && verb != "/ut" && verb != "/ur" && verb != "/unity") return;
            e.Eat = true;
            try
            {
                if (verb == "/u") SayGlobal(rest);
                else if (verb == "/ut") Tell(rest);
                else if (verb == "/ur") Reply(rest);
                else UnityCommand(rest);
                // Refreshed after every command, since a command can change the model or config
                // that the window shows.
                RefreshUi();
            }
            catch (Exception ex)
            {
                ReportException(ex);
            }
        }

        // ---- the connection ------------------------------------------------------------

        private void Connect()
        {
            // Each call builds a new RelayClient; SetEnabled stops the old one through Disconnect
            // before calling this.
            relay = new RelayClient(config.RelayHost, config.RelayPort, config.PinSha256, token,
                Core.CharacterFilter.Name, Core.CharacterFilter.Server, Release.PluginVersion);
            // Hidden is set before Start, from the value OnLoginComplete or CheckAppearOffline
            // last stored in the model.
            relay.Hidden = model.AppearOffline;
            relay.Start();
            // A fresh attempt forgets the last problem, so its first failure is said in chat even
            // if the text matches an earlier one.
            lastProblem = null;
            model.Status = "Connecting to Unity...";
        }

        private void Disconnect()
        {
            if (relay != null) relay.Stop();
            relay = null;
        }

        private void Close()
        {
            Disconnect();
            if (ui != null) ui.Dispose();
            ui = null;
        }

        // The game's Appear Offline option can change at any time, so it is read every frame.
        private bool CheckAppearOffline()
        {
            bool hidden = GameAppearOffline;
            // Returns false before login and when the option has not changed; model.AppearOffline
            // holds the last value seen, so the relay gets one Presence line per change rather
            // than one per frame.
            if (config == null || hidden == model.AppearOffline) return false;
            model.AppearOffline = hidden;
            if (relay != null)
            {
                // The relay keeps the Hidden state as well as receiving it as a Presence line now.
                relay.Hidden = hidden;
                relay.Send(Protocol.Presence, hidden ? Protocol.PresenceHidden : Protocol.PresenceOnline);
            }
            return true;
        }

        private void Apply(RelayEvent ev)
        {
            switch (ev.Kind)
            {
                case RelayEventKind.Connected:
                    OnConnected(ev.Fields);
                    break;
                case RelayEventKind.Disconnected:
                    // A disconnect is not final: the status notes the retry, and SayProblem keeps
                    // a repeated reason out of chat.
                    model.Status = ev.Text + " Retrying.";
                    SayProblem(ev.Text);
                    break;
                case RelayEventKind.Fatal:
                    // A version error adds where to get the new version, to both the status and
                    // the chat line.
                    string why = ev.Code == Protocol.ErrVersion
                        ? ev.Text + " Get the new version at " + Release.DownloadUrl
                        : ev.Text;
                    model.Status = "Stopped: " + why;
                    SayProblem(why);
                    break;
                case RelayEventKind.Message:
                    // A Message event with a Code is shown as its Text; one without a Code carries
                    // protocol fields for OnRelayMessage.
                    if (ev.Code != null) Chat(ev.Text);
                    else OnRelayMessage(ev.Fields);
                    break;
            }
        }

        private void SayProblem(string text)
        {
            // Compares only with the last problem said: A, B, A puts all three in chat, while A,
            // A, A puts one.
            if (text == lastProblem) return;
            lastProblem = text;
            Chat(text);
        }

        // WELCOME version, name, server, flags
        private void OnConnected(string[] fields)
        {
            // Fields 2 and 3 are the name and server, so Me becomes "name@server" as the rest of
            // the plugin expects.
            model.Me = Protocol.Field(fields, 2) + "@" + Protocol.Field(fields, 3);
            model.Status = "Connected as " + model.Me + " (" + relay.NegotiatedProtocol + ").";
            lastProblem = null;
            Chat("Connected to Unity as " + model.Me + " over " + relay.NegotiatedProtocol + ".");

            // Counted from the message store loaded at login plus what was stored since, for this
            // character's identity.
            int unread = model.Messages.UnreadFor(model.MeIdentity);
            if (unread > 0)
                Chat("You have " + unread.ToString(CultureInfo.InvariantCulture) + " unread private message"
                    + (unread == 1 ? "" : "s") + ".");

            // Names in LegacyIgnored are sent as squelch adds on connect, then the list is cleared
            // and saved, so each is sent once.
            if (config.LegacyIgnored.Count > 0)
            {
                foreach (string name in config.LegacyIgnored) SetSquelch(name, true);
                config.LegacyIgnored.Clear();
                config.Save();
            }
        }

        private void OnRelayMessage(string[] fields)
        {
            // fields[0] is the command word; one not listed here falls through the switch and is
            // ignored.
            switch (fields[0])
            {
                case Protocol.Msg: // channel, name, server, flags, text
                    // The name and server become a clickable link, and the text in field 5 is
                    // cleaned before it is shown.
                    Chat(links.Link(fields[2], fields[3]) + ": " + Protocol.CleanText(Protocol.Field(fields, 5)));
                    break;
                case Protocol.PmIn:
                    OnPrivateMessage(fields, false);
                    break;
                case Protocol.PmOut:
                    OnPrivateMessage(fields, true);
                    break;
                case Protocol.Who:
                    Chat("On Unity: " + links.LinkList(ListEntries(fields)));
                    break;
                case Protocol.Friends: // first, (display, on/off)...
                    // fields[1] "1" marks a list's first batch, which replaces the old list; other
                    // batches append. Fields [cmd, "1", d1, s1, d2, s2] add two friends at i = 2
                    // and i = 4; a trailing display with no status is skipped by i + 1 < Length.
                    if (fields[1] == "1") model.Friends.Clear();
                    for (int i = 2; i + 1 < fields.Length; i += 2)
                        model.Friends.Add(new FriendEntry { Display = fields[i], Online = fields[i + 1] == Protocol.StatusOn });
                    break;
                case Protocol.FriendStatus: // display, on/off
                    FriendEntry friend = model.FindFriend(fields[1]);
                    // A status for someone not in the friends list is ignored.
                    if (friend != null) friend.Online = Protocol.Field(fields, 2) == Protocol.StatusOn;
                    break;
                case Protocol.Squelched: // first, display...
                    // Same first-batch rule as the friends list; the names start at index 2.
                    if (fields[1] == "1") model.Squelched.Clear();
                    model.Squelched.AddRange(ListEntries(fields));
                    break;
                case Protocol.Sys:
                    Chat(Protocol.Field(fields, 1));
                    break;
                case Protocol.WebCode: // code, expiry
                    long expires;
                    // If the expiry doesn't parse, expires stays 0.
                    long.TryParse(Protocol.Field(fields, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out expires);
                    model.WebCode = fields[1];
                    model.WebCodeExpiresUtc = Protocol.FromUnixSeconds(expires);
                    Chat("Your link code is " + model.WebCode + ". Enter it at me.chatlink.example before "
                        + model.WebCodeExpiresUtc.ToLocalTime().ToString("H:mm", CultureInfo.InvariantCulture) + ".");
                    break;
            }
        }

        private static List<string> ListEntries(string[] fields)
        {
            List<string> entries = new List<string>();
            // Skips the command word and the first-batch flag at indexes 0 and 1; with fewer than
            // three fields the list is empty.
            for (int i = 2; i < fields.Length; i++) entries.Add(fields[i]);
            return entries;
        }

        // PMIN / PMOUT: id, name, server, time, text. Stored first; an incoming one is ACKed once it
        // is stored, so a failed store is delivered again by the relay.
        private void OnPrivateMessage(string[] fields, bool outgoing)
        {
            string myName, myServer;
            // The message is stamped with this character's name and server, split back out of
            // model.Me as set by OnConnected.
            Protocol.TrySplitIdentity(model.Me, out myName, out myServer);
            long seconds;
            long.TryParse(Protocol.Field(fields, 4), NumberStyles.Integer, CultureInfo.InvariantCulture, out seconds);
            PrivateMessage pm = new PrivateMessage
            {
                Id = fields[1],
                Outgoing = outgoing,
                SentUtc = Protocol.FromUnixSeconds(seconds),
                OtherName = Protocol.Field(fields, 2),
                OtherServer = Protocol.Field(fields, 3),
                MyName = myName,
                MyServer = myServer,
                Text = Protocol.Field(fields, 5)
            };

            // The second argument tells the store whether the message is incoming.
            AddResult result = model.Messages.Add(pm, !outgoing);
            if (result == AddResult.Failed) return;
            // Only a newly added message is shown in chat; any other result that isn't Failed
            // skips the chat line but still reaches the ACK below.
            if (result == AddResult.Added)
            {
                string link = links.Link(pm.OtherName, pm.OtherServer);
                string text = Protocol.CleanText(pm.Text);
                if (outgoing)
                {
                    Chat("You tell " + link + ", \"" + text + "\"");
                }
                else
                {
                    // Set only for incoming messages, so /ur answers the last person who wrote,
                    // not the last one written to.
                    replyTo = pm.OtherDisplay;
                    Chat(link + " tells you, \"" + text + "\"");
                }
            }
            // Only incoming messages are acknowledged.
            if (!outgoing) relay.Send(Protocol.Ack, pm.Id);
        }

        // ---- commands ------------------------------------------------------------------

        private static string SplitWord(string text, out string rest)
        {
            // Null becomes empty. "  /UT  x@y, hi " trims to "/UT  x@y, hi", the space is at 3,
            // rest is "x@y, hi" and the verb is "/ut".
            string trimmed = (text ?? string.Empty).Trim();
            int space = trimmed.IndexOf(' ');
            rest = space < 0 ? string.Empty : trimmed.Substring(space + 1).Trim();
            return (space < 0 ? trimmed : trimmed.Substring(0, space)).ToLowerInvariant();
        }

        private void SayGlobal(string text)
        {
            // An empty message sends nothing and says nothing.
            if (text.Length > 0) SendOrSay(Protocol.Say, Protocol.GlobalChannel, text);
        }

        // "/ut name@server, text"; with no text, opens the conversation in the window.
        private void Tell(string rest)
        {
            // Splits at the first comma only, so commas in the message stay: "a@b, x, y" gives
            // target "a@b" and text " x, y".
            int comma = rest.IndexOf(',');
            string target = comma < 0 ? rest : rest.Substring(0, comma);
            string text = comma < 0 ? string.Empty : rest.Substring(comma + 1);
            // With a blank message and a window, the conversation opens; without a window it falls
            // through to SendPrivate, which asks for a message.
            if (text.Trim().Length == 0 && ui != null)
            {
                string display = Target(target);
                if (display != null) ui.OpenConversation(display);
                return;
            }
            SendPrivate(target, text);
        }

        private void Reply(string text)
        {
            // replyTo is set only when OnPrivateMessage stores a new incoming message.
            if (replyTo == null) Chat("No one has sent you a private message yet.");
            else SendPrivate(replyTo, text);
        }

        private void UnityCommand(string text)
        {
            string args;
            // The subcommand is lowercased; args keeps the player's case.
            string command = SplitWord(text, out args);
            switch (command)
            {
                case "":
                    if (ui != null) ui.Toggle();
                    else Chat("The Unity window is unavailable. /unity help lists the commands.");
                    break;
                case "help":
                    foreach (string line in Help) Chat(line);
                    break;
                case "who":
                    SendOrSay(Protocol.Who);
                    break;
                case "friend":
                case "unfriend":
                    // The command word picks add or remove; squelch and on/off use the same
                    // pattern.
                    SetFriend(args, command == "friend");
                    break;
                case "friends":
                    List<string> friends = new List<string>();
                    foreach (FriendEntry friend in model.Friends)
                        friends.Add(links.LinkList(new List<string> { friend.Display }) + (friend.Online ? " Online" : " Offline"));
                    Chat(friends.Count == 0 ? "No friends yet." : "Friends: " + string.Join(", ", friends.ToArray()));
                    break;
                case "squelch":
                case "unsquelch":
                    SetSquelch(args, command == "squelch");
                    break;
                case "squelched":
                    Chat(model.Squelched.Count == 0 ? "You haven't squelched anyone." : "Squelched: " + links.LinkList(model.Squelched));
                    break;
                case "report":
                    // The server part ends at the first space after the '@'; the reason follows.
                    int at = args.IndexOf('@');
                    // Worked: "a@b spam again" gives at 1 and end 3, so the target is "a@b" and
                    // the reason "spam again"; with no '@', or no space after it, all of args is
                    // the target and the reason is empty.
                    int end = at < 0 ? -1 : args.IndexOf(' ', at);
                    Report(end < 0 ? args : args.Substring(0, end), end < 0 ? string.Empty : args.Substring(end + 1));
                    break;
                case "link":
                    LinkWeb();
                    break;
                case "unlink":
                    UnlinkWeb();
                    break;
                case "windows":
                    List<int> windows = ClientConfig.ParseChatWindows(args);
                    // An argument that parses to no windows leaves the saved list as it was.
                    if (windows.Count == 0)
                    {
                        Chat("Say which chat windows, e.g. /unity windows Main, 1, 2");
                        break;
                    }
                    config.ChatWindows.Clear();
                    config.ChatWindows.AddRange(windows);
                    config.Save();
                    Chat("Unity chat shows in: " + ClientConfig.FormatChatWindows(config.ChatWindows));
                    break;
                case "on":
                case "off":
                    // SetEnabled saves, reconnects or stops, and refreshes; its resulting status
                    // is then echoed to chat.
                    SetEnabled(command == "on");
                    Chat(model.Status);
                    break;
                case "color":
                    int color;
                    if (!int.TryParse(args, NumberStyles.Integer, CultureInfo.InvariantCulture, out color))
                    {
                        Chat("Say which colour, e.g. /unity color 13 for white.");
                        break;
                    }
                    config.ChatColor = color;
                    config.Save();
                    Chat("Unity chat is now in colour " + color.ToString(CultureInfo.InvariantCulture) + ".");
                    break;
                case "mod":
                    string target;
                    // The action is lowercased; the rest of args is the target.
                    string action = SplitWord(args, out target);
                    if (action != "mute" && action != "unmute" && action != "kick" && action != "ban")
                    {
                        Chat("Use /unity mod mute|unmute|kick|ban name@server");
                        break;
                    }
                    string display = Target(target);
                    if (display != null) SendOrSay(Protocol.Mod, action, display);
                    break;
                default:
                    Chat("Unknown command. /unity help lists the commands.");
                    break;
            }
        }

        /// <summary>
        /// Printed one chat line each by /unity help.
        /// </summary>
        private static readonly string[] Help =
        {
            "/u message - talk to everyone on Unity",
            "/ut name@server, message - private message (without a message: open the conversation)",
            "/ur message - reply to your last private message",
            "/unity - show or hide the Unity window",
            "/unity who - who is online",
            "/unity friend name@server, /unity unfriend name@server, /unity friends",
            "/unity squelch name@server, /unity unsquelch name@server, /unity squelched",
            "/unity report name@server reason",
            "/unity link - link a phone or browser; /unity unlink - unlink them all",
            "/unity windows Main, 1, 2 - which chat windows show Unity",
            "/unity on, /unity off - connect to Unity or not; /unity color N - Unity's chat colour",
            "/unity mod mute|unmute|kick|ban name@server - moderators only",
        };

        // ---- IUnityActions -------------------------------------------------------------

        public bool SendPrivate(string target, string text)
        {
            // Target has already said in chat why the name is bad, so a null result just returns.
            string display = Target(target);
            if (display == null) return false;
            // The text is trimmed; a blank message asks for text and returns false without
            // sending.
            text = (text ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                Chat("Type a message for " + display + ".");
                return false;
            }
            return SendOrSay(Protocol.Pm, display, text);
        }

        public void StartChatTell(string target)
        {
            // Fills in "/ut name@server, " so the message the player types lands after the comma
            // that Tell splits on.
            Core.Actions.SetChatBarText("/ut " + target + ", ");
        }

        public void SetFriend(string target, bool add)
        {
            string display = Target(target);
            if (display != null) SendOrSay(Protocol.Friend, add ? Protocol.ListAdd : Protocol.ListRemove, display);
        }

        public void SetSquelch(string target, bool add)
        {
            string display = Target(target);
            if (display != null) SendOrSay(Protocol.Squelch, add ? Protocol.ListAdd : Protocol.ListRemove, display);
        }

        public void Report(string target, string reason)
        {
            string display = Target(target);
            // The reason is cleaned, then cut to MaxReportReasonLength; an empty reason is still
            // sent.
            if (display != null)
                SendOrSay(Protocol.Report, display,
                    Protocol.Truncate(Protocol.CleanText(reason), Protocol.MaxReportReasonLength));
        }

        public void LinkWeb()
        {
            SendOrSay(Protocol.Web, Protocol.WebLink);
        }

        public void UnlinkWeb()
        {
            SendOrSay(Protocol.Web, Protocol.WebUnlink);
        }

        public void SetChatWindow(int target, bool on)
        {
            // Window numbers outside the main-to-last range are ignored without a message.
            if (target < ClientConfig.MainChatWindow || target > ClientConfig.LastChatWindow) return;
            // Remove then Add keeps at most one entry per window, and Sort keeps the order: [1, 3]
            // with 2 turned on becomes [1, 3, 2], then [1, 2, 3].
            config.ChatWindows.Remove(target);
            if (on) config.ChatWindows.Add(target);
            config.ChatWindows.Sort();
            config.Save();
        }

        public bool IsChatWindowOn(int target)
        {
            // Before the first login there is no config, so every window reads as off.
            return config != null && config.ChatWindows.Contains(target);
        }

        public void SetEnabled(bool on)
        {
            // Saved before reconnecting, so the choice holds at the next login.
            config.Enabled = on;
            config.Save();
            // Always disconnects first, so turning on while already on restarts with a new
            // RelayClient.
            Disconnect();
            if (on) Connect();
            else model.Status = OffStatus;
            RefreshUi();
        }

        public bool IsEnabled()
        {
            return config != null && config.Enabled;
        }

        public void MarkRead(string identity)
        {
            model.Messages.MarkRead(model.MeIdentity, identity);
        }

        // ---- helpers -------------------------------------------------------------------

        // Name@Server from what the player typed, or null with the reason in chat.
        private string Target(string text)
        {
            string name, server;
            // The display name is rebuilt from the split name and server, not copied from the raw
            // text.
            if (Protocol.TrySplitIdentity(text, out name, out server)) return name + "@" + server;
            // The typed text is cleaned before it is echoed back.
            Chat("\"" + Protocol.CleanText(text) + "\" isn't a player. Use name@server.");
            return null;
        }

        // Sends one line to the relay, or says in chat that nothing was sent.
        private bool SendOrSay(params string[] fields)
        {
            // Both a missing relay and a Send that returns false end here, and the current status
            // is appended to say why.
            if (relay != null && relay.Send(fields)) return true;
            Chat("Not connected to Unity, so nothing was sent. " + model.Status);
            return false;
        }

        private void RefreshUi()
        {
            if (ui != null) ui.Refresh();
        }

        private void Chat(string text)
        {
            // Before login, default ClientConfig settings choose the windows and colour; the line
            // is written once to each chosen window, and to none if the list is empty.
            ClientConfig settings = config ?? new ClientConfig();
            foreach (int window in settings.ChatWindows)
                Core.Actions.AddChatText(ChatPrefix + text, settings.ChatColor, window);
        }
    }
}
