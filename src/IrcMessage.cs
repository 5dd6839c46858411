/*
 * Splits one raw IRC line into optional tags, optional prefix, command and parameters, consuming
 * the string from the left in that order. Each stage cuts off the text up to the next space and
 * keeps the rest in rawMessage. Parameters are separated by spaces until one begins with a colon,
 * which takes the whole remainder, spaces included. For example, ':nick!u@h PRIVMSG #chan :hi
 * there' gives prefix 'nick!u@h', command PRIVMSG and the parameters '#chan' and 'hi there'.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TwitchClient
{ 
    public class IrcMessage
    {
        public string RawMessage { get; private set; }
        public string Prefix { get; private set; }
        public string Command { get; private set; }
        public string[] Parameters { get; private set; }
        /// <summary>
        /// Stays null when the line has no leading @ section; each entry is one key=value pair.
        /// </summary>
        public string[] Tags { get; private set; }

        public IrcMessage(string rawMessage)
        {
            RawMessage = rawMessage;

            if (rawMessage.StartsWith("@"))
            {
                string rawTags = rawMessage.Substring(1, rawMessage.IndexOf(' ') - 1);
                rawMessage = rawMessage.Substring(rawMessage.IndexOf(' ') + 1);
                Tags = rawTags.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            }

            if (rawMessage.StartsWith(":"))
            {
                Prefix = rawMessage.Substring(1, rawMessage.IndexOf(' ') - 1);
                rawMessage = rawMessage.Substring(rawMessage.IndexOf(' ') + 1);
            }
            if (rawMessage.Contains(' '))
            {
                Command = rawMessage.Remove(rawMessage.IndexOf(' '));
                rawMessage = rawMessage.Substring(rawMessage.IndexOf(' ') + 1);

                var paramList = new List<string>();
                while (!string.IsNullOrEmpty(rawMessage))
                {
                    if (rawMessage.StartsWith(":"))
                    {
                        paramList.Add(rawMessage.Substring(1));
                        break;
                    }
                    else if (!rawMessage.Contains(' '))
                    {
                        paramList.Add(rawMessage);
                        rawMessage = string.Empty;
                        break;
                    }
                    paramList.Add(rawMessage.Remove(rawMessage.IndexOf(' ')));
                    rawMessage = rawMessage.Substring(rawMessage.IndexOf(' ') + 1);
                }
                Parameters = paramList.ToArray();
            }
            else
            {
                // A line with no space left after tags and prefix, such as 'PING', is all command
                // and has no parameters.
                Command = rawMessage;
                Parameters = new string[] { };
            }
        }
    }
}
