using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using RestSharp;

namespace TwitchClient
{
    /// <summary>
    /// Signs the user in with Twitch's device-code grant and keeps the tokens, DPAPI-protected,
    /// where TwitchRestClient reads them.
    /// </summary>
    public class OAuthHelper
    {
        private const string TokenKey = @"HKEY_CURRENT_USER\Software\LANLETRA\CN\Twitch";
        // The stream key for get_stream_connection, and reading chat for get_chat.
        private const string Scopes = "channel:read:stream_key chat:read";

        private RestClient client = new RestClient(Environment.GetEnvironmentVariable("TWITCH_ID_URL") ?? "https://id.twitch.tv/oauth2");
        private string deviceCode;

        /// <summary>
        /// Asks for a device code and opens the address where the user approves it.
        /// </summary>
        public void doOAuth()
        {
            var request = new RestRequest("device", Method.POST);
            request.AddParameter("client_id", TwitchRestClient.clientId);
            request.AddParameter("scopes", Scopes);
            DeviceCode code = client.Execute<DeviceCode>(request).Data;
            deviceCode = code.device_code;

            Console.WriteLine(code.verification_uri);
            try
            {
                Process.Start(code.verification_uri);
            }
            catch
            {
                // No browser could be started: the address written above is opened by hand.
            }
        }

        /// <summary>
        /// True, with the tokens stored, once the user has approved the code.
        /// </summary>
        public bool IsAuthenticated()
        {
            var request = new RestRequest("token", Method.POST);
            request.AddParameter("client_id", TwitchRestClient.clientId);
            request.AddParameter("scopes", Scopes);
            request.AddParameter("device_code", deviceCode);
            request.AddParameter("grant_type", "urn:ietf:params:oauth:grant-type:device_code");

            // Until then the answer is "authorization_pending", with no token.
            return Store(client.Execute<Token>(request).Data);
        }

        /// <summary>
        /// Trades the stored refresh token for new tokens.
        /// </summary>
        public async Task<bool> refreshSessionAsync()
        {
            byte[] refreshToken = (byte[])Registry.GetValue(TokenKey, "refresh_token", null);
            var request = new RestRequest("token", Method.POST);
            request.AddParameter("client_id", TwitchRestClient.clientId);
            request.AddParameter("grant_type", "refresh_token");
            request.AddParameter("refresh_token", Encoding.Unicode.GetString(ProtectedData.Unprotect(refreshToken, TwitchRestClient.Entropy, DataProtectionScope.CurrentUser)));

            return Store((await client.ExecuteAsync<Token>(request)).Data);
        }

        /// <summary>
        /// Stored as TwitchRestClient reads the token: UTF-16 bytes under the current user's DPAPI key.
        /// </summary>
        private static bool Store(Token token)
        {
            if (token == null || string.IsNullOrEmpty(token.access_token))
            {
                return false;
            }

            Registry.SetValue(TokenKey, "token", ProtectedData.Protect(Encoding.Unicode.GetBytes(token.access_token), TwitchRestClient.Entropy, DataProtectionScope.CurrentUser));
            Registry.SetValue(TokenKey, "refresh_token", ProtectedData.Protect(Encoding.Unicode.GetBytes(token.refresh_token), TwitchRestClient.Entropy, DataProtectionScope.CurrentUser));
            return true;
        }
    }

    public class DeviceCode
    {
            public string device_code { get; set; }
            public string user_code { get; set; }
            public string verification_uri { get; set; }
    }

    public class Token
    {
            public string access_token { get; set; }
            public string refresh_token { get; set; }
    }
}
