using System.IO;
using VirindiViewService.Controls;
using Xunit;

namespace UnityAC.Tests
{
    /// <summary>
    /// Each test wraps its World in using, so it is disposed even when an assertion or a wait
    /// fails.
    /// </summary>
    public class ChatTests
    {
        [Fact]
        public void GlobalChatReachesEveryone()
        {
            using (World world = new World())
            {
                Player alice = world.Connect("Alice"), bob = world.Connect("Bob");
                // The typed angle brackets are expected to be gone from the shown line, which
                // carries Tell tags of its own.
                alice.Type("/u hello <everyone>");
                // The sender is checked as well: her own global line must come back in the same
                // form everyone else sees.
                world.Until(() => bob.Saw(">Alice@Test<\\Tell>: hello everyone")
                    && alice.Saw(">Alice@Test<\\Tell>: hello everyone"), "both see Alice's line");
            }
        }

        [Fact]
        public void PrivateMessagesGoBothWaysAndAreStored()
        {
            using (World world = new World())
            {
                Player alice = world.Connect("Alice"), bob = world.Connect("Bob");
                alice.Type("/ut Bob@Test, hi Bob");
                world.Until(() => bob.Saw(">Alice@Test<\\Tell> tells you, \"hi Bob\"")
                    && alice.Saw("You tell <Tell:IIDString:1431193940:0>Bob@Test<\\Tell>, \"hi Bob\""), "both see it");
                // Bob hasn't opened the conversation yet, so his stored history counts the message
                // as unread.
                Assert.Equal(1, bob.Model.Messages.UnreadFor("bob@test"));

                bob.Type("/ur hi Alice");
                world.Until(() => alice.Saw("tells you, \"hi Alice\""), "Alice gets the reply");
                Conversation conversation = alice.Model.Messages.Find("alice@test", "bob@test");
                // One message each way. Only Bob's reply is unread for Alice, because her own sent
                // line never counts.
                Assert.Equal(2, conversation.Messages.Count);
                Assert.Equal(1, conversation.Unread);
            }
        }

        [Fact]
        public void UnreadMarksSurviveARestartUntilTheConversationIsOpened()
        {
            using (World world = new World())
            {
                Player alice = world.Connect("Alice"), bob = world.Connect("Bob");
                alice.Plugin.SendPrivate("Bob@Test", "read me");
                world.Until(() => bob.Saw("read me"), "Bob gets it");
                bob.Leave();

                bob = world.Login("Bob");
                world.Until(() => bob.Saw("You have 1 unread private message."), "the count at login");
                // A /ut with a name and no message only opens the conversation. That is what
                // clears the unread mark, and the window is expected to show.
                bob.Type("/ut alice@test");
                Assert.True(bob.View.Visible);
                Assert.Equal(0, bob.Model.Messages.UnreadFor("bob@test"));

                // A fresh store read from disk proves the cleared mark and the text were saved,
                // not just held in memory.
                MessageStore reloaded = new MessageStore();
                reloaded.Load();
                Assert.Equal(0, reloaded.UnreadFor("bob@test"));
                Assert.Equal("read me", reloaded.Find("bob@test", "alice@test").Messages[0].Text);
            }
        }

        [Fact]
        public void EveryCharacterOnThePcKeepsItsUnreadMarks()
        {
            using (World world = new World())
            {
                Player alice = world.Connect("Alice"), bob = world.Connect("Bob"), carol = world.Connect("Carol");
                alice.Type("/ut Bob@Test, for Bob");
                world.Until(() => bob.Saw("for Bob") && alice.Saw("for Bob"), "Bob gets it");
                // Bob's window has to be open for the row click further down.
                bob.Type("/unity");

                // Alice and Bob play on this PC too; each one's marks stay when the other writes.
                carol.Type("/ut Alice@Test, for Alice");
                world.Until(() => alice.Saw("for Alice") && carol.Saw("for Alice"), "Alice gets it");
                alice.Type("/unity"); // her window catches up on the history
                MessageStore reloaded = new MessageStore();
                reloaded.Load();
                Assert.Equal(1, reloaded.UnreadFor("bob@test"));

                // Clicking the first row of Bob's second list must clear his mark and leave
                // Alice's at 1. Load is called again before each check, so every assert reads what
                // is on disk at that moment.
                bob.Controls<HudList>()[1].ClickRow(0, 0);
                reloaded.Load();
                Assert.Equal(0, reloaded.UnreadFor("bob@test"));
                Assert.Equal(1, reloaded.UnreadFor("alice@test"));

                // Opening her conversation with Carol clears Alice's one unread message.
                alice.Type("/ut Carol@Test");
                reloaded.Load();
                Assert.Equal(0, reloaded.UnreadFor("bob@test"));
                Assert.Equal(0, reloaded.UnreadFor("alice@test"));
            }
        }

