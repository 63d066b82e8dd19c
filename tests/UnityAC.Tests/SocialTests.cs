/*
 * Tests of the Unity plugin's social features, each run in a World that is disposed at the end of
 * its using block. Players are connected or logged in by name, type chat lines or press window
 * controls, and world.Until waits for an observed condition before the test asserts. Checks look
 * at each player's model, the chat lines it saw, its window controls or World.Ini. Several
 * expected texts are the exact replies of the relay in stubs/Relay, such as its report thanks and
 * its moderator, mute and ban messages.
 */
using System;
using System.IO;
using VirindiViewService.Controls;
using Xunit;

namespace UnityAC.Tests
{
    public class SocialTests
    {
        [Fact]
        public void AFriendAddedInTheWindowShowsOnlineThenOffline()
        {
            using (World world = new World())
            {
                Player alice = world.Connect("Alice"), bob = world.Connect("Bob");
                // The name is typed in lower case, yet the friend is expected back as Bob@Test, so
                // the lookup must not depend on case.
                alice.Controls<HudTextBox>()[0].Text = "bob@test";
                alice.Button("Add Friend").Press();
                world.Until(() => alice.Model.FindFriend("Bob@Test") != null && alice.Model.FindFriend("Bob@Test").Online, "Bob online");

                bob.Leave();
                world.Until(() => !alice.Model.FindFriend("Bob@Test").Online, "Bob offline");
                alice.Type("/unity");
                HudList friends = alice.Controls<HudList>()[0];
                // The second cell of the first friends row holds the status text, so this checks
                // the window and not just the model.
                Assert.Equal("Offline", ((HudStaticText)friends.Rows[0][1]).Text);
                alice.Type("/unity friends");
                // The backslash is doubled only in C# source; the chat text holds <\Tell>, the
                // same link end that the host's ChatLink pattern matches.
                Assert.True(alice.Saw(">Bob@Test<\\Tell> Offline"));
            }
        }

        [Fact]
        public void SquelchedPlayersDoNotReachYouAndLegacyIgnoresAreSquelchedOnce()
        {
            using (World world = new World())
            {
                Player bob = world.Connect("Bob"), carol = world.Connect("Carol");
                // The legacy line is written before Alice logs in, so it is already in the file at
                // her login. The test expects it to be turned into a squelch and removed from the
                // file, so it is squelched only once.
                File.AppendAllText(World.Ini, "Ignore=Carol@Test\n");
                Player alice = world.Login("Alice");
                world.Until(() => alice.Model.IsSquelched("Carol@Test"), "Carol squelched from Ignore=");
                Assert.DoesNotContain("Ignore=", File.ReadAllText(World.Ini));

                alice.Type("/unity squelch Bob@Test");
                world.Until(() => alice.Model.IsSquelched("Bob@Test"), "Bob squelched");
                bob.Type("/u psst");
                // The relay answers the sender of a PM to someone who squelched him with PMOUT and
                // no error, so the wait on Bob's side can still finish.
                bob.Type("/ut Alice@Test, psst privately");
                carol.Type("/u hello");
                world.Until(() => bob.Saw("You tell") && carol.Saw("hello"), "sent");
                // The absence checks come only after the senders saw their own results. Checked
                // earlier, they could pass merely because nothing had arrived yet.
                world.Settle();
                Assert.False(alice.Saw("psst"));
                Assert.False(alice.Saw("hello"));

                alice.Type("/unity squelched");
                Assert.True(alice.Saw("Squelched: "));
            }
        }

        [Fact]
        public void AReportIsConfirmed()
        {
            using (World world = new World())
            {
                Player alice = world.Connect("Alice"), bob = world.Connect("Bob");
                alice.Type("/unity report Bob@Test spamming global");
                world.Until(() => alice.Saw("Your report about Bob@Test was sent"), "the relay's SYS");
            }
        }

        [Fact]
        public void LinkingAPhoneShowsACodeAndUnlinkingNeedsASecondClick()
        {
            using (World world = new World())
            {
                Player alice = world.Connect("Alice");
                alice.Button("Link a phone or browser").Press();
                // The relay's NewCode draws six characters, and its WEB link reply sets an expiry
                // ten minutes ahead, so the time check below holds.
                world.Until(() => alice.Model.WebCode.Length == 6, "a code");
                Assert.True(alice.Model.WebCodeExpiresUtc > DateTime.UtcNow);
                Assert.True(alice.Saw("Your link code is " + alice.Model.WebCode));

                alice.Button("Unlink all").Press();
                // The first press of Unlink all is not expected to unlink anything; only the
                // second press, on the button captioned Click again, does.
                alice.Button("Click again").Press();
                world.Until(() => alice.Saw("is unlinked"), "unlinked");
            }
        }

