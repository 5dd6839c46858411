// Stand-in for Twitch's servers on this machine: sign-in (oauth2/device, oauth2/token and the
// activate page where a person approves a code), Helix (users, channels, streams/key, streams),
// emote images, and chat over IRC with TLS, all answered from accounts.txt.
// Start: mono Twitch.exe [http port, 8089] [chat port, 443]
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web;

namespace Stubs
{
    public class Twitch
    {
        private const int Login = 0, DisplayName = 1, Id = 2, PresetToken = 3, Color = 4, Mod = 5, Subscriber = 6, Title = 7, Game = 8, Key = 9, Live = 10, Viewers = 11;
        private static readonly byte[] BlankPng = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR4nGNgAAIAAAUAAXpeqz8AAAAASUVORK5CYII=");

        private static List<string[]> accounts;
        private static Dictionary<string, string> emotes;
        private static readonly ConcurrentDictionary<string, string[]> tokens = new ConcurrentDictionary<string, string[]>();
        private static readonly ConcurrentDictionary<string, string[]> refreshTokens = new ConcurrentDictionary<string, string[]>();
        // Device code to the account that approved it, null while pending; user code to device code.
        private static readonly ConcurrentDictionary<string, string[]> devices = new ConcurrentDictionary<string, string[]>();
        private static readonly ConcurrentDictionary<string, string> userCodes = new ConcurrentDictionary<string, string>();
        private static readonly List<ChatClient> chatters = new List<ChatClient>();
        private static int httpPort;

        private class ChatClient
        {
            public SslStream Stream;
            public string[] Account;
            public string Channel;
            public bool Tags;

            public void Send(string line)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(line + "\r\n");
                lock (this)
                {
                    Stream.Write(bytes, 0, bytes.Length);
                }
            }
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8089, chatPort = args.Length > 1 ? int.Parse(args[1]) : 443;
            Start(port, chatPort);
            Console.WriteLine("Twitch stand-in: http://localhost:{0}/ and chat over TLS on port {1}", port, chatPort);
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Start(int port, int chatPort)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string[][] lines = File.ReadAllLines(Path.Combine(folder, "accounts.txt")).Where(l => !l.StartsWith("#")).Select(l => l.Split('\t')).ToArray();
            accounts = lines.Where(a => a[0] != "emote").ToList();
            emotes = lines.Where(a => a[0] == "emote").ToDictionary(a => a[1], a => a[2]);
            foreach (string[] account in accounts.Where(a => a[PresetToken] != "-"))
            {
                tokens[account[PresetToken]] = account;
            }
            httpPort = port;

            var http = new HttpListener();
            http.Prefixes.Add("http://localhost:" + port + "/");
            http.Start();
            new Thread(() => { while (true) { var context = http.GetContext(); ThreadPool.QueueUserWorkItem(_ => Answer(context)); } }) { IsBackground = true }.Start();

