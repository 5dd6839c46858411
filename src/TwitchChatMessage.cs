/*
 * Turns a PRIVMSG IrcMessage into the display fields of one chat line. The nick comes from the
 * prefix and the text from the second parameter. Color, moderator, subscriber, display name and
 * emotes come from the tags. Defaults are set first and any tags override them, so a message
 * without tags keeps an empty Emotes and false flags. When no color tag arrives, a random preset
 * color is chosen, so one sender can get different colors on different messages. Parsing the
 * emotes also starts background downloads of emote images into a local cache folder.
 */
using System;

namespace TwitchClient
{ 
    public class TwitchChatMessage
    {
        public string User { get; private set; }
        public string Nick { get; private set; }
        public string DisplayName { get; private set; }
        public string Message { get; private set; }
        public string Color { get; private set; }
        public bool Moderator { get; private set; }
        public bool Subscriber { get; private set; }
        public string Emotes { get; private set; }

        /// <summary>
        /// Fallback colors, one picked at random for each message whose color tag is missing or
        /// empty.
        /// </summary>
        private string[] PresetColors = { "#ff0000", "#0000ff", "#008000", "#ff7f50", "#b22222", "#9acd32", "#ff4500", "#2e8b57", "#daa520", "#5f9ea0", "#d2691e", "#1e90ff", "#ff69b4", "#8a2be2", "#00ff7f" };

        public TwitchChatMessage(IrcMessage ircMsg)
        {
            if (!ircMsg.Prefix.Contains("@") && !ircMsg.Prefix.Contains("!"))
            {
                this.Nick = ircMsg.Prefix;
            }
            else
            {
                string[] prefArr = ircMsg.Prefix.Split(new char[] { '@', '!' });
                this.Nick = prefArr[0];
            }

            this.User = this.Nick;
            // Removes the CTCP ACTION marker that /me messages carry, and its closing \u0001.
            this.Message = ircMsg.Parameters[1].Replace("\u0001ACTION ", "").TrimEnd('\u0001');
            this.Color = "";
            this.Emotes = "";
            this.Moderator = false;
            this.Subscriber = false;

            if (ircMsg.Tags != null)
            {
                foreach (string str in ircMsg.Tags)
                {
                    // Empty pieces are removed, so a tag with no value, such as 'color=', yields
                    // one piece and is skipped, which keeps the default.
                    string[] strArr = str.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                    if (strArr.Length == 2)
                    {
                        string key = strArr[0];
                        string value = strArr[1];
                        if (key == "display-name")
                        {
                            this.DisplayName = value;

                            // User becomes 'Name(nick)' only when the display name differs from
                            // the nick beyond letter case; display name 'Bob' with nick 'bob'
                            // leaves User as 'bob'.
                            if (!this.DisplayName.Equals(this.Nick, StringComparison.CurrentCultureIgnoreCase))
                            {
                                this.User = String.Format("{0}({1})", this.DisplayName, this.Nick);
                            }
                        }
                        else if(key == "color")
                        {
                            this.Color = value;
                        }
                        else if(key == "mod")
                        {
                            this.Moderator = (value == "1");
                        }
                        else if(key == "subscriber")
                        {
                            this.Subscriber = (value == "1");
                        }
                        else if(key == "emotes")
                        {
                            this.Emotes = ParseEmotes(value);
                        }
                    }
                }
            }

            if (string.IsNullOrEmpty(this.Color))
            {
                var rnd = new Random();
                int randomColorIndex = rnd.Next(0, PresetColors.Length);

                this.Color = PresetColors[randomColorIndex];
            }
        }

        /// <summary>
        /// Rewrites the emotes tag, shaped 'id:start-end,start-end/id:...', into one
        /// 'id:start,end/' entry per occurrence, so '25:0-4,6-10' becomes '25:0,4/25:6,10/'. Pieces
        /// that lack either an id or a two-part range are skipped.
        /// </summary>
        private string ParseEmotes(string raw)
        {
            string emotesRaw = "";
            string[] emotes = raw.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string emote in emotes)
            {
                string[] emoteArr = emote.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                if (emoteArr.Length == 2)
                {
                    string[] charsArr = emoteArr[1].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string chars in charsArr)
                    {
                        string[] charCodes = chars.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
                        if (charCodes.Length == 2)
                        {
                            emotesRaw = emotesRaw + emoteArr[0] + ":" + charCodes[0] + "," + charCodes[1] + "/";

                            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                            string emotesPath = localAppData + @"\LANLETRA\DVR\Emotes\Twitch\";
                            System.IO.Directory.CreateDirectory(emotesPath);
                            string filePath = emotesPath + emoteArr[0] + ".png";
                            // Ids holding characters not allowed in a file name, path separators
                            // among them, are not downloaded, and an image already in the cache is
                            // not fetched again.
                            bool isPlainFileName = emoteArr[0].IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0;
                            if (isPlainFileName && !System.IO.File.Exists(filePath))
                            {
                                // When TWITCH_EMOTE_URL is set, it replaces the default base URL;
                                // the id and '/1.0' are appended to whichever base is used.
                                string url = (Environment.GetEnvironmentVariable("TWITCH_EMOTE_URL") ?? "http://static-cdn.jtvnw.net/emoticons/v1/") + emoteArr[0] + "/1.0";
                                EmoteWebClient wc = new EmoteWebClient();
                                try
                                {
                                    // The download runs in the background and this method does not
                                    // wait for it; the catch covers only errors raised while
                                    // starting it.
                                    wc.DownloadFileAsync(new Uri(url), filePath);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
            }
            return emotesRaw;
        }

    }
}