        [Fact]
        public void MessagesForAnOfflinePlayerArriveAtTheirLoginOnce()
        {
            using (World world = new World())
            {
                Player carol = world.Connect("Carol");
                carol.Leave();

                Player alice = world.Connect("Alice");
                alice.Type("/ut Carol@Test, while you were out");
                world.Until(() => alice.Saw("You tell"), "sent");

                carol = world.Login("Carol");
                world.Until(() => carol.Saw("tells you, \"while you were out\""), "delivered at login");
                carol.Leave();

                // Had it not been ACKed, the relay would deliver it again and a fresh history show it.
                File.Delete(Path.Combine(World.UnityFolder, "messages.txt"));
                carol = world.Connect("Carol");
                world.Settle();
                Assert.False(carol.Saw("while you were out"));
            }
        }

        [Fact]
        public void AMessageThatCouldNotBeStoredIsDeliveredAgain()
        {
            using (World world = new World())
            {
                Player alice = world.Connect("Alice"), bob = world.Connect("Bob");
                string history = Path.Combine(World.UnityFolder, "messages.txt");
                // A directory where the history file belongs makes storing fail. The message must
                // then stay unshown and unacknowledged, so the relay sends it again at the next
                // login.
                Directory.CreateDirectory(history);

                alice.Type("/ut Bob@Test, again");
                world.Settle();
                Assert.False(bob.Saw("again"));

                Directory.Delete(history);
                bob.Leave();
                bob = world.Login("Bob");
                world.Until(() => bob.Saw("tells you, \"again\""), "delivered again");
            }
        }

        [Fact]
        public void SendingIsRefusedWithTheReasonInChat()
        {
            using (World world = new World())
            {
                Player alice = world.Connect("Alice");

                // These refusals happen before anything is sent. SendPrivate returns false and the
                // reason is already in chat, with no wait needed.
                Assert.False(alice.Plugin.SendPrivate("Bob", "hi"));
                Assert.True(alice.Saw("\"Bob\" isn't a player. Use name@server."));
                Assert.False(alice.Plugin.SendPrivate("Bob@Test", "  "));
                Assert.True(alice.Saw("Type a message for Bob@Test."));
                alice.Type("/ur hi");
                Assert.True(alice.Saw("No one has sent you a private message yet."));

                // The relay refuses a player it doesn't know, and chat says so.
                alice.Type("/ut Nobody@Test, hi");
                // This refusal comes back from the relay, so it has to be waited for.
                world.Until(() => alice.Saw("Unity doesn't know Nobody@Test."), "BAD_TARGET in chat");

                alice.Type("/unity off");
                int lines = alice.Host.Chat.Count;
                // With Unity off, an empty /u adds no chat line at all, while /u with text says
                // nothing was sent.
                alice.Type("/u ");
                Assert.Equal(lines, alice.Host.Chat.Count);
                Assert.False(alice.Plugin.SendPrivate("Bob@Test", "hi"));
                alice.Type("/u hello");
                Assert.True(alice.Saw("Not connected to Unity, so nothing was sent."));
            }
        }

        [Fact]
        public void ClickingANameOpensThePlayerPopup()
        {
            using (World world = new World())
            {
                Player alice = world.Connect("Alice"), bob = world.Connect("Bob");
                bob.Type("/u hi");
                world.Until(() => alice.Saw("Bob@Test<\\Tell>: hi"), "Bob's line");

                Assert.True(alice.Host.Click("Bob@Test"));
                Assert.True(alice.Popup.Visible);

                // The button builds a /ut line ending in ", " from the second text box, ready for
                // the message to be typed after it.
                alice.Controls<HudTextBox>()[1].Text = "Bob@Test";
                alice.Button("Write a long message in the chat bar").Press();
                Assert.Equal("/ut Bob@Test, ", alice.Host.ChatBar);
            }
        }

        [Fact]
        public void WhoListsThePlayersOnline()
        {
            using (World world = new World())
            {
                Player alice = world.Connect("Alice"), bob = world.Connect("Bob");
                alice.Type("/unity who");
                world.Until(() => alice.Saw("On Unity: "), "the answer");
                // The asker is listed along with everyone else online.
                string line = alice.Host.Chat.Find(l => l.Contains("On Unity: "));
                Assert.Contains(">Alice@Test<\\Tell>", line);
                Assert.Contains(">Bob@Test<\\Tell>", line);
            }
        }
    }
}
