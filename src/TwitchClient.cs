/*
 * Console entry point that carries out the one command given as its single argument: authenticate,
 * get_stream_connection, get_stream_details or get_chat. The first three call the Twitch REST API,
 * store the results under the current user's registry key and, for two of them, post a window
 * message through DVRShared. get_chat keeps an IRC connection to the channel's chat and collects
 * incoming messages under chatLock from the IRC reader's thread. Once a second it packs the newest
 * messages and the viewer count into a struct and sends it by WM_COPYDATA.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace TwitchClient
{
    public class TwitchClient
    {
        /// <summary>
        /// Window message ids sent to other processes; the receivers must use the same numbers.
        /// </summary>
        private const int WM_STREAMING_AUTHENTICATION_CONFIRM = 33928;
        private const int WM_STREAMING_CHAT_UPDATED = 33936;
        private const int WM_STREAMING_AUTHENTICATION_COMPLETE = 33940;
        private const int WM_STREAMING_AUTHENTICATION_FAILURE = 34610;
        private static readonly IntPtr StreamingTitleId = new IntPtr(1);

        /// <summary>
        /// Shared between the get_chat loop and the IRC event handlers, which run on other threads;
        /// ChatMessages is touched only under chatLock, and ircReconnect is a plain flag set by
        /// Irc_Disconnected and cleared by the loop.
        /// </summary>
        static TwitchIRC irc;
        static bool ircReconnect;
        static List<TwitchChatMessage> ChatMessages;
        static object chatLock = new object();

        /// <summary>
        /// If an exception wrapping a WebException with a 401 response escapes, this refreshes the
        /// session and runs the command once more; if the refresh throws, it posts
        /// WM_STREAMING_AUTHENTICATION_FAILURE instead.
        /// </summary>
        public static async Task Main(string[] args)
        {
            try
            {
                HandleRequest(args);
            }
            catch (Exception ex)
            {
                if (ex.InnerException is WebException)
                {
                    WebException webEx = (WebException)ex.InnerException;
                    if (webEx.Status != WebExceptionStatus.ProtocolError)
                    {
                        HttpWebResponse response = (HttpWebResponse)webEx.Response;
                        if (response != null)
                        {
                            if (response.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                try
                                {
                                    // Error: 401
                                    // Session has been expired. Reauthenticate.
                                    OAuthHelper helper = new OAuthHelper();
                                    if (await helper.refreshSessionAsync())
                                    {
                                        HandleRequest(args);
                                        return;
                                    }
                                }
                                catch
                                {
                                    DVRShared.SendMessageToCN(WM_STREAMING_AUTHENTICATION_FAILURE, StreamingTitleId, IntPtr.Zero);
                                }
                            }
                        }
                    }
                }
            }
        }

        private static void HandleRequest(string[] args)
        {
            try
            {
                // Any other argument count or an unknown command does nothing, and the catch below
                // drops every exception, so the process exits without output.
                if (args.Length == 1 && !string.IsNullOrEmpty(args[0]))
                {
                    if (args[0] == "authenticate")
                    {
                        OAuthHelper helper = new OAuthHelper();
                        helper.doOAuth();
                        // Polls once a second, with no time limit, until the OAuth flow reports
                        // success.
                        while (!helper.IsAuthenticated())
                        {
                            // waiting for authentication completion
                            System.Threading.Thread.Sleep(1000);
                        }

                        DVRShared.SendMessageToCN(WM_STREAMING_AUTHENTICATION_COMPLETE, StreamingTitleId, IntPtr.Zero);
                    }
                    else if (args[0] == "get_stream_connection")
                    {
                        string streamingUrl = "https://player.twitch.tv/?channel=";
                        TwitchRestClient twitchClient = new TwitchRestClient();
                        var twitchChannel = twitchClient.GetChannelInformation();
                        var streamKey = twitchClient.GetStreamKey();

                        // Appends the first channel entry's broadcaster name and fixed player
                        // options to the player URL.
                        streamingUrl += twitchChannel.data[0].broadcaster_name;
                        streamingUrl += "&enableExtensions=false&muted=true&parent=twitch.tv";
                        // The stream key is encrypted with DPAPI for the current Windows user
                        // before it goes to the registry, so decrypting it needs that user and the
                        // same entropy bytes.
                        byte[] encryptedStreamingKey = ProtectedData.Protect(Encoding.Unicode.GetBytes(streamKey), DVRShared.Entropy, DataProtectionScope.CurrentUser);

                        Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\LANLETRA\DVR", "TwitchKey", encryptedStreamingKey);
                        Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\LANLETRA\DVR", "TwitchStreamUrl", streamingUrl);

                        DVRShared.SendMessageToCN(WM_STREAMING_AUTHENTICATION_CONFIRM, StreamingTitleId, IntPtr.Zero);
                    }
                    else if (args[0] == "get_chat")
                    {
                        // Chat polling starts only when the checker keyed on 'get_chat' does not
                        // report a running instance; otherwise the command ends.
                        using (RunningClientChecker checker = new RunningClientChecker("get_chat"))
                        {
                            if (!checker.IsRunning())
                            {
                                ChatMessages = new List<TwitchChatMessage>();
                                TwitchRestClient twitchClient = new TwitchRestClient();
                                irc = new TwitchIRC();
                                irc.RawMessageReceived += Irc_RawMessageReceived;
                                irc.ChatMessageReceived += Irc_ChatMessageReceived;
                                irc.Connected += Irc_Connected;
                                irc.Disconnected += Irc_Disconnected;
                                // Starts true so that the first pass connects; Irc_Disconnected
                                // sets it again so that a later pass reconnects.
                                ircReconnect = true;
                                bool ok = false;
                                // The loop ends only on a pass in which both sends return zero, so
                                // it keeps polling while either receiver does not handle the
                                // message.
                                while (!ok)
                                {
                                    if (ircReconnect)
                                    {
                                        ircReconnect = false;
                                        // The connect runs on the thread pool and is not awaited,
                                        // so this loop keeps its one-second rhythm while the
                                        // handshake runs.
                                        Task.Run(async () => { await irc.ConnectAsync(twitchClient); });
                                    }

                                    // wait for a second
                                    System.Threading.Thread.Sleep(1000);

                                    DVRShared.CHATCOPYSTRUCT ccs = new DVRShared.CHATCOPYSTRUCT();

                                    lock (chatLock)
                                    {
                                        // The struct carries a fixed 20 chat slots; the newest 20 are sent.
                                        ccs.NumOfChats = Math.Min(ChatMessages.Count, 20);
                                        ccs.Chats = new DVRShared.CHATSTRUCT[20];
                                        // Fetched on every pass; GetViewerCount makes four REST
                                        // requests each time.
                                        ccs.Viewers = twitchClient.GetViewerCount();

                                        if (ChatMessages.Count > 0)
                                        {
                                            if (ChatMessages.Count > 20)
                                            {
                                                // Drops the oldest messages so that at most 20
                                                // remain; with 27 buffered, the first 7 are removed.
                                                ChatMessages.RemoveRange(0, (ChatMessages.Count - 20));
                                            }

                                            for (int i = 0; i < ChatMessages.Count; i++)
                                            {
                                                TwitchChatMessage msg = ChatMessages[i];
                                                ccs.Chats[i] = new DVRShared.CHATSTRUCT(msg.User, msg.Message, msg.Color, msg.Emotes, msg.Moderator, msg.Subscriber);
                                            }

                                            // Cleared after copying so each message is sent once;
                                            // messages that arrive later wait for the next pass.
                                            ChatMessages.Clear();
                                        }
                                    }

                                    // prepare memory buffer. COPYDATASTRUCT will point at this buffer
                                    int iCCSSizeBuffer = Marshal.SizeOf(typeof(DVRShared.CHATCOPYSTRUCT)) + ccs.NumOfChats * Marshal.SizeOf(typeof(DVRShared.CHATSTRUCT));
                                    // Allocated with the size computed above, which adds room for
                                    // NumOfChats chat entries to the base struct; cbData reports
                                    // the same size.
                                    IntPtr pCCSBuffer = Marshal.AllocCoTaskMem(iCCSSizeBuffer);
                                    Marshal.StructureToPtr(ccs, pCCSBuffer, false);

                                    // prepare COPYDATASTRUCT and send it to server
                                    DVRShared.COPYDATASTRUCT cds = new DVRShared.COPYDATASTRUCT();
                                    cds.dwData = IntPtr.Zero;
                                    cds.cbData = iCCSSizeBuffer;
                                    cds.lpData = pCCSBuffer;

                                    // Send Message returns 0 if the receiving process processed the message.
                                    // Send Message returns -1 if the receiving process doesn't process the WM_COPYDATA
                                    IntPtr retCN = DVRShared.SendMessageCopyDataToCN((IntPtr)WM_STREAMING_CHAT_UPDATED, cds);
                                    IntPtr retDVR = DVRShared.SendMessageCopyDataToDVR((IntPtr)WM_STREAMING_CHAT_UPDATED, cds);
                                    // Freed after both sends return, since both were handed this
                                    // same buffer.
                                    Marshal.FreeCoTaskMem(pCCSBuffer);
                                    if (retDVR == IntPtr.Zero && retCN == IntPtr.Zero)
                                    {
                                        ok = true;
                                    }
                                }
                            }
                        }
                    }
                    else if (args[0] == "get_stream_details")
                    {
                        string streamTitle = string.Empty;
                        string streamDesc = string.Empty;

                        TwitchRestClient twitchClient = new TwitchRestClient();
                        var twitchChannel = twitchClient.GetChannelInformation();

                        streamTitle = twitchChannel.data[0].title;
                        streamDesc = twitchChannel.data[0].game_name;
                        // Stores the first channel entry's title and category name; this command
                        // sends no window message afterwards.
                        Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\LANLETRA\DVR", "TwitchStreamTitle", streamTitle);
                        Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\LANLETRA\DVR", "TwitchStreamDesc", streamDesc);
                    }
                }
            }
            catch(Exception)
            {
            
            }
        }

        /// <summary>
        /// Raised from the IRC side; the chat loop sees the flag on its next one-second pass and
        /// starts a new connection.
        /// </summary>
        private static void Irc_Disconnected(object sender, EventArgs e)
        {
            ircReconnect = true;
        }

        private static void Irc_Connected(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Called from the IRC read loop for each PRIVMSG; the lock keeps Add from racing with the
        /// chat loop's copy and Clear.
        /// </summary>
        private static void Irc_ChatMessageReceived(object sender, TwitchChatMessage e)
        {
            lock (chatLock)
            {
                ChatMessages.Add(e);
            }
        }

        private static void Irc_RawMessageReceived(object sender, string e)
        {
        }
    }
}
