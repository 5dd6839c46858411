using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TwitchClient.Tests
{
    /// <summary>
    /// The stand-ins of stubs/ in this process, and the settings that point the program at them.
    /// </summary>
    public class StandIns
    {
        /// <summary>
        /// xUnit builds this fixture once for CommandTests. The variables must be set before any
        /// OAuthHelper is constructed, because its client reads TWITCH_ID_URL in a field
        /// initializer.
        /// </summary>
        public StandIns()
        {
            Environment.SetEnvironmentVariable("TWITCH_API_URL", "http://localhost:8090/helix");
            Environment.SetEnvironmentVariable("TWITCH_ID_URL", "http://localhost:8090/oauth2");
            Environment.SetEnvironmentVariable("TWITCH_IRC_SERVER", "localhost");
            Environment.SetEnvironmentVariable("TWITCH_EMOTE_URL", "http://localhost:8090/emoticons/v1/");
            Twitch.Start(8090, 443);
            HostWindows.Start();
        }
    }

    public class CommandTests : IClassFixture<StandIns>
    {
        private const string DVRKey = @"HKEY_CURRENT_USER\Software\LANLETRA\DVR";
        private const int WM_COPYDATA = 0x4A;

        public CommandTests()
        {
            HostWindows.Answer = 1;
            lock (HostWindows.Received)
            {
                HostWindows.Received.Clear();
            }
        }

        /// <summary>
        /// Main runs on the thread pool so the test can approve codes or chat while it runs; the
        /// Task completes when Main returns.
        /// </summary>
        private static Task Run(params string[] args)
        {
            return Task.Run(() => TwitchClient.Main(args));
        }

        /// <summary>
        /// Checks up to 41 times with 500 ms sleeps in between, about 20 seconds in all, then
        /// throws TimeoutException.
        /// </summary>
        private static void WaitFor(Func<bool> found)
        {
            for (int i = 0; !found(); i++)
            {
                if (i == 40)
                {
                    throw new TimeoutException();
                }
                Thread.Sleep(500);
            }
        }

        private static List<HostWindows.Message> Received(string window, int msg)
        {
            lock (HostWindows.Received)
            {
                return HostWindows.Received.Where(m => m.Window == window && m.Msg == msg).ToList();
            }
        }

        /// <summary>
        /// Runs authenticate and approves its code on the verification page as alice.
        /// </summary>
        private static void SignIn()
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            // Main writes from another thread, so the writer is synchronized; the finally block
            // restores the real console even on a timeout.
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                Task main = Run("authenticate");
                WaitFor(() => output.ToString().Contains("http"));
                // The first printed address already ends in ?device-code=, so &login=alice is
                // appended as a second query parameter.
                new WebClient().DownloadString(Regex.Match(output.ToString(), @"http\S+").Value + "&login=alice");
                Assert.True(main.Wait(20000));
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        [Fact]
        public void AuthenticateStoresTheTokenAndTellsCN()
        {
            // With false, a missing key does not throw; removing the stored tokens makes the
            // sign-in start from scratch.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\LANLETRA", false);
            SignIn();

            Assert.Equal("alice", new TwitchRestClient().GetUser().data[0].login);
            Assert.Single(Received("CN", 33940));
        }

        [Fact]
        public void GetStreamConnectionStoresThePlayerAddressAndTheProtectedKey()
        {
            SignIn();
            Run("get_stream_connection").Wait();

            Assert.Equal("https://player.twitch.tv/?channel=Alice&enableExtensions=false&muted=true&parent=twitch.tv", Registry.GetValue(DVRKey, "TwitchStreamUrl", null));
            // Decoding as UTF-16 with DVRShared.Entropy and the current-user scope fails unless
            // the key was stored in that same form.
            byte[] key = ProtectedData.Unprotect((byte[])Registry.GetValue(DVRKey, "TwitchKey", null), DVRShared.Entropy, DataProtectionScope.CurrentUser);
            Assert.Equal("live_1001_alicekey", Encoding.Unicode.GetString(key));
            Assert.Single(Received("CN", 33928));
        }

        [Fact]
        public void GetStreamDetailsStoresTheTitleAndTheCategory()
        {
            SignIn();
            // Blanked first so a title left by an earlier run cannot make the assertion pass.
            Registry.SetValue(DVRKey, "TwitchStreamTitle", "");
            Run("get_stream_details").Wait();

            Assert.Equal("Speedrun practice", Registry.GetValue(DVRKey, "TwitchStreamTitle", null));
            Assert.Equal("Celeste", Registry.GetValue(DVRKey, "TwitchStreamDesc", null));
        }

        [Fact]
        public void GetChatRelaysASecondChattersLineToBothWindowsUntilTheyAnswerZero()
        {
            // Deleted so that the later WaitFor proves this run fetched the emote image.
            string emote = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANLETRA/DVR/Emotes/Twitch/25.png");
            File.Delete(emote);
            SignIn();
            Task main = Run("get_chat");

            using (var tcp = new TcpClient("localhost", 443))
            using (var ssl = new SslStream(tcp.GetStream()))
            {
                ssl.AuthenticateAsClient("localhost");
                var bob = new StreamWriter(ssl) { AutoFlush = true, NewLine = "\r\n" };
                bob.WriteLine("PASS oauth:bobtoken");
                bob.WriteLine("NICK bob");
                bob.WriteLine("JOIN #alice");
                // Said again until the relay has joined the channel and passed it on.
                WaitFor(() =>
                {
                    bob.WriteLine("PRIVMSG #alice :hi Kappa");
                    return Received("DVR", WM_COPYDATA).Any(m => m.Chats.NumOfChats > 0);
                });
                // More lines in one second than the 20 slots: the update counts the 20 it carries.
                for (int i = 0; i < 45; i++)
                {
                    bob.WriteLine("PRIVMSG #alice :line " + i);
                }
                WaitFor(() => Received("DVR", WM_COPYDATA).Any(m => m.Chats.NumOfChats == 20));
                Assert.Equal(20, Received("DVR", WM_COPYDATA).Max(m => m.Chats.NumOfChats));
            }

            foreach (string window in new[] { "CN", "DVR" })
            {
                // The first update with chats in each window holds "hi Kappa", because the 45
                // lines were only sent after it arrived.
                var update = Received(window, WM_COPYDATA).First(m => m.Chats.NumOfChats > 0);
                Assert.Equal(33936, update.WParam);
                Assert.Equal(42, update.Chats.Viewers);
                DVRShared.CHATSTRUCT chat = update.Chats.Chats[0];
                Assert.Equal("Bobby(bob)", chat.User);
                Assert.Equal("hi Kappa", chat.Message);
                Assert.Equal("#1e90ff", chat.Color);
                Assert.Equal("25:3,7/", chat.Emotes);
                Assert.True(chat.Moderator && chat.Subscriber);
            }
            WaitFor(() => File.Exists(emote));

            // An answer of 0 from the windows ends the get_chat run, so Main must return within 10
            // seconds.
            HostWindows.Answer = 0;
            Assert.True(main.Wait(10000));

            // A reconnect from the Disconnected handler is not closed by the old read loop.
            var irc = new TwitchIRC();
            int disconnects = 0;
            // Only the first Disconnected reconnects; a second event would mean the old read loop
            // had closed the new connection.
            irc.Disconnected += (s, e) => { if (++disconnects == 1) irc.ConnectAsync(new TwitchRestClient()).Wait(); };
            irc.ConnectAsync(new TwitchRestClient()).Wait();
            irc.Disconnect();
            Thread.Sleep(2000);
            Assert.Equal(1, disconnects);
            irc.Disconnect();
        }

        [Fact]
        public void RunningClientCheckerSeesAnotherProcessRelayingChat()
        {
            SignIn();
            // Mono writes registry changes to disk within seconds; the other process reads them now.
            Registry.CurrentUser.OpenSubKey(@"Software\LANLETRA\CN\Twitch").Flush();
            // A separate process, so the lock file is held by another process and not by this one.
            var other = Process.Start(new ProcessStartInfo("mono", "TwitchClient.exe get_chat") { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
            // A WM_COPYDATA reaching CN shows the other process is already relaying.
            WaitFor(() => Received("CN", WM_COPYDATA).Any());
            using (var checker = new RunningClientChecker("get_chat"))
            {
                Assert.True(checker.IsRunning());
            }

            HostWindows.Answer = 0;
            Assert.True(other.WaitForExit(10000));
            // Once the other process has exited, its lock is gone, so this checker can take the
            // lock.
            using (var checker = new RunningClientChecker("get_chat"))
            {
                Assert.False(checker.IsRunning());
            }
        }

        [Fact]
        public void NoArgumentAnUnknownCommandOrNoSignInDoNothing()
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\LANLETRA", false);
            Run().Wait();
            Run("unknown").Wait();
            Run("get_stream_details").Wait();
            Run("get_stream_connection").Wait();
            // Without stored tokens the client cannot be built. Each command above must therefore
            // return without writing to the registry or sending to a window.
            Assert.Equal("Couldn't get the user!", Assert.Throws<Exception>(() => new TwitchRestClient()).Message);

            Assert.Null(Registry.GetValue(DVRKey, "TwitchStreamTitle", null));
            Assert.Null(Registry.GetValue(DVRKey, "TwitchStreamUrl", null));
            Assert.Empty(HostWindows.Received);
        }
    }
}
