/*
 * Drives the two UI Toolkit screens, DemoSceneUIController and DesktopDemoSceneUIController,
 * through a UIDocument whose root is kept in _root. The constructor writes a three-voice catalogue
 * with avatars and with sample texts for en and fr. Each test opens a screen, lets host time pass,
 * and reads results back through helpers for the visible cards, their names, the ListView row
 * count and the named dropdowns. The tests cover filtering, sample and preview playback, voice
 * selection saved to PlayerPrefs, reflow on screen and safe-area changes, and per-language loading
 * on the desktop screen.
 */
using System.Collections.Generic;
using System.Linq;
using BridaDor.Demo;
using BridaDor.DesktopDemo;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace BridaDor.Tests
{
    public class DemoScreenTests : SceneTest
    {
        private VisualElement _root;

        public DemoScreenTests()
        {
            Write("StreamingAssets/RvVoices.json", "{\"voices\":[" +
                "{\"id\":\"rv.en-US.female.eloria\",\"locale\":\"en-US\",\"gender\":\"female\",\"name\":\"Eloria\"}," +
                "{\"id\":\"rv.en-GB.male.rowan\",\"locale\":\"en-GB\",\"gender\":\"male\",\"name\":\"Rowan\"}," +
                "{\"id\":\"rv.fr-FR.female.margaux\",\"locale\":\"fr-FR\",\"gender\":\"female\",\"name\":\"Margaux\"}]}");
            foreach (var id in new[] { "rv.en-US.female.eloria", "rv.en-GB.male.rowan", "rv.fr-FR.female.margaux" }) Write($"StreamingAssets/Avatars/{id}.png", Png);
            Write("StreamingAssets/SampleTexts/en.json", "[\"Sample in English\"]");
            Write("StreamingAssets/SampleTexts/fr.json", "[\"Bonjour\"]");
        }

        /// <summary>
        /// The root is read from the UIDocument before the controller is added beside it, so the
        /// helpers query the same tree the controller fills.
        /// </summary>
        private void Open<TController>() where TController : MonoBehaviour
        {
            var screen = new GameObject("Screen");
            _root = screen.AddComponent<UIDocument>().rootVisualElement;
            screen.AddComponent<TController>();
        }

        /// <summary>
        /// Cards hidden by a filter stay in the tree with display None, so only the cards that are
        /// shown count.
        /// </summary>
        private List<VisualElement> Cards() =>
            _root.Query<VisualElement>(className: "character-card").Where(c => c.style.display != DisplayStyle.None).ToList();

        /// <summary>
        /// The first Label in a card holds the character's name.
        /// </summary>
        private string[] Names() => Cards().Select(c => c.Q<Label>().text).ToArray();

        /// <summary>
        /// At 1280 px and 160 dpi the layout gives at least four columns, so three cards fill a
        /// single row.
        /// </summary>
        private int Rows() => _root.Q<ListView>().Children().Count();

        private DropdownField Dropdown(string name) => _root.Q<DropdownField>(name);

        /// <summary>
        /// The wait is measured against Host.Time, so it follows the host's clock rather than wall
        /// time.
        /// </summary>
        private static void RunFor(float seconds)
        {
            float until = Host.Time + seconds;
            Host.RunUntil(() => Host.Time >= until);
        }

        [Fact]
        public void DemoScreen_ShowsFiltersAndCards_PlaysSamples_AndGenerates()
        {
            StartService();
            Open<DemoSceneUIController>();
            RunFor(0.3f);

            Assert.Equal(new[] { "Eloria", "Rowan", "Margaux" }, Names());
            Assert.Equal(1, Rows());
            Assert.Equal(new[] { "All", "en", "fr" }, Dropdown("languageDropdown").choices);
            // Avatars load asynchronously. Once loaded, the third card's image is named after its
            // voice id, and 5000 is the limit on the wait.
            Assert.True(Host.RunUntil(() => Cards()[2].Q<Image>().image.name == "rv.fr-FR.female.margaux", 5000));

            Dropdown("languageDropdown").value = "en";
            Assert.Equal(new[] { "Eloria", "Rowan" }, Names());
            Dropdown("genderDropdown").value = "male";
            // Filters combine: en plus male leaves only Rowan, and country US then removes him
            // because he is en-GB, leaving no cards.
            Dropdown("countryDropdown").value = "US";
            Assert.Empty(Names());
            // clearButton resets every filter, so all three cards show again.
            _root.Q<Button>("clearButton").Click();
            Assert.Equal(3, Names().Length);

            var source = UnityEngine.Object.FindFirstObjectByType<BridaDorPlayer>().GetComponent<AudioSource>();
            // A card's first button plays its sample through the scene's BridaDorPlayer, and
            // Margaux's fr-FR locale reaches the service as fr-fr.
            Cards()[2].Q<Button>().Click();
            Assert.True(Host.RunUntil(() => source.isPlaying));
            Assert.Contains("espeak-ng -v fr-fr+f3", ServiceLog.ToString());

            // The second button selects the voice: it is stored under SelectedVoice and the
            // player's default-voice key, and one line naming CharacterGeneratorScene_UI is
            // logged.
            Cards()[0].Query<Button>()[1].Click();
            Assert.Equal("rv.en-US.female.eloria", PlayerPrefs.GetString("SelectedVoice"));
            Assert.Equal("rv.en-US.female.eloria", PlayerPrefs.GetString("BridaDor_DefaultRvVoiceId"));
            Assert.Equal(1, Count(LogType.Log, "CharacterGeneratorScene_UI"));
        }

        [Fact]
        public void DemoScreen_ReflowsOnResizeAndSafeArea()
        {
            StartService();
            new GameObject("SafeArea").AddComponent<SafeAreaUtility>();
            Open<DemoSceneUIController>();
            RunFor(0.3f);
            Assert.Equal(1, Rows());

            // At 400 px wide, two columns fit, so the three cards need two rows.
            Screen.width = 400;
            Screen.safeArea = new Rect(0, 0, 400, 720);
            RunFor(0.3f);
            Assert.Equal(2, Rows());

            Screen.width = 1280;
            // A safe area starting at x 500 becomes 500 of left padding on the root. The remaining
            // 780 px fit all three cards in one row.
            Screen.safeArea = new Rect(500, 0, 780, 720);
            RunFor(0.3f);
            Assert.Equal(500f, _root.style.paddingLeft);
            Assert.Equal(1, Rows());
        }

        [Fact]
        public void DesktopScreen_LoadsByLanguage_FiltersPlaysPreviewsAndClears()
        {
            // Only Eloria gets a preview, a copy of the bundled demo clip, so clicking Rowan's
            // card logs the not-found warning.
            Write("StreamingAssets/RvDesktopPreviews/rv.en-US.female.eloria.wav", System.IO.File.ReadAllBytes(System.IO.Path.Combine(AssetsPath, "Obvatro/BridaDor/Demo/QuickStart/DemoOfflineHello.wav")));
            Open<DesktopDemoSceneUIController>();
            // The desktop screen shows the loading notice at once and hides it when the first
            // cards appear.
            var notice = _root.Query<Label>().Single(l => l.text == "Loading voices…");
            Assert.Equal(DisplayStyle.Flex, notice.style.display);

            Assert.True(Host.RunUntil(() => Cards().Count > 0));
            Assert.Equal(DisplayStyle.None, notice.style.display);
            Assert.Equal(new[] { "Eloria", "Rowan" }, Names());
            // The desktop screen starts filtered to en and lists only those voices, while the
            // dropdown still offers every language.
            Assert.Equal("en", Dropdown("languageDropdown").value);
            Assert.Equal(new[] { "All", "en", "fr" }, Dropdown("languageDropdown").choices);

            var source = UnityEngine.Object.FindFirstObjectByType<DesktopAudioPreviewPlayer>().GetComponent<AudioSource>();
            Cards()[0].Q<Button>().Click();
            Assert.True(Host.RunUntil(() => source.isPlaying));
            Assert.EndsWith("RvDesktopPreviews/rv.en-US.female.eloria.wav", source.clip.name);
            Cards()[1].Q<Button>().Click();
            RunFor(0.1f);
            Assert.Equal(1, Count(LogType.Warning, "Preview not found for rv.en-GB.male.rowan"));

            Dropdown("countryDropdown").value = "GB";
            Assert.Equal(new[] { "Rowan" }, Names());
            // Setting the index to 0 resets the country filter, so only the gender filter still
            // applies.
            Dropdown("countryDropdown").index = 0;
            Dropdown("genderDropdown").value = "female";
            Assert.Equal(new[] { "Eloria" }, Names());

            Dropdown("languageDropdown").value = "fr";
            Assert.True(Host.RunUntil(() => Names().SequenceEqual(new[] { "Margaux" })));
            // An unknown language yields no voices, and the notice is shown again with a different
            // text.
            Dropdown("languageDropdown").value = "xx";
            Assert.True(Host.RunUntil(() => notice.text == "No voices found for this language."));
            Assert.Equal(DisplayStyle.Flex, notice.style.display);

            _root.Q<Button>("clearButton").Click();
            // Clear also resets the language, so all three voices load again.
            Assert.True(Host.RunUntil(() => Names().Length == 3));

            // Only the safe area changes here. With the width still 1280, the 780 px left fit one
            // row.
            Screen.safeArea = new Rect(500, 0, 780, 720);
            RunFor(0.1f);
            Assert.Equal(1, Rows());
        }
    }
}
