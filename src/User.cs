/*
 * Shapes the users response; the first entry supplies the id for channel and key queries and the
 * login for viewer counts.
 */
using System.Collections.Generic;

namespace TwitchClient
{ 
    public class User
    { 
            public List<UserData> data { get; set; }
    }

    public class UserData
    {
            public string id { get; set; }
            public string display_name { get; set; }
            public string login { get; set; }
            public string type { get; set; }
    }
}
