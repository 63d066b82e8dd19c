/*
 * Runs the UnityAC plugin inside the test World harness and checks what a character sees at
 * start-up. With no relay process, login must write unity.ini and a key file, toggle the window
 * with /unity and report the unreachable relay in chat. A damaged key must be reported at login.
 * With a relay running, the character connects over TLS 1.2. A second key claiming an
 * already-bound character must be refused and its retry thread must end.
 */
using System.IO;
using System.Reflection;
using System.Threading;
using VirindiViewService;
using Xunit;

namespace UnityAC.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoginWritesUnityIniBuildsTheWindowAndSaysWhenTheRelayIsOutOfReach()
        {
            // No relay is started and no ini is written first, so the plugin creates its own
            // unity.ini and key, and its connection attempt fails.
            using (World world = new World(withRelay: false))
            {
                Player alice = world.Login("Alice");
                string ini = File.ReadAllText(World.Ini);
                Assert.Contains("Enabled=true", ini);
                Assert.Contains("ChatWindows=Main", ini);
                Assert.True(File.Exists(Path.Combine(World.UnityFolder, "identity.key")));

                // The window is read from a private UnityWindow field. It starts hidden, and each
                // /unity flips it.
                HudView window = alice.View;
                Assert.False(window.Visible);
                alice.Type("/unity");
                Assert.True(window.Visible);
                alice.Type("/unity");
                Assert.False(window.Visible);

                // The failure arrives after Login returns, so it is polled by pumping frames for
                // up to 20 seconds.
                world.Until(() => alice.Saw("Couldn't reach the Unity relay"), "the reason in chat");
                Assert.Contains("Couldn't reach the Unity relay", alice.Model.Status);

                // Logging off must dispose the window and clear the plugin's relay field.
                alice.Leave();
                Assert.True(window.Disposed);
                Assert.Null(alice.Plugin.relay);
            }
        }

        [Fact]
        public void ADamagedKeyIsReportedInChat()
        {
            using (World world = new World(withRelay: false))
            {
                Directory.CreateDirectory(World.UnityFolder);
                // Written before Login, so the plugin finds this unusable key. The error is
                // checked right after Login with no pumping, so it must be reported during login
                // itself.
                File.WriteAllText(Path.Combine(World.UnityFolder, "identity.key"), "AAAA");
                Player alice = world.Login("Alice");
                Assert.True(alice.Saw("Error: InvalidDataException: The Unity key at "));
                Assert.Null(alice.Plugin.relay);
            }
        }

        [Fact]
        public void ConnectsToTheRelay()
        {
            using (World world = new World())
            {
                Player alice = world.Connect("Alice");
                // "Test" is the server name that Player passes to Host.Login.
                Assert.Equal("Alice@Test", alice.Model.Me);
                Assert.Contains("TLS 1.2", alice.Model.Status);
                Assert.True(alice.Saw("Connected to Unity as Alice@Test over TLS 1.2."));
            }
        }

        [Fact]
        public void AnotherKeyClaimingTheCharacterIsRefusedForGood()
        {
            using (World world = new World())
            {
                // The first connection binds Alice to the first key on this relay process.
                Player first = world.Connect("Alice");
                first.Leave();

                // With the key gone, the next login creates a new key, as the first test shows,
                // and the same relay still holds Alice under the old one.
                File.Delete(Path.Combine(World.UnityFolder, "identity.key"));
                Player second = world.Login("Alice");
                world.Until(() => second.Saw("belongs to another Unity key"), "the refusal in chat");
                Assert.StartsWith("Stopped", second.Model.Status);

                // Reads RelayClient's private "thread" field, which is the background thread that
                // retries. Waiting for it to end proves the client stops retrying for good.
                Thread retries = (Thread)typeof(RelayClient).GetField("thread", BindingFlags.NonPublic | BindingFlags.Instance)
                    .GetValue(second.Plugin.relay);
                world.Until(() => !retries.IsAlive, "no more retries");
            }
        }
    }
}
