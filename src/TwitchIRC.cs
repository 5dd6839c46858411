/*
 * Keeps one IRC connection to Twitch chat over TCP, with TLS on port 443 by default or plain text
 * on 6667. ConnectAsync opens the socket, starts ReadAsync without awaiting it, then sends PASS,
 * NICK, JOIN and the tag capability request. ReadAsync decodes the incoming bytes and splits them
 * into lines. It hands each line to OnRawMessageReceivedInternal, which raises the raw event,
 * answers PING and turns PRIVMSG lines into ChatMessageReceived events. Disconnect closes the
 * streams and the socket and raises Disconnected, which callers use to reconnect.
 */
using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.IO;
using Microsoft.Win32;

namespace TwitchClient
{ 
    public class TwitchIRC
    {
        /// <summary>
        /// A connection sets only one of networkStream and sslStream, depending on the ssl choice;
        /// WriteAsync and ReadAsync use whichever one is set.
        /// </summary>
        private TcpClient tcp;
        private NetworkStream networkStream;
        private SslStream sslStream;

        public event EventHandler Connected;
        private void OnConnected()
        {
            Connected?.Invoke(this, new EventArgs());
        }

        public event EventHandler Disconnected;
        private void OnDisconnected()
        {
            Disconnected?.Invoke(this, new EventArgs());
        }

        public event EventHandler<string> RawMessageReceived;
        private void OnRawMessageReceived(string raw)
        {
            RawMessageReceived?.Invoke(this, raw);
        }

        public event EventHandler<TwitchChatMessage> ChatMessageReceived;
        private void OnChatMessageReceived(TwitchChatMessage chat)
        {
            ChatMessageReceived?.Invoke(this, chat);
        }

        /// <summary>
        /// Each line ends with a single \n and is sent as UTF-8 on whichever stream is set.
        /// </summary>
        private Task WriteAsync(string message)
        {
            byte[] msg = Encoding.UTF8.GetBytes(message + "\n");
            if (networkStream != null)
            {
                return networkStream.WriteAsync(msg, 0, msg.Length);
            }
            else if (sslStream != null)
            {
                return sslStream.WriteAsync(msg, 0, msg.Length);
            }
            return null;
        }

        /// <summary>
        /// Runs until the stream ends or fails, then calls Disconnect, which raises Disconnected,
        /// unless Disconnect has closed that stream already.
        /// </summary>
        private async void ReadAsync()
        {
            Stream stream = null;
            if (networkStream != null)
            {
                stream = networkStream;
            }
            else if (sslStream != null)
            {
                stream = sslStream;
            }

            if(stream != null)
            {
                string message = "";
                int bufferSize = 1024;
                byte[] buffer = new byte[bufferSize];
                // Keeps the bytes of a character that a read splits until the next read completes it.
                Decoder decoder = Encoding.UTF8.GetDecoder();
                // Sized for the most characters that 1024 UTF-8 bytes can decode to, so GetChars
                // never runs out of room.
                char[] chars = new char[Encoding.UTF8.GetMaxCharCount(bufferSize)];

                try
                {
                    int bytes;
                    while ((bytes = await stream.ReadAsync(buffer, 0, bufferSize)) > 0)
                    {
                        message += new string(chars, 0, decoder.GetChars(buffer, 0, bytes, chars, 0));

                        // Every element but the last is a complete line, and the last is the
                        // unfinished tail kept for the next read: 'A\r\nB' hands on 'A' and keeps
                        // 'B', and data ending in \n leaves an empty tail.
                        string[] messageArr = message.Split(new char[] { '\n' });
                        if (messageArr.Length > 1)
                        {
                            for(int i = 0; i < messageArr.Length - 1; i++)
                            {
                                // Strips the \r from IRC's CRLF line endings.
                                OnRawMessageReceivedInternal(messageArr[i].Replace("\r", ""));
                            }
                            
                            message = messageArr[messageArr.Length - 1];
                        }
                    }
                }
                catch (Exception)
                {
                   
                }

                // Only while this loop's stream is still the open one: after a Disconnect the fields
                // are empty or hold a new connection, which stays open.
                if (stream == networkStream || stream == sslStream)
                {
                    Disconnect();
                }
            }
        }

