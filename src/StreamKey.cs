/*
 * Shapes the streams/key response; GetStreamKey returns stream_key from the first data entry.
 */
using System.Collections.Generic;

namespace TwitchClient
{ 
    public class StreamKey
    { 
            public List<StreamKeyData> data { get; set; }
    }

    public class StreamKeyData
    {
            public string stream_key { get; set; }
    }
}
