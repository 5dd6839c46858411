/*
 * Shapes the streams response; GetViewerCount reads viewer_count from the first entry, if there is
 * one.
 */
using System.Collections.Generic;

namespace TwitchClient
{
    public class TwitchStreamData
    { 
        public string id { get; set; }
        public int viewer_count { get; set; }
    }

    public class TwitchStream
    {
        public List<TwitchStreamData> data { get; set; }
    }
}
