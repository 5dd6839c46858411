/*
 * Checks that IrcMessage splits a raw IRC line into tags, prefix, command and parameters, and that
 * TwitchChatMessage derives chat fields from such a parsed line, with no connection or shared
 * state.
 */
using System.Linq;
using Xunit;

namespace TwitchClient.Tests
{
    public class RulesTests
    {
        [Fact]
        public void IrcMessageSplitsTagsPrefixCommandAndParameters()
        {
            // Tags follow the leading '@' and split on ';', and the trailing parameter after ' :'
            // keeps its inner space.
            var chat = new IrcMessage("@color=#1e90ff;mod=1 :bob!bob@bob.tmi.twitch.tv PRIVMSG #alice :hi there");
            Assert.Equal(new[] { "color=#1e90ff", "mod=1" }, chat.Tags);
            Assert.Equal("bob!bob@bob.tmi.twitch.tv", chat.Prefix);
            Assert.Equal("PRIVMSG", chat.Command);
            Assert.Equal(new[] { "#alice", "hi there" }, chat.Parameters);

            Assert.Equal(new[] { "*", "ACK", "twitch.tv/tags" }, new IrcMessage(":tmi.twitch.tv CAP * ACK :twitch.tv/tags").Parameters);
            Assert.Equal(new[] { "#alice" }, new IrcMessage("JOIN #alice").Parameters);

            // A line holding only a command leaves tags and prefix null but gives an empty
            // parameter list.
            var bare = new IrcMessage("RECONNECT");
            Assert.Equal("RECONNECT", bare.Command);
            Assert.Empty(bare.Parameters);
            Assert.Null(bare.Prefix);
            Assert.Null(bare.Tags);
        }

        [Fact]
        public void ChatMessageTakesTheNickTagsAndEmotes()
        {
            var chat = new TwitchChatMessage(new IrcMessage("@color=#1e90ff;display-name=Bobby;emotes=25:0-4,6-10/88:12-19;mod=1;subscriber=0 :bob!bob@bob.tmi.twitch.tv PRIVMSG #alice :\u0001ACTION Kappa Kappa PogChamp\u0001"));
            Assert.Equal("bob", chat.Nick);
            Assert.Equal("Bobby(bob)", chat.User);
            Assert.Equal("Kappa Kappa PogChamp", chat.Message);
            Assert.Equal("#1e90ff", chat.Color);
            Assert.True(chat.Moderator);
            Assert.False(chat.Subscriber);
            // Each range becomes its own id:start,end/ entry, so emote 25's two ranges give two
            // entries.
            Assert.Equal("25:0,4/25:6,10/88:12,19/", chat.Emotes);
        }

        [Fact]
        public void ChatMessageFallsBackToTheNickAndAPresetColor()
        {
            // BOB differs from the nick bob only in case, so User is just the nick, and the empty
            // color tag yields a hex color.
            var chat = new TwitchChatMessage(new IrcMessage("@color=;display-name=BOB;emotes= :bob PRIVMSG #alice :hi"));
            Assert.Equal("bob", chat.User);
            Assert.Equal("", chat.Emotes);
            Assert.Matches("^#[0-9a-f]{6}$", chat.Color);
        }
    }
}