            var certificate = new X509Certificate2(Path.Combine(folder, "cert.pfx"), "");
            var chat = new TcpListener(IPAddress.Loopback, chatPort);
            chat.Start();
            new Thread(() => { while (true) { var tcp = chat.AcceptTcpClient(); new Thread(() => Chat(tcp, certificate)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
        }

        private static string Json(string value)
        {
            return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private static string Issue(string[] account)
        {
            string access = Guid.NewGuid().ToString("N"), refresh = Guid.NewGuid().ToString("N");
            tokens[access] = account;
            refreshTokens[refresh] = account;
            // This stub never expires tokens or device codes, although it sends expires_in, unlike
            // Twitch.
            return "{\"access_token\":" + Json(access) + ",\"refresh_token\":" + Json(refresh) + ",\"expires_in\":14400,\"token_type\":\"bearer\"}";
        }

        private static void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            string path = request.Url.AbsolutePath.TrimEnd('/');
            var query = request.QueryString;
            var form = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
            string[] user, account;
            tokens.TryGetValue((request.Headers["Authorization"] ?? "").Replace("Bearer ", ""), out user);
            int status = 200;
            string type = "application/json", body;
            byte[] bytes = null;

            // Any HTTP method is answered here, whereas Twitch's device and token endpoints take
            // POST.
            if (path == "/oauth2/device")
            {
                string deviceCode = Guid.NewGuid().ToString("N"), userCode = deviceCode.Substring(0, 8).ToUpper();
                devices[deviceCode] = null;
                userCodes[userCode] = deviceCode;
                // The address leads to this stub's /activate page, where an account is named in
                // the query, instead of a Twitch sign-in page.
                body = "{\"device_code\":" + Json(deviceCode) + ",\"user_code\":" + Json(userCode) + ",\"verification_uri\":" + Json("http://localhost:" + httpPort + "/activate?device-code=" + userCode) + ",\"expires_in\":1800,\"interval\":1}";
            }
            else if (path == "/oauth2/token" && form["grant_type"] == "refresh_token" && refreshTokens.TryRemove(form["refresh_token"] ?? "", out account))
            {
                body = Issue(account);
            }
            else if (path == "/oauth2/token" && devices.TryGetValue(form["device_code"] ?? "", out account))
            {
                status = account == null ? 400 : 200;
                body = account == null ? "{\"status\":400,\"message\":\"authorization_pending\"}" : Issue(account);
                if (account != null)
                {
                    devices.TryRemove(form["device_code"], out account);
                }
            }
            else if (path == "/oauth2/token")
            {
                status = 400;
                body = "{\"status\":400,\"message\":\"Invalid refresh token\"}";
            }
            else if (path == "/activate")
            {
                // What a person does in the browser: names the account that approves the code.
                string deviceCode;
                account = accounts.FirstOrDefault(a => a[Login] == query["login"]);
                type = "text/plain";
                if (account != null && userCodes.TryRemove(query["device-code"] ?? "", out deviceCode))
                {
                    devices[deviceCode] = account;
                    body = "Code approved for " + account[Login] + ".";
                }
                else
                {
                    status = 400;
                    body = "Add &login= and an account of accounts.txt to a pending code's address to approve it.";
                }
            }
            else if (path.StartsWith("/emoticons/v1/") && emotes.ContainsValue(path.Split('/')[3]))
            {
                type = "image/png";
                // Every known emote id and size gets the same fixed bytes, unlike Twitch, which
                // serves each emote's own image.
                bytes = BlankPng;
                body = null;
            }
            else if (user == null && path.StartsWith("/helix/"))
            {
                // Only the bearer token is checked; Twitch also requires a Client-Id header on
                // Helix calls.
                status = 401;
                body = "{\"error\":\"Unauthorized\",\"status\":401,\"message\":\"Invalid OAuth token\"}";
            }
            else if (path == "/helix/users")
            {
                // Query parameters are ignored and only the token's own user is returned, unlike
                // Helix, which returns the users named by id or login.
                body = "{\"data\":[{\"id\":" + Json(user[Id]) + ",\"login\":" + Json(user[Login]) + ",\"display_name\":" + Json(user[DisplayName]) + ",\"type\":\"\"}]}";
            }
            else if (path == "/helix/channels")
            {
                body = "{\"data\":[" + string.Join(",", accounts.Where(a => a[Id] == query["broadcaster_id"]).Select(a =>
                    "{\"broadcaster_id\":" + Json(a[Id]) + ",\"broadcaster_login\":" + Json(a[Login]) + ",\"broadcaster_name\":" + Json(a[DisplayName]) +
                    ",\"broadcaster_language\":\"en\",\"game_name\":" + Json(a[Game]) + ",\"title\":" + Json(a[Title]) + "}")) + "]}";
            }
            else if (path == "/helix/streams/key")
            {
                // Only the broadcaster's own key.
                body = "{\"data\":[" + (query["broadcaster_id"] == user[Id] ? "{\"stream_key\":" + Json(user[Key]) + "}" : "") + "]}";
            }
            else if (path == "/helix/streams")
            {
                body = "{\"data\":[" + string.Join(",", accounts.Where(a => a[Login] == query["user_login"] && a[Live] == "1").Select(a =>
                    "{\"id\":" + Json("4" + a[Id]) + ",\"user_login\":" + Json(a[Login]) + ",\"viewer_count\":" + a[Viewers] + "}")) + "]}";
            }
            else
            {
                status = 404;
                type = "text/plain";
                body = "Not found";
            }

            Console.WriteLine("{0} {1} -> {2}", request.HttpMethod, request.Url.PathAndQuery, status);
            bytes = bytes ?? Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = type;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>
        /// One chat client: PASS, NICK, JOIN and CAP REQ, then each PRIVMSG goes to the others
        /// joined to that channel, with the sender's tags for those that asked for them.
        /// </summary>
        private static void Chat(TcpClient tcp, X509Certificate2 certificate)
        {
            var client = new ChatClient { Stream = new SslStream(tcp.GetStream()) };
            try
            {
                client.Stream.AuthenticateAsServer(certificate);
                var reader = new StreamReader(client.Stream);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] parts = line.Split(new[] { ' ' }, 3);
                    string[] account = client.Account;
                    if (parts[0] == "PASS")
                    {
                        tokens.TryGetValue(parts[1].Replace("oauth:", ""), out client.Account);
                    }
                    else if (account == null)
                    {
                        client.Send(":tmi.twitch.tv NOTICE * :Login authentication failed");
                        break;
                    }
                    else if (parts[0] == "NICK")
                    {
                        client.Send(":tmi.twitch.tv 001 " + account[Login] + " :Welcome, GLHF!");
                    }
                    else if (parts[0] == "JOIN")
                    {
                        client.Channel = parts[1].TrimStart('#');
                        lock (chatters)
                        {
                            chatters.Add(client);
                        }
                        client.Send(":" + account[Login] + "!" + account[Login] + "@" + account[Login] + ".tmi.twitch.tv JOIN #" + client.Channel);
                        // A single PING is sent right after JOIN, whereas Twitch pings
                        // periodically.
                        client.Send("PING :tmi.twitch.tv");
                    }
                    else if (parts[0] == "CAP")
                    {
                        client.Tags = line.Contains("twitch.tv/tags");
                        // The ACK always names twitch.tv/tags, whatever was requested, unlike
                        // Twitch, which acknowledges the capabilities asked for.
                        client.Send(":tmi.twitch.tv CAP * ACK :twitch.tv/tags");
                    }
                    else if (parts[0] == "PONG")
                    {
                        Console.WriteLine("PONG from {0}: {1}", account[Login], line);
                    }
                    else if (parts[0] == "PRIVMSG" && parts.Length == 3)
                    {
                        string text = parts[2].TrimStart(':');
                        string message = ":" + account[Login] + "!" + account[Login] + "@" + account[Login] + ".tmi.twitch.tv PRIVMSG " + parts[1] + " :" + text;
                        // Only these tags are sent; Twitch's PRIVMSG tags include more, such as id
                        // and tmi-sent-ts.
                        string tags = "@badge-info=;color=" + account[Color] + ";display-name=" + account[DisplayName] + ";emotes=" + EmotesTag(text) +
                            ";mod=" + account[Mod] + ";subscriber=" + account[Subscriber] + ";user-id=" + account[Id] + " ";
                        Console.WriteLine("{0}{1}", tags, message);
                        lock (chatters)
                        {
                            foreach (ChatClient other in chatters.Where(c => c != client && "#" + c.Channel == parts[1]))
                            {
                                other.Send((other.Tags ? tags : "") + message);
                            }
                        }
                    }
                }
            }
            catch (IOException)
            {
            }
            lock (chatters)
            {
                chatters.Remove(client);
            }
            tcp.Close();
        }

        /// <summary>
        /// "25:0-4,12-16/88:6-13": each emote id with the first and last index of each of its names in the text.
        /// </summary>
        private static string EmotesTag(string text)
        {
            var found = new List<KeyValuePair<string, string>>();
            int start = 0;
            foreach (string word in text.Split(' '))
            {
                string id;
                if (emotes.TryGetValue(word, out id))
                {
                    // Positions count UTF-16 characters of a text split on single spaces, whereas
                    // Twitch counts code points.
                    found.Add(new KeyValuePair<string, string>(id, start + "-" + (start + word.Length - 1)));
                }
                start += word.Length + 1;
            }
            return string.Join("/", found.GroupBy(e => e.Key).Select(g => g.Key + ":" + string.Join(",", g.Select(e => e.Value))));
        }
    }
}