        [Fact]
        public void AppearOfflineHidesYouFromFriendsAndWho()
        {
            using (World world = new World())
            {
                // The Appear Offline bit is set before login, so the relay's HELLO marks Alice's
                // session hidden. That keeps her out of WHO answers and reports her as offline in
                // Bob's friend list.
                Player alice = world.Connect("Alice", DecalHost.Host.AppearOfflineOption), bob = world.Connect("Bob");
                Assert.True(alice.Model.AppearOffline);
                bob.Type("/unity friend Alice@Test");
                bob.Type("/unity who");
                world.Until(() => bob.Model.FindFriend("Alice@Test") != null && bob.Saw("On Unity: "), "answers");
                Assert.False(bob.Model.FindFriend("Alice@Test").Online);
                Assert.DoesNotContain("Alice", bob.Host.Chat.Find(l => l.Contains("On Unity: ")));

                // The console host handles !offline by flipping only the option bit. The test
                // expects that change alone to show Alice online to Bob, without a new login.
                alice.Type("!offline off");
                world.Until(() => bob.Model.FindFriend("Alice@Test").Online, "Alice shows online");
            }
        }

        [Fact]
        public void SettingsChangeUnityIniAndTheConnectionAtOnce()
        {
            using (World world = new World())
            {
                Player alice = world.Connect("Alice");
                alice.Type("/unity");
                alice.Controls<HudCheckBox>()[1].Checked = true;
                Assert.Contains("ChatWindows=Main, 1", File.ReadAllText(World.Ini));
                alice.Plugin.SetChatWindow(6, true);
                alice.Plugin.SetChatWindow(0, true);
                // The trailing newline makes this check fail if either call added a window after 1
                // on that line.
                Assert.Contains("ChatWindows=Main, 1\n", File.ReadAllText(World.Ini));

                alice.Type("/unity windows 2, 3");
                alice.Type("/unity color 5");
                string ini = File.ReadAllText(World.Ini);
                Assert.Contains("ChatWindows=2, 3", ini);
                Assert.Contains("ChatColor=5", ini);
                Assert.True(alice.Saw("Unity chat shows in: 2, 3"));

                alice.Type("/unity off");
                Assert.Contains("Enabled=false", File.ReadAllText(World.Ini));
                Assert.False(alice.Connected);
                // The sixth checkbox is expected to turn Unity back on and reconnect.
                alice.Controls<HudCheckBox>()[5].Checked = true;
                world.Until(() => alice.Connected, "connected again");
            }
        }

        [Fact]
        public void ModeratorsMuteAndBanOthersAreRefused()
        {
            using (World world = new World(moderator: "Mod@Test"))
            {
                Player mod = world.Connect("Mod"), bob = world.Connect("Bob");
                bob.Type("/unity mod mute Mod@Test");
                world.Until(() => bob.Saw("Only moderators can do that."), "NOT_MOD");

                mod.Type("/unity mod mute Bob@Test");
                world.Until(() => mod.Saw("Bob@Test: mute done."), "muted");
                bob.Type("/u can you hear me");
                world.Until(() => bob.Saw("A moderator has muted you on Unity."), "MUTED");

                mod.Type("/unity mod ban Bob@Test");
                world.Until(() => bob.Model.Status == "Stopped: You are banned from Unity.", "banned");
                bob.Leave();
                // The relay checks Banned in HELLO before anything else about the player, so this
                // new login is refused with the ban text.
                bob = world.Login("Bob");
                world.Until(() => bob.Saw("You are banned from Unity."), "refused at login");
            }
        }

        [Fact]
        public void HelpNamesEveryCommand()
        {
            // The help list is expected even when there is no relay to talk to.
            using (World world = new World(withRelay: false))
            {
                Player alice = world.Login("Alice");
                alice.Type("/unity help");
                string help = string.Join("\n", alice.Host.Chat);
                foreach (string command in new[] { "/u message", "/ut name@server, message", "/ur message", "/unity who",
                    "/unity friend", "/unity unfriend", "/unity friends", "/unity squelch", "/unity unsquelch",
                    "/unity squelched", "/unity report", "/unity link", "/unity unlink", "/unity windows",
                    "/unity on", "/unity off", "/unity color", "/unity mod mute|unmute|kick|ban" })
                    Assert.Contains(command, help);
            }
        }
    }
}