        /// <summary>
        /// Raises the raw event for every line first; after that, parse errors and exceptions from
        /// chat handlers are swallowed, so one bad line cannot end the read loop.
        /// </summary>
        private void OnRawMessageReceivedInternal(string raw)
        {
            OnRawMessageReceived(raw);

            try
            {
                IrcMessage ircMsg = new IrcMessage(raw);
                if (ircMsg.Command == "PRIVMSG")
                {
                    // TwitchChatMessage reads Parameters[1], the message text, so lines without it
                    // are skipped.
                    if (ircMsg.Parameters.Length >= 2)
                    {
                        TwitchChatMessage chatMessage = new TwitchChatMessage(ircMsg);
                        OnChatMessageReceived(chatMessage);
                    }
                }
                else if (ircMsg.Command == "PING")
                {
                    if (ircMsg.Parameters.Length >= 1)
                    {
                        // Echoes the PING's first parameter back, as IRC requires; the write is
                        // not awaited.
                        this.WriteAsync(String.Format("PONG :{0}", ircMsg.Parameters[0]));
                    }
                }
            }
            catch (Exception)
            {
               
            }
        }

        /// <summary>
        /// Gets the token and user name through the REST client, and the channel to join from the
        /// TwitchChannel registry value. It falls back to the user's own channel when that value is
        /// empty or missing. Any failure, a TLS handshake error included, ends in Disconnect and so
        /// in Disconnected.
        /// </summary>
        public async Task ConnectAsync(TwitchRestClient twitchClient, bool ssl = true)
        {
            string server = Environment.GetEnvironmentVariable("TWITCH_IRC_SERVER") ?? "irc.chat.twitch.tv";
            try
            {
                string token = twitchClient.GetToken();
                string user = twitchClient.GetChannelInformation().data[0].broadcaster_name;
                string channel = (string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\LANLETRA\DVR", "TwitchChannel", "");

                if (string.IsNullOrEmpty(channel))
                {
                    channel = user;
                }

                tcp = new TcpClient();

                var tcpTask = tcp.ConnectAsync(server, ssl ? 443 : 6667);
                // Blocks for at most 30 seconds; a connect that fails within that time makes Wait
                // throw, which lands in the catch.
                tcpTask.Wait(30000);

                if (!tcpTask.IsCompleted)
                {
                    // timeout after 30 seconds.
                    Disconnect();
                    return;
                }

                if (ssl)
                {
                    sslStream = new SslStream(tcp.GetStream());
                    sslStream.AuthenticateAsClient(server);
                }
                else
                {
                    networkStream = tcp.GetStream();
                }

                if (networkStream == null && sslStream == null)
                {
                    // not connected yet
                    Disconnect();
                    return;
                }

                // Started before the handshake lines are written so that replies, including an
                // early PING, are read from the beginning.
                this.ReadAsync();

                await this.WriteAsync(String.Format("PASS oauth:{0}", token));
                await this.WriteAsync(String.Format("NICK {0}", user));
                // The channel is lowercased, so 'MyName' joins '#myname'.
                await this.WriteAsync(String.Format("JOIN #{0}", channel.ToLower()));
                // Asks for the twitch.tv/tags capability, so that lines carry the @ section that
                // TwitchChatMessage reads for color, flags and emotes.
                await this.WriteAsync("CAP REQ :twitch.tv/tags");

                OnConnected();
            }
            catch
            {
                Disconnect();
            }
        }

        /// <summary>
        /// With nothing open it still raises Disconnected, so each call leads the chat loop in
        /// TwitchClient to reconnect.
        /// </summary>
        public void Disconnect()
        {
            // Each stream leaves its field before it is closed, so that its read loop no longer
            // finds it there.
            if (networkStream != null)
            {
                Interlocked.Exchange(ref networkStream, null).Close();
            }
            if (sslStream != null)
            {
                Interlocked.Exchange(ref sslStream, null).Close();
            }
            if (tcp != null)
            {
                tcp.Close();
                tcp = null;
            }

            OnDisconnected();
        }
    }
}
