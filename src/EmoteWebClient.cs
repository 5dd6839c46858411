/*
 * Web client that sets its Timeout, 500 milliseconds unless changed, on each request it creates;
 * TwitchChatMessage uses it to fetch emote images.
 */
using System;
using System.Net;

namespace TwitchClient
{ 
    public class EmoteWebClient : WebClient
    {
        public int Timeout { get; set; }

        public EmoteWebClient()
        {
            Timeout = 500;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = base.GetWebRequest(address);
            if (request != null)
            {
                request.Timeout = Timeout;
            }

            return request;
        }
    }
}
