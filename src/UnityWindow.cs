/*
 * Builds and drives a tabbed HUD window for friends, private-message threads, squelches and
 * settings, plus a small per-player popup, all made from VirindiViewService controls. The window
 * keeps no social state of its own: clicks and submits go to the IUnityActions callbacks, and the
 * Refresh* methods rebuild lists and labels from the SocialModel, and for settings from
 * IUnityActions queries. Refresh rebuilds everything only while the window is shown; otherwise it
 * sets the stale flag, and the VisibleChanged handler does a full rebuild when the window next
 * appears. Each list keeps a parallel List<string> of row keys so a clicked row index maps back to
 * a player or conversation, and most handlers run through Safe so exceptions are reported instead
 * of escaping into the view library.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Threading;
using VirindiViewService;
using VirindiViewService.Controls;

namespace UnityAC
{
    // The hud window: Friends | Messages | Squelch | Settings in tabs, and a context popup for
    // the things that are one click away.
    internal sealed class UnityWindow : IUnityUi, IDisposable
    {
        private const int Width = 400;
        private const int Height = 354;
        private const int Pad = 4;
        private const int RowHeight = 20;
        /// <summary>
        /// With Width 400 and Pad 4 this is 392, the width used by full-width labels and lists
        /// inside a tab.
        /// </summary>
        private const int InnerWidth = Width - 2 * Pad;
        private const int ScrollBarRoom = 24;
        /// <summary>
        /// Wrap splits thread lines longer than this many characters.
        /// </summary>
        private const int ThreadWrapChars = 58;
        /// <summary>
        /// RefreshThread shows at most this many of a conversation's latest messages.
        /// </summary>
        private const int ThreadMaxMessages = 100;

        /// <summary>
        /// These must match the order in which BuildWindow adds the tabs: Friends first, Messages
        /// second.
        /// </summary>
        private const int TabFriends = 0, TabMessages = 1;

        private static readonly Color HeaderColor = Color.FromArgb(255, 255, 210, 130);
        private static readonly Color TextColor = Color.FromArgb(255, 255, 255, 255);
        private static readonly Color DimColor = Color.FromArgb(255, 140, 140, 140);
        private static readonly Color OnlineColor = Color.FromArgb(255, 110, 230, 110);
        private static readonly Color IncomingColor = Color.FromArgb(255, 150, 225, 150);
        private static readonly Color OutgoingColor = Color.FromArgb(255, 240, 225, 140);
        private static readonly Color UnreadColor = Color.FromArgb(255, 255, 200, 90);

        /// <summary>
        /// Read on every refresh; the window only reads it and routes changes through actions.
        /// </summary>
        private readonly SocialModel model;
        /// <summary>
        /// Receives every user request (friend, squelch, send, report, settings) and answers the
        /// settings queries in RefreshSettings.
        /// </summary>
        private readonly IUnityActions actions;

        private HudView view;
        private HudTabView tabs;

        private HudList friendList;
        private HudTextBox friendInput;
        private HudStaticText friendStatus;
        /// <summary>
        /// Row i of friendList belongs to friendRows[i]; a placeholder row has no entry, so clicks
        /// on it fail the bounds check in OnRowClicked.
        /// </summary>
        private readonly List<string> friendRows = new List<string>(); // display per row

        private HudList conversationList;
        private HudStaticText threadTitle;
        private HudList threadList;
        private HudTextBox toInput;
        private HudTextBox messageInput;
        // The thread on screen is kept separately from the row highlight, keyed on the
        // canonical identity.
        private string selectedConversation;
        /// <summary>
        /// Row i of conversationList belongs to conversationRows[i], the key passed to
        /// SelectConversation when that row is clicked.
        /// </summary>
        private readonly List<string> conversationRows = new List<string>(); // identity per row

        private HudList squelchList;
        private HudTextBox squelchInput;
        /// <summary>
        /// Squelched names in row order, used the same way as friendRows to open the popup from a
        /// clicked row.
        /// </summary>
        private readonly List<string> squelchRows = new List<string>();

        private HudCheckBox enabledBox;
        private HudStaticText meText, statusText, offlineText;
        private HudStaticText webText;
        private HudButton unlinkButton;
        /// <summary>
        /// Set by the first click on unlinkButton; the second click clears it and performs the
        /// unlink.
        /// </summary>
        private bool unlinkArmed;

        // Drops toggle events we cause ourselves while reflecting state into the checkbox.
        private bool syncingChecks;

        // One per chat window, 1..5.
        private readonly HudCheckBox[] windowBoxes = new HudCheckBox[ClientConfig.LastChatWindow];

        // Skip RefreshAll while the window is hidden; it catches up when the window is next shown.
        private bool stale = true;

        private HudView popup;
        private HudStaticText popupTitle;
        private HudButton popupFriend, popupSquelch, popupReport;
        /// <summary>
        /// Display name the popup's buttons act on, set by ShowPlayer each time the popup opens.
        /// </summary>
        private string popupTarget;
        /// <summary>
        /// Set by the first Report click; ShowPlayer clears it so every newly opened popup needs
        /// two clicks again.
        /// </summary>
        private bool reportArmed;

        public UnityWindow(SocialModel model, IUnityActions actions)
        {
            this.model = model;
            this.actions = actions;
            BuildWindow();
            BuildPopup();

            // Because stale starts true, the first time the window is shown triggers a full
            // rebuild; the null check covers events arriving after Dispose.
            view.VisibleChanged += delegate { if (view != null && view.Visible && stale) Safe(RefreshAll); };
        }

        public void Toggle()
        {
            view.Visible = !view.Visible;
        }

        public void ShowPlayer(string display)
        {
            popupTarget = display;
            popupTitle.Text = display;
            // Labels reflect the model at the moment the popup opens; the click handlers check the
            // model again, so a stale label cannot send the wrong add/remove.
            popupFriend.Text = model.FindFriend(display) != null ? "Remove Friend" : "Add Friend";
            popupSquelch.Text = model.IsSquelched(display) ? "Unsquelch" : "Squelch";
            popupReport.Text = "Report";
            reportArmed = false;
            popup.Visible = true;
        }

        public void OpenConversation(string display)
        {
            string name, server;
            // A display that does not split into name and server leaves the window untouched, with
            // no message shown.
            if (!Protocol.TrySplitIdentity(display, out name, out server)) return;
            // Key on the canonical identity, created on the spot if need be, so a conversation
            // can be opened before their first message exists.
            Conversation conversation = model.Messages.GetOrCreate(model.MeIdentity, name, server);
            view.Visible = true;
            tabs.CurrentTab = TabMessages;
            // Showing the window may already have caught up through VisibleChanged; this covers a
            // remaining stale state, since SelectConversation below rebuilds only the conversation
            // list and the thread.
            if (stale) RefreshAll();
            SelectConversation(conversation.Identity);
            // Puts the cursor in the message box so the user can type immediately.
            HudView.FocusControl = messageInput;
        }

        public void Refresh()
        {
            // Hidden windows only record that they are out of date, so repeated model changes cost
            // nothing until the window is shown.
            if (view.Visible) RefreshAll();
            else stale = true;
        }

        private void RefreshAll()
        {
            // Cleared first, so the flag is already false even if a later step throws inside Safe.
            stale = false;
            // Runs before the message lists are rebuilt so RefreshConversations and RefreshThread
            // read current data.
            model.Messages.RefreshIfChanged();
            RefreshFriends();
            RefreshConversations();
            RefreshThread();
            RefreshSquelched();
            RefreshSettings();
        }

        public void Dispose()
        {
            // Each view is nulled after disposal, so a second Dispose call does nothing.
            if (popup != null)
            {
                popup.Dispose();
                popup = null;
            }
            if (view != null)
            {
                view.Dispose();
                view = null;
            }
        }

        // ---- the window -----------------------------------------------------------------

        private void BuildWindow()
        {
            view = new HudView("Unity", Width, Height, CreateIcon(), true, "UnityAC");
            // Starts hidden; Toggle or OpenConversation shows it.
            view.Visible = false;

            var root = new HudFixedLayout();
            view.Controls.HeadControl = root;

            tabs = new HudTabView();
            root.AddControl(tabs, new Rectangle(0, 0, Width, Height));

            // Tab order here fixes the indexes TabFriends and TabMessages refer to.
            BuildFriendsTab(AddTab("Friends"));
            BuildMessagesTab(AddTab("Messages"));
            BuildSquelchTab(AddTab("Squelch"));
            BuildSettingsTab(AddTab("Settings"));

            tabs.CurrentTab = TabFriends;
        }

        private HudFixedLayout AddTab(string name)
        {
            var layout = new HudFixedLayout();
            tabs.AddTab(layout, name);
            return layout;
        }

        private void BuildFriendsTab(HudFixedLayout layout)
        {
            // Two columns: name and Online/Offline status.
            friendList = AddList(layout, new Rectangle(Pad, Pad, InnerWidth, 196),
                new[] { 250, 118 });
            // Clicking any cell of a friend row opens the player popup for that friend.
            friendList.Click += delegate(object sender, int row, int col) { OnRowClicked(friendRows, row); };

            friendInput = AddTextBox(layout, new Rectangle(Pad, 206, 220, RowHeight));
            AddButton(layout, "Add Friend", new Rectangle(230, 206, 90, RowHeight))
                .Hit += delegate { Safe(() => SubmitList(friendInput, true)); };

            friendStatus = AddText(layout, string.Empty, new Rectangle(Pad, 232, InnerWidth, 16), DimColor);
            AddText(layout, "Click a name for options. Type name@server to add someone.",
                new Rectangle(Pad, 250, InnerWidth, 16), DimColor);
        }

        private void BuildMessagesTab(HudFixedLayout layout)
        {
            conversationList = AddList(layout, new Rectangle(Pad, Pad, InnerWidth, 72),
                new[] { 260, 108 });
            conversationList.Click += delegate(object sender, int row, int col)
            {
                Safe(delegate
                {
                    // Bounds check skips the "No messages yet." placeholder, which has no
                    // conversationRows entry.
                    if (row >= 0 && row < conversationRows.Count) SelectConversation(conversationRows[row]);
                });
            };

            threadTitle = AddText(layout, string.Empty, new Rectangle(Pad, 80, InnerWidth, 16), HeaderColor);
            // A single column; long messages are wrapped into several rows by Wrap.
            threadList = AddList(layout, new Rectangle(Pad, 98, InnerWidth, 110), new[] { 368 });

            // To/Message take the width left of the Send button (64) and a small gap.
            const int sendRight = Width - Pad;
            const int inputLeft = 58;
            // With sendRight 396, inputLeft 58 and a 64-wide Send button, this is 396 - 58 - 64 -
            // 6 = 268, leaving a 6-pixel gap before Send.
            int inputWidth = sendRight - inputLeft - 64 - 6;
            AddText(layout, "To", new Rectangle(Pad, 216, 50, 16), DimColor);
            toInput = AddTextBox(layout, new Rectangle(inputLeft, 214, inputWidth, RowHeight));
            AddText(layout, "Message", new Rectangle(Pad, 242, 50, 16), DimColor);
            messageInput = AddTextBox(layout, new Rectangle(inputLeft, 240, inputWidth, RowHeight));
            AddButton(layout, "Send", new Rectangle(sendRight - 64, 240, 64, RowHeight))
                .Hit += delegate { Safe(SendMessage); };

            // A long answer can be composed in the game's own chat bar instead; this fills and
            // focuses it.
            AddButton(layout, "Write a long message in the chat bar",
                new Rectangle(inputLeft, 266, inputWidth, RowHeight))
                .Hit += delegate
                {
                    Safe(delegate
                    {
                        HudView.FocusControl = null; // release ours, so the client's claim succeeds
                        // Passes the To box text unchanged, even if empty.
                        actions.StartChatTell(toInput.Text);
                    });
                };

            AddText(layout, "Players who are offline get your message the next time they log in.",
                new Rectangle(Pad, 294, InnerWidth, 16), DimColor);
        }

        private void BuildSquelchTab(HudFixedLayout layout)
        {
            squelchList = AddList(layout, new Rectangle(Pad, Pad, InnerWidth, 196), new[] { 368 });
            squelchList.Click += delegate(object sender, int row, int col) { OnRowClicked(squelchRows, row); };

            squelchInput = AddTextBox(layout, new Rectangle(Pad, 206, 220, RowHeight));
            AddButton(layout, "Squelch", new Rectangle(230, 206, 90, RowHeight))
                .Hit += delegate { Safe(() => SubmitList(squelchInput, false)); };

            AddText(layout, "Squelched players' Unity chat and private messages never reach you,",
                new Rectangle(Pad, 232, InnerWidth, 16), DimColor);
            AddText(layout, "on any of your characters or PCs. They aren't told.",
                new Rectangle(Pad, 248, InnerWidth, 16), DimColor);
        }

        private void BuildSettingsTab(HudFixedLayout layout)
        {
            AddText(layout, "Show Unity chat in:", new Rectangle(Pad, Pad, InnerWidth, 16), HeaderColor);
            for (int i = 0; i < windowBoxes.Length; i++)
            {
                // The loop variable is declared inside the body, so each Change closure below
                // captures its own target and box.
                int target = ClientConfig.MainChatWindow + i; // 1 = Main, 2-5 = chat tabs
                var box = new HudCheckBox();
                // Boxes sit 76 pixels apart; for five boxes the last starts at 4 + 4 * 76 = 308
                // and ends at 380, inside the 400-wide window.
                layout.AddControl(box, new Rectangle(Pad + i * 76, 22, 72, RowHeight));
                box.Text = target == ClientConfig.MainChatWindow ? "Main" : "Chat " + ClientConfig.ChatWindowLabel(target);
                box.Change += delegate
                {
                    // RefreshSettings sets Checked while syncingChecks is true; this stops that
                    // from being sent back as a user change.
                    if (syncingChecks) return;
                    Safe(() => actions.SetChatWindow(target, box.Checked));
                    RefreshSettings(); // the underlying flag may have refused, e.g. an invalid tab
                };
                windowBoxes[i] = box;
            }

            enabledBox = new HudCheckBox();
            layout.AddControl(enabledBox, new Rectangle(Pad, 50, 220, RowHeight));
            enabledBox.Text = "Connect to Unity";
            // Unlike the window boxes, this does not refresh afterwards, so the box keeps the
            // user's click until the next refresh.
            enabledBox.Change += delegate { if (!syncingChecks) Safe(() => actions.SetEnabled(enabledBox.Checked)); };

            meText = AddText(layout, string.Empty, new Rectangle(Pad, 78, InnerWidth, 16), TextColor);
            statusText = AddText(layout, string.Empty, new Rectangle(Pad, 94, InnerWidth, 16), TextColor);
            offlineText = AddText(layout, string.Empty, new Rectangle(Pad, 110, InnerWidth, 16), DimColor);

            BuildWebSection(layout, 136);

            AddText(layout, "Commands:", new Rectangle(Pad, 210, InnerWidth, 16), HeaderColor);
            AddText(layout, "/u message - talk to everyone on Unity",
                new Rectangle(Pad, 228, InnerWidth, 16), DimColor);
            AddText(layout, "/ut name@server, message - private message",
                new Rectangle(Pad, 244, InnerWidth, 16), DimColor);
            AddText(layout, "/ur message - reply to your last private message",
                new Rectangle(Pad, 260, InnerWidth, 16), DimColor);
            AddText(layout, "/unity help - everything else",
                new Rectangle(Pad, 276, InnerWidth, 16), DimColor);
        }

        // Linking a phone or browser, and unlinking all of them with a confirming second click.
        private void BuildWebSection(HudFixedLayout layout, int top)
        {
            AddText(layout, "Phone & browser:", new Rectangle(Pad, top, InnerWidth, 16), HeaderColor);

            AddButton(layout, "Link a phone or browser", new Rectangle(Pad, top + 18, 190, RowHeight))
                .Hit += delegate { Safe(actions.LinkWeb); };

            unlinkButton = AddButton(layout, "Unlink all", new Rectangle(200, top + 18, 130, RowHeight));
            // The armed state has no timeout: after one click the button stays at "Click again"
            // until it is clicked once more.
            unlinkButton.Hit += delegate
            {
                Safe(delegate
                {
                    if (!unlinkArmed)
                    {
                        unlinkArmed = true;
                        unlinkButton.Text = "Click again";
                        return;
                    }
                    unlinkArmed = false;
                    unlinkButton.Text = "Unlink all";
                    actions.UnlinkWeb();
                });
            };

            webText = AddText(layout, string.Empty, new Rectangle(Pad, top + 44, InnerWidth, 16), DimColor);
        }

        // ---- the popup ------------------------------------------------------------------

        private void BuildPopup()
        {
            // A separate, smaller view; each button is 22 high and spaced 26 apart, so the last
            // one ends at 130 + 22 = 152 of the 158 height.
            popup = new HudView("Unity", 200, 158, CreateIcon(), false, "UnityAC.Player");
            popup.Visible = false;

            var root = new HudFixedLayout();
            popup.Controls.HeadControl = root;

            popupTitle = AddText(root, string.Empty, new Rectangle(Pad, Pad, 192, 18), HeaderColor);

            AddButton(root, "Private Message", new Rectangle(Pad, 26, 192, 22))
                .Hit += delegate { Safe(delegate { popup.Visible = false; OpenConversation(popupTarget); }); };
            popupFriend = AddButton(root, "Add Friend", new Rectangle(Pad, 52, 192, 22));
            popupFriend.Hit += delegate
            {
                Safe(delegate
                {
                    popup.Visible = false;
                    // Adds when the player is not a friend right now and removes when they are,
                    // decided at click time rather than from the label.
                    actions.SetFriend(popupTarget, model.FindFriend(popupTarget) == null);
                });
            };
            popupSquelch = AddButton(root, "Squelch", new Rectangle(Pad, 78, 192, 22));
            popupSquelch.Hit += delegate
            {
                Safe(delegate
                {
                    popup.Visible = false;
                    // Toggles the squelch from the model's current state at click time.
                    actions.SetSquelch(popupTarget, !model.IsSquelched(popupTarget));
                });
            };
            popupReport = AddButton(root, "Report", new Rectangle(Pad, 104, 192, 22));
            popupReport.Hit += delegate
            {
                Safe(delegate
                {
                    if (!reportArmed)
                    {
                        reportArmed = true;
                        popupReport.Text = "Click again to report";
                        return;
                    }
                    popup.Visible = false;
                    // The second click sends the report with an empty reason text and closes the
                    // popup.
                    actions.Report(popupTarget, string.Empty);
                });
            };
            AddButton(root, "Close", new Rectangle(Pad, 130, 192, 22))
                .Hit += delegate { popup.Visible = false; };
        }

        // ---- refreshing -----------------------------------------------------------------

        private void RefreshFriends()
        {
            friendList.ClearRows();
            friendRows.Clear();

            int online = 0;
            // Sorted on a copy, so the model's own collection order is untouched.
            var sorted = new List<FriendEntry>(model.Friends);
            sorted.Sort(delegate(FriendEntry a, FriendEntry b)
            {
                // Online friends come first; within each group names sort case-insensitively, so
                // "ann" comes before "Bob".
                if (a.Online != b.Online) return a.Online ? -1 : 1;
                return string.Compare(a.Display, b.Display, StringComparison.OrdinalIgnoreCase);
            });
            foreach (FriendEntry friend in sorted)
            {
                Color color = friend.Online ? OnlineColor : DimColor;
                AddRow(friendList, new[] { friend.Display, friend.Online ? "Online" : "Offline" },
                    new[] { color, color });
                friendRows.Add(friend.Display);
                if (friend.Online) online++;
            }
            if (sorted.Count == 0)
                AddRow(friendList, new[] { "No friends yet.", string.Empty }, new[] { DimColor, DimColor });

            // For example, 2 online of 5 friends gives "2 of 5 friends online.  " followed by the
            // model status; with no friends only the status is shown.
            friendStatus.Text = sorted.Count == 0
                ? model.Status
                : online.ToString() + " of " + sorted.Count.ToString() + " friends online.  " + model.Status;
        }

        private void RefreshConversations()
        {
            conversationList.ClearRows();
            conversationRows.Clear();
            foreach (Conversation c in model.Messages.GetConversations(model.MeIdentity))
            {
                // Compares identities, not display names, so the marker follows the canonical key
                // kept in selectedConversation.
                bool selected = c.Identity == selectedConversation;
                string marker = selected ? "> " : string.Empty;
                // Unread conversations show their count, for example "3 new"; others show the age
                // of their last activity.
                string activity = c.Unread > 0 ? c.Unread.ToString() + " new" : FormatAge(c.LastActivityUtc);
                // Unread colouring wins over the selected colouring, so a selected conversation
                // with new messages still looks unread.
                Color color = c.Unread > 0 ? UnreadColor : (selected ? HeaderColor : TextColor);
                AddRow(conversationList, new[] { marker + c.Display, activity }, new[] { color, color });
                conversationRows.Add(c.Identity);
            }
            if (conversationRows.Count == 0)
                AddRow(conversationList, new[] { "No messages yet.", string.Empty }, new[] { DimColor, DimColor });
        }

        private void SelectConversation(string identity)
        {
            selectedConversation = identity;
            // Called before the list and thread are rebuilt, so the rebuild sees whatever MarkRead
            // changes.
            actions.MarkRead(identity);
            Conversation conversation = model.Messages.Find(model.MeIdentity, identity);
            // Fills the To box so Send goes to the conversation just picked; an unknown identity
            // leaves the box as it was.
            if (conversation != null) toInput.Text = conversation.Display;
            RefreshConversations();
            RefreshThread();
        }

        private void RefreshThread()
        {
            threadList.ClearRows();
            Conversation conversation = selectedConversation != null
                ? model.Messages.Find(model.MeIdentity, selectedConversation)
                : null;
            if (conversation == null)
            {
                threadTitle.Text = "Pick a conversation, or type a name below to start one.";
                return;
            }

            threadTitle.Text = "Conversation with " + conversation.Display;
            // Keeps only the newest messages: with 130 messages and a limit of 100, display starts
            // at index 30.
            int first = Math.Max(0, conversation.Messages.Count - ThreadMaxMessages);
            for (int i = first; i < conversation.Messages.Count; i++)
            {
                PrivateMessage message = conversation.Messages[i];
                string from = message.Outgoing ? "You" : message.OtherName;
                // Shows local time with an abbreviated month, day and 24-hour clock, formatted
                // with the invariant culture so the text does not change with the user's locale.
                string stamp = message.SentUtc.ToLocalTime().ToString("MMM d H:mm", CultureInfo.InvariantCulture);
                Color color = message.Outgoing ? OutgoingColor : IncomingColor;
                // Each message becomes one or more rows; continuation rows come indented from
                // Wrap.
                foreach (string line in Wrap(stamp + "  " + from + ": " + message.Text, ThreadWrapChars))
                    AddRow(threadList, new[] { line }, new[] { color });
            }
            if (conversation.Messages.Count == 0)
                AddRow(threadList, new[] { "No messages with " + conversation.Display + " yet." }, new[] { DimColor });

            // Scrolls to the bottom so the newest message is visible after every rebuild.
            threadList.ScrollPosition = threadList.MaxScroll;
        }

        private void RefreshSquelched()
        {
            squelchList.ClearRows();
            squelchRows.Clear();
            // Shown in the model's order, without sorting.
            foreach (string name in model.Squelched)
            {
                AddRow(squelchList, new[] { name }, new[] { TextColor });
                squelchRows.Add(name);
            }
            if (squelchRows.Count == 0)
                AddRow(squelchList, new[] { "You haven't squelched anyone." }, new[] { DimColor });
        }

        private void RefreshSettings()
        {
            // Everything assigned to a checkbox in the try block would otherwise raise Change and
            // call back into actions.
            syncingChecks = true;
            try
            {
                for (int i = 0; i < windowBoxes.Length; i++)
                    windowBoxes[i].Checked = actions.IsChatWindowOn(ClientConfig.MainChatWindow + i);
                enabledBox.Checked = actions.IsEnabled();
            }
            finally { syncingChecks = false; }

            // An empty Me means no character name is known yet.
            meText.Text = model.Me.Length > 0 ? "You are " + model.Me + "." : "Not logged in yet.";
            statusText.Text = model.Status;
            offlineText.Text = model.AppearOffline
                ? "Appear Offline is on: Unity friends see you as offline."
                : "Turn on Appear Offline in the game's options to hide from Unity friends too.";

            // The code is shown only while it is non-empty and its expiry is still in the future;
            // an expired code falls back to the general hint.
            bool haveCode = model.WebCode.Length > 0 && model.WebCodeExpiresUtc > DateTime.UtcNow;
            webText.Text = haveCode
                ? "Code " + model.WebCode + " - enter it at me.chatlink.example before "
                    + model.WebCodeExpiresUtc.ToLocalTime().ToString("H:mm", CultureInfo.InvariantCulture)
                : "Read and answer your messages at me.chatlink.example.";
            webText.TextColor = haveCode ? HeaderColor : DimColor;
        }

        private void SendMessage()
        {
            string target = toInput.Text.Trim();
            // When the send is refused, the message text stays in the box so the user can correct
            // the target and retry.
            if (!actions.SendPrivate(target, messageInput.Text)) return;
            messageInput.Text = string.Empty;

            string name, server;
            // Selects the thread under its canonical identity without a refresh here; the next
            // RefreshThread shows it.
            if (Protocol.TrySplitIdentity(target, out name, out server))
                selectedConversation = Protocol.Identity(name, server);
        }

        private void SubmitList(HudTextBox input, bool friends)
        {
            string text = input.Text.Trim();
            // Blank or whitespace-only input is ignored.
            if (text.Length == 0) return;
            if (friends) actions.SetFriend(text, true);
            else actions.SetSquelch(text, true);
            // The box is cleared once the request has been handed to actions, whatever the
            // outcome.
            input.Text = string.Empty;
        }

        private void OnRowClicked(List<string> rows, int row)
        {
            Safe(delegate
            {
                // Rows beyond the key list, such as the placeholder rows, are ignored.
                if (row >= 0 && row < rows.Count) ShowPlayer(rows[row]);
            });
        }

        // Runs a handler, reporting anything it throws instead of losing it.
        private static void Safe(ThreadStart action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // The exception is reported and swallowed, so the handler returns normally to the
                // view library.
                PluginCore.ReportException(ex);
            }
        }

        // ---- very plain basic-control helpers --------------------------------------------

        private static HudList AddList(HudFixedLayout layout, Rectangle rect, params int[] widths)
        {
            var list = new HudList();
            layout.AddControl(list, rect);
            for (int i = 0; i < widths.Length; i++)
                list.AddColumn(typeof(HudStaticText), widths[i], "c" + i.ToString(CultureInfo.InvariantCulture));
            return list;
        }

        /// <summary>
        /// texts and colors must be the same length and no longer than the list's column count.
        /// </summary>
        private static void AddRow(HudList list, string[] texts, Color[] colors)
        {
            HudList.HudListRowAccessor row = list.AddRow();
            for (int i = 0; i < texts.Length; i++)
            {
                var cell = (HudStaticText)row[i];
                cell.Text = texts[i];
                cell.TextColor = colors[i];
            }
        }

        private static HudStaticText AddText(HudFixedLayout layout, string text, Rectangle rect, Color color)
        {
            // Left-aligned text in the given colour; callers keep the returned control when its
            // text changes later.
            var control = new HudStaticText { Text = text, TextAlignment = WriteTextFormats.None, TextColor = color };
            layout.AddControl(control, rect);
            return control;
        }

        private static HudTextBox AddTextBox(HudFixedLayout layout, Rectangle rect)
        {
            var control = new HudTextBox();
            layout.AddControl(control, rect);
            return control;
        }

        private static HudButton AddButton(HudFixedLayout layout, string text, Rectangle rect)
        {
            var control = new HudButton { Text = text };
            layout.AddControl(control, rect);
            return control;
        }

        // Splits one chat line into pieces no wider than a list column can usefully hold.
        private static List<string> Wrap(string text, int width)
        {
            var lines = new List<string>();
            string rest = text;
            while (rest.Length > width)
            {
                // Searches backwards from index width for a space to break on.
                int cut = rest.LastIndexOf(' ', width);
                // With no space, or only one in the first half (at or below 29 for width 58), the
                // line is cut hard at width, so very short pieces are avoided.
                if (cut <= width / 2) cut = width;
                lines.Add(rest.Substring(0, cut).TrimEnd());
                // Continuation pieces start with four spaces, which count toward their length: a
                // 70-character line broken at 50 leaves 4 + 19 = 23 characters, so the loop stops.
                rest = "    " + rest.Substring(cut).TrimStart();
            }
            lines.Add(rest);
            return lines;
        }

        private static string FormatAge(DateTime utc)
        {
            // MinValue stands for no recorded activity and shows nothing.
            if (utc == DateTime.MinValue) return string.Empty;
            TimeSpan age = DateTime.UtcNow - utc;
            if (age.TotalMinutes < 1) return "just now";
            // Values are truncated, not rounded: 90 minutes reads as "1h ago", and times in the
            // future read as "just now".
            if (age.TotalHours < 1) return ((int)age.TotalMinutes).ToString() + "m ago";
            if (age.TotalDays < 1) return ((int)age.TotalHours).ToString() + "h ago";
            return ((int)age.TotalDays).ToString() + "d ago";
        }

        private static ACImage CreateIcon()
        {
            // Draws a 32 by 32 icon: a filled circle with a lighter outline and a bold white "U"
            // centred inside, on a transparent background.
            using (var bitmap = new Bitmap(32, 32))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                using (var brush = new SolidBrush(Color.FromArgb(255, 30, 110, 60)))
                using (var pen = new Pen(Color.FromArgb(255, 190, 240, 190), 2f))
                using (var font = new Font("Arial", 18f, FontStyle.Bold, GraphicsUnit.Pixel))
                using (var center = new StringFormat())
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.Clear(Color.Transparent);
                    g.FillEllipse(brush, 2, 2, 28, 28);
                    g.DrawEllipse(pen, 2, 2, 28, 28);
                    center.Alignment = StringAlignment.Center;
                    center.LineAlignment = StringAlignment.Center;
                    g.DrawString("U", font, Brushes.White, new RectangleF(0, 1, 32, 32), center);
                }
                // The ACImage is built from the bitmap before the using block disposes it.
                return new ACImage(bitmap);
            }
        }
    }
}
