/*
 * Tests the pure helpers BridaDorJson.PickRvId and RvDemoNameRegistry.GetOrFallback, which need no
 * scene, so this class does not derive from SceneTest. The same voice list is checked both wrapped
 * in a voices object and as a bare array.
 */
using BridaDor.Demo;
using Xunit;

namespace BridaDor.Tests
{
    public class VoiceChoiceTests
    {
        /// <summary>
        /// Only rv. ids are candidates: the std. entry matches en-US female exactly yet is never
        /// picked. Eloria's gender is capitalised, which checks that gender matches without regard
        /// to case.
        /// </summary>
        private const string Voices =
            "[{\"id\":\"std.en-US.female.plain\",\"locale\":\"en-US\",\"gender\":\"female\"}," +
            "{\"id\":\"rv.de-DE.male.anton\",\"locale\":\"de-DE\",\"gender\":\"male\"}," +
            "{\"id\":\"rv.en-GB.female.ada\",\"locale\":\"en-GB\",\"gender\":\"female\"}," +
            "{\"id\":\"rv.en-US.male.byte\",\"locale\":\"en-US\",\"gender\":\"male\"}," +
            "{\"id\":\"rv.en-US.female.eloria\",\"locale\":\"en-US\",\"gender\":\"Female\"}]";

        /// <summary>
        /// Tracing the order: EN-us and female finds eloria, ignoring case. en-US with robot has no
        /// gender match and takes the first en-US rv voice, byte. ja-JP with female has no locale
        /// match and takes the first rv female, ada. ja-JP with robot matches nothing and takes the
        /// first rv voice, anton.
        /// </summary>
        [Theory]
        [InlineData(true, "EN-us", "female", "rv.en-US.female.eloria")]
        [InlineData(true, "en-US", "robot", "rv.en-US.male.byte")]
        [InlineData(true, "ja-JP", "female", "rv.en-GB.female.ada")]
        [InlineData(true, "ja-JP", "robot", "rv.de-DE.male.anton")]
        [InlineData(false, "EN-us", "female", "rv.en-US.female.eloria")]
        [InlineData(false, "en-US", "robot", "rv.en-US.male.byte")]
        [InlineData(false, "ja-JP", "female", "rv.en-GB.female.ada")]
        [InlineData(false, "ja-JP", "robot", "rv.de-DE.male.anton")]
        public void PickRvId_PrefersLocaleAndGenderThenLocaleThenGenderThenAnyRvVoice(bool wrapped, string locale, string gender, string expected)
        {
            var json = wrapped ? "{\"voices\":" + Voices + "}" : Voices;

            Assert.Equal(expected, BridaDorJson.PickRvId(json, locale, gender));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("  ")]
        [InlineData("{ not json")]
        [InlineData("{\"voices\":[{\"id\":\"std.en-US.female.plain\",\"locale\":\"en-US\",\"gender\":\"female\"}]}")]
        [InlineData("[{\"id\":\"std.en-US.female.plain\",\"locale\":\"en-US\",\"gender\":\"female\"}]")]
        public void PickRvId_IsNullForBlankUnreadableOrNoRvVoice(string json)
        {
            Assert.Null(BridaDorJson.PickRvId(json, "en-US", "female"));
        }

        /// <summary>
        /// A blank short name falls back to a persona name for a known id, and an unknown id falls
        /// back to locale and gender.
        /// </summary>
        [Theory]
        [InlineData("rv.en-US.female.eloria", "Ellie", "Ellie")]
        [InlineData("rv.en-US.female.eloria", " ", "Eloria")]
        [InlineData("custom-voice", null, "en-US female")]
        public void DisplayName_IsShortNameElsePersonaElseLocaleAndGender(string voiceId, string shortName, string expected)
        {
            Assert.Equal(expected, RvDemoNameRegistry.GetOrFallback(voiceId, "en-US", "female", shortName));
        }
    }
}
