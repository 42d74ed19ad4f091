/*
 * Checks how the demo builds its character list from StreamingAssets. The tests cover which
 * RvVoices.json entries are kept, how names, locales and sample texts are filled in, and which
 * fallbacks apply when the catalogue, an exact sample file or the avatars are missing. Lists come
 * both from a DemoSceneManager component and from the static LoadCharacterData. A theory also
 * shows how ResponsiveLayout turns width, dpi and safe-area padding into columns and card width.
 */
using System.IO;
using System.Linq;
using BridaDor.Demo;
using UnityEngine;
using Xunit;

namespace BridaDor.Tests
{
    public class CatalogueTests : SceneTest
    {
        [Fact]
        public void LoadsRvVoicesWithAvatars_OnceEach_WithNamesAndSampleTexts()
        {
            // The entries cover a plain rv voice, an id that differs from it only in case, a
            // non-rv id, a lowercase locale with an empty displayName, and a voice with no avatar
            // file.
            Write("StreamingAssets/RvVoices.json", "{\"voices\":[" +
                "{\"id\":\"rv.en-US.female.eloria\",\"locale\":\"en-US\",\"gender\":\"female\",\"name\":\"Eloria\"}," +
                "{\"id\":\"rv.en-US.female.Eloria\",\"locale\":\"en-US\",\"gender\":\"female\",\"name\":\"Twice\"}," +
                "{\"id\":\"std.en-US.female.basic\",\"locale\":\"en-US\",\"gender\":\"female\",\"name\":\"Basic\"}," +
                "{\"id\":\"rv.fr-ca.male.lucien\",\"locale\":\"fr-ca\",\"gender\":\"male\",\"displayName\":\"\"}," +
                "{\"id\":\"rv.de-DE.female.greta\",\"locale\":\"de-DE\",\"gender\":\"female\"}]}");
            foreach (var id in new[] { "rv.en-US.female.eloria", "rv.en-US.female.Eloria", "std.en-US.female.basic" }) Write($"StreamingAssets/Avatars/{id}.png", Png);
            Write("StreamingAssets/Avatars/rv.fr-ca.male.lucien.jpg", Png);
            Write("StreamingAssets/SampleTexts/en-US.json", "[\"Hello from the US\"]");
            Write("StreamingAssets/SampleTexts/fr.json", "[\"Bonjour\"]");

            var characters = new GameObject("Demo").AddComponent<DemoSceneManager>().Characters;

            // The case-variant id counts once, so "Twice" is absent. The std. voice is dropped
            // despite its avatar, Greta is filtered for lacking one, and Lucien's empty
            // displayName is replaced by a name from the id, whose avatar is a .jpg.
            Assert.Equal(new[] { "Eloria", "Lucien" }, characters.Select(c => c.DisplayName));
            Assert.Equal(new[] { "Hello from the US", "Bonjour" }, characters.Select(c => c.SampleText));
            var lucien = characters[1];
            // The lowercase fr-ca from the file comes back as fr-CA and is split into language and
            // country. There is no fr-CA.json, so the sample is taken from fr.json.
            Assert.Equal(("fr-CA", "fr", "CA", "male"), (lucien.Locale, lucien.Language, lucien.Country, lucien.Gender));
            Assert.Equal(1, Count(LogType.Log, "filtered out 1 voices without avatars"));
        }

        [Fact]
        public void FallsBackToTheArrayForm_AvatarsOnly_AndMockVoices_AndSampleTextsByLanguage()
        {
            // A bare array is accepted in place of the voices object. With no name given, the
            // display name comes from the id's last segment.
            Write("StreamingAssets/RvVoices.json", "[{\"id\":\"rv.de-DE.male.anton\",\"locale\":\"de-DE\",\"gender\":\"male\"}]");
            Write("StreamingAssets/Avatars/rv.de-DE.male.anton.png", Png);
            Write("StreamingAssets/SampleTexts/en-US.json", "[\"US text\"]");
            Write("StreamingAssets/SampleTexts/en.json", "[\"Generic text\"]");
            var fromArray = DemoSceneManager.LoadCharacterData().Single();
            Assert.Equal(("Anton", "US text"), (fromArray.DisplayName, fromArray.SampleText));

            File.Delete(Path.Combine(AssetsPath, "StreamingAssets/SampleTexts/en-US.json"));
            Assert.Equal("Generic text", DemoSceneManager.LoadCharacterData().Single().SampleText);

            File.Delete(Path.Combine(AssetsPath, "StreamingAssets/Avatars/rv.de-DE.male.anton.png"));
            // When no catalogue voice has an avatar, the character is built from the avatar file
            // name instead, with the id, short name and locale parsed from it.
            Write("StreamingAssets/Avatars/rv.en-GB.male.Rowan.png", Png);
            var fromAvatars = DemoSceneManager.LoadCharacterData().Single();
            Assert.Equal(("rv.en-GB.male.Rowan", "Rowan", "en-GB"), (fromAvatars.VoiceId, fromAvatars.ShortName, fromAvatars.Locale));

            File.Delete(Path.Combine(AssetsPath, "StreamingAssets/RvVoices.json"));
            Assert.Equal("rv.en-GB.male.Rowan", DemoSceneManager.LoadCharacterData().Single().VoiceId);

            Directory.Delete(Path.Combine(AssetsPath, "StreamingAssets/Avatars"), true);
            // Once the Avatars folder is gone, the result is a fixed two-voice list rather than an
            // empty one.
            Assert.Equal(new[] { "Eloria", "Rowan" }, DemoSceneManager.LoadCharacterData().Select(c => c.DisplayName));
        }

        [Theory]
        [InlineData(400, 160, 0, 2, 194f)]
        [InlineData(400, 320, 0, 1, 280f)]
        [InlineData(500, 160, 30, 2, 229f)]
        [InlineData(700, 160, 0, 2, 280f)]
        [InlineData(900, 160, 0, 3, 280f)]
        [InlineData(1200, 160, 0, 4, 280f)]
        [InlineData(1920, 160, 0, 8, 229.5f)]
        public void LayoutColumnsAndCardWidthFollowTheWidthInsideTheSafeArea(float width, float dpi, float paddingLeft, int columns, float cardWidth)
        {
            // Screen.dpi is process-wide and is set for each row. At 400 px, 160 dpi gives two
            // columns but 320 dpi gives one, left padding changes the width used, and card width
            // never exceeds 280 in these rows.
            Screen.dpi = dpi;
            var layout = new ResponsiveLayout();

            layout.Calculate(width, 800, new SafeAreaUtility.Padding { left = paddingLeft });

            Assert.Equal((columns, cardWidth), (layout.Columns, layout.CardWidth));
        }
    }
}
