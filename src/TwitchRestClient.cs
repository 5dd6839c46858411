/*
 * Wraps the Twitch Helix REST API with RestSharp and adds the client id and bearer token to each
 * request. The token comes from a DPAPI-protected registry value that the constructor reads once.
 * The constructor then fetches the channel and throws if that fails. Channel, stream key and
 * viewer queries each ask the users endpoint for the account id or login first, which costs extra
 * round trips.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using RestSharp;

namespace TwitchClient
{ 
    public class TwitchRestClient
    { 
        internal static byte[] Entropy = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        internal static readonly string clientId = "YOUR_CLIENT_ID";

        private readonly string token;
        private readonly string username;
        private RestClient client;

        public TwitchRestClient()
        {
            // Adds TLS 1.1 and 1.2 to the process-wide protocol set without removing protocols
            // already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            // When TWITCH_API_URL is set, it replaces the default base URL; resources such as
            // 'users' are relative to it.
            client = new RestClient(Environment.GetEnvironmentVariable("TWITCH_API_URL") ?? "https://api.twitch.tv/helix");

            byte[] encryptedAccessToken = (byte[])Registry.GetValue(@"HKEY_CURRENT_USER\Software\LANLETRA\CN\Twitch", "token", null);
            if (encryptedAccessToken != null && encryptedAccessToken.Length > 0)
            {
                byte[] accessToken = ProtectedData.Unprotect(encryptedAccessToken, Entropy, DataProtectionScope.CurrentUser);

                if (accessToken != null && accessToken.Length > 0)
                {
                    // Decoded as UTF-16 and trimmed of NUL characters at either end; token stays
                    // null when the value is missing or empty, and requests then carry 'Bearer '
                    // with nothing after it.
                    token = Encoding.Unicode.GetString(accessToken).Trim('\0');
                }
            }

            // Doubles as a login check: a failed or empty channel lookup makes construction throw,
            // so every caller that builds this client can fail here.
            var channel = GetChannelInformation();
            if (channel == null || channel.data == null || channel.data.Count == 0 || string.IsNullOrWhiteSpace(channel.data[0].broadcaster_name))
            {
                throw new Exception("Couldn't get the channel name!");
            }

            username = channel.data[0].broadcaster_name;
        }

        public RestRequest GetRequest(Method method)
        {
            RestRequest request = new RestRequest(method);

            request.AddHeader("Client-Id", clientId);
            request.AddHeader("Authorization", $"Bearer {token}");

            return request;
        }

        public string GetToken()
        {
            return token;
        }

        public User GetUser()
        {
            RestRequest request = this.GetRequest(Method.GET);
            request.Resource = "users";

            var response = client.Execute<User>(request);
            var exception = response.ErrorException;
            if (!response.IsSuccessful)
            {
                throw new Exception("Couldn't get the user!", exception);
            }

            return response.Data;
        }

        /// <summary>
        /// Returns response.Data without a success check; the constructor's test of the result is
        /// what catches a failed lookup.
        /// </summary>
        public Channel GetChannelInformation()
        {
            var request = this.GetRequest(Method.GET);
            request.Resource = "channels";
            request.AddQueryParameter("broadcaster_id", GetUser().data[0].id);

            var response = client.Execute<Channel>(request);

            return response.Data;
        }

        public string GetStreamKey()
        {
            var request = this.GetRequest(Method.GET);
            request.Resource = "streams/key";
            request.AddQueryParameter("broadcaster_id", GetUser().data[0].id);

            var response = client.Execute<StreamKey>(request);
            var exception = response.ErrorException;
            if (!response.IsSuccessful)
            {
                throw new Exception("Couldn't get the stream key!", exception);
            }

            // Returns the first entry's key, which get_stream_connection encrypts before storing
            // it.
            return response.Data.data[0].stream_key;
        }

        /// <summary>
        /// Returns 0 when the channel lookup gives null, the streams request raises an error, or no
        /// stream is listed.
        /// </summary>
        public int GetViewerCount()
        {
            int viewers = 0;

            var twitchChannel = this.GetChannelInformation();
            if (twitchChannel != null)
            {
                var request = this.GetRequest(Method.GET);
                request.Resource = "streams";
                request.AddQueryParameter("user_login", GetUser().data[0].login);

                var response = client.Execute<TwitchStream>(request);

                if (response.ErrorException == null)
                {
                    if (response.Data.data.Count() > 0)
                    {
                        viewers = response.Data.data[0].viewer_count;
                    }
                }
            }

            return viewers;
        }

    }
}
