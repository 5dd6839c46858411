/*
 * Shapes the JSON from the channels endpoint, which TwitchRestClient.GetChannelInformation
 * deserializes into these properties; callers read only the first entry of data.
 */
using System.Collections.Generic;

namespace TwitchClient
{ 
    public class Channel
    { 
            public List<ChannelData> data { get; set; }
    }

    public class ChannelData
    {
            public string broadcaster_language { get; set; }
            public string game_name { get; set; }
            public string broadcaster_id { get; set; }
            public string broadcaster_name { get; set; }
            public string title { get; set; }
            public string broadcaster_login { get; set; }
    }
}
