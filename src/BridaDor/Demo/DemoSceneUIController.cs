/*
 * Shows a filterable, virtualized grid of demo characters: dropdown choices come from the loaded
 * character data, each filter change regroups the matching characters into rows of up to
 * layout.Columns, and a fixed-height ListView binds each row to reusable cards. Size changes of
 * the root or of the screen safe area are coalesced into one delayed Reflow, which recomputes
 * ResponsiveLayout and rebuilds the rows. Binding a card swaps its click handlers and starts a
 * cancellable avatar load through AvatarCache, with a shared gray placeholder shown until it
 * finishes. Awake must have set the UIDocument before OnEnable reads its root.
 */
using UnityEngine;
using UnityEngine.UIElements;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BridaDor.Demo
{
    public class DemoSceneUIController : MonoBehaviour
    {
        private DropdownField languageDropdown;
        private DropdownField countryDropdown;
        private DropdownField genderDropdown;
        private Button clearButton;
        private ListView listView;

        /// <summary>
        /// Full data set, loaded on each enable; filteredCharacters keeps its order.
        /// </summary>
        private List<DemoSceneManager.CharacterData> allCharacters;
        private List<DemoSceneManager.CharacterData> filteredCharacters = new List<DemoSceneManager.CharacterData>();
        /// <summary>
        /// Chunks of filteredCharacters, one inner list per ListView row; the same outer list is
        /// cleared, refilled and reassigned as itemsSource.
        /// </summary>
        private List<List<DemoSceneManager.CharacterData>> rowModel = new List<List<DemoSceneManager.CharacterData>>();
        private ResponsiveLayout layout = new ResponsiveLayout();
        private SafeAreaUtility.Padding safePadding;
        /// <summary>
        /// True while a Reflow is pending, so a burst of geometry or safe-area events inside the
        /// delay collapses into a single Reflow.
        /// </summary>
        private bool reflowScheduled;

        static StyleColor Col(byte r, byte g, byte b, byte a = 255) => new StyleColor(new Color32(r, g, b, a));

        private VisualElement root;
        private BridaDorPlayer player;
        private UIDocument doc;
        private AvatarCache avatarCache;
        /// <summary>
        /// Static, so every card of every instance shares one texture, created once by
        /// EnsurePlaceholder.
        /// </summary>
        private static Texture2D placeholderTex;

        /// <summary>
        /// Holds one card's elements plus its current click handlers and avatar-load token; the
        /// handlers are kept so they can be removed before a rebind, and the token so a stale load
        /// can be cancelled.
        /// </summary>
        private class CardRefs
        {
            public VisualElement root;
            public Image avatar;
            public Label name;
            public Button playBtn;
            public Button genBtn;
            public System.Threading.CancellationTokenSource cts;
            public System.Action playHandler;
            public System.Action generateHandler;
        }

        void Awake()
        {
            doc = GetComponent<UIDocument>();
            if (doc == null)
            {
                doc = gameObject.AddComponent<UIDocument>();
            }
            // Adds a UIDocument if none is present and points it at the layout asset under
            // Resources, so OnEnable can query its named elements.
            doc.visualTreeAsset = Resources.Load<VisualTreeAsset>("UI/DemoSceneUI");
        }

        void OnEnable()
        {
            root = doc.rootVisualElement;
            
            languageDropdown = root.Q<DropdownField>("languageDropdown");
            countryDropdown = root.Q<DropdownField>("countryDropdown");
            genderDropdown = root.Q<DropdownField>("genderDropdown");
            clearButton = root.Q<Button>("clearButton");
            var scrollView = root.Q<ScrollView>("characterScroll");

            // The ListView takes the ScrollView's place in the same parent; without a ScrollView
            // it goes straight into the root.
            var parent = scrollView != null ? scrollView.parent : root;
            if (scrollView != null)
            {
                scrollView.RemoveFromHierarchy();
            }

            listView = new ListView();
            listView.name = "characterList";
            listView.AddToClassList("character-scroll");
            listView.style.flexGrow = 1;
            listView.selectionType = SelectionType.None;
            listView.showAlternatingRowBackgrounds = AlternatingRowBackground.None;
            listView.focusable = false;
            // FixedHeight virtualization relies on fixedItemHeight, which Reflow sets from the
            // computed layout.
            listView.virtualizationMethod = CollectionVirtualizationMethod.FixedHeight;
            parent.Add(listView);
            
            // Reuses any player already in the scene and creates one only when none exists.
            player = FindFirstObjectByType<BridaDorPlayer>();
            if (player == null)
            {
                var go = new GameObject("BridaDor Player");
                player = go.AddComponent<BridaDorPlayer>();
            }

            allCharacters = DemoSceneManager.LoadCharacterData();
            // Runs before the value-changed callbacks below are added, so its index assignments do
            // not trigger RefreshList.
            PopulateDropdowns();

            languageDropdown.RegisterValueChangedCallback(_ => RefreshList());
            countryDropdown.RegisterValueChangedCallback(_ => RefreshList());
            genderDropdown.RegisterValueChangedCallback(_ => RefreshList());
            clearButton.clicked += ClearFilters;

            // The cache survives disable/enable cycles and is disposed only in OnDestroy.
            avatarCache ??= new AvatarCache(128);
            EnsurePlaceholder();

            listView.makeItem = MakeRowItem;
            listView.bindItem = BindRowItem;
            listView.unbindItem = UnbindRowItem;

            SafeAreaUtility.SafeAreaChanged += OnSafeAreaChanged;
            // Padding is applied now instead of waiting for the first SafeAreaChanged event.
            safePadding = SafeAreaUtility.GetSafeAreaPadding();
            SafeAreaUtility.Apply(root, safePadding);

            root.RegisterCallback<GeometryChangedEvent>(OnGeometryChanged);
            
            // This first fill uses the single-column defaults; the scheduled Reflow then
            // recomputes columns from the real root size.
            RefreshList();
            ScheduleReflow();
        }

        private void EnsurePlaceholder()
        {
            if (placeholderTex != null) return;

            // 64×64 opaque mid-gray image.
            placeholderTex = new Texture2D(64, 64);
            var pixels = new Color32[64 * 64];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = new Color32(128, 128, 128, 255);
            }
            placeholderTex.SetPixels32(pixels);
            placeholderTex.Apply();
        }
        
        private void PopulateDropdowns()
        {
            // HashSet drops duplicates, and "All" is put first in each list, so index 0 always
            // means no filter on that field.
            var langs = new HashSet<string>(allCharacters.Select(c => c.Language));
            var countries = new HashSet<string>(allCharacters.Select(c => c.Country));
            var genders = new HashSet<string>(allCharacters.Select(c => c.Gender));
            
            languageDropdown.choices = new List<string> { "All" }.Concat(langs).ToList();
            countryDropdown.choices = new List<string> { "All" }.Concat(countries).ToList();
            genderDropdown.choices = new List<string> { "All" }.Concat(genders).ToList();

            languageDropdown.index = 0;
            countryDropdown.index = 0;
            genderDropdown.index = 0;
        }

        void RefreshList()
        {
            // Where keeps data order, so filtering never reorders cards.
            filteredCharacters = allCharacters.Where(MatchesFilters).ToList();
            BuildRowModel();
            listView.itemsSource = rowModel;
            // Rebuild is needed because the row list is the same object with new contents.
            listView.Rebuild();
        }

        private bool MatchesFilters(DemoSceneManager.CharacterData c)
        {
            string lang = languageDropdown.value;
            string country = countryDropdown.value;
            string gender = genderDropdown.value;

            // "All" matches everything; otherwise the value must be an exact string match, and all
            // three fields must match.
            return (lang == "All" || c.Language == lang) &&
                   (country == "All" || c.Country == country) &&
                   (gender == "All" || c.Gender == gender);
        }

        private void BuildRowModel()
        {
            rowModel.Clear();
            // Example: 7 matches with 3 columns give rows of 3, 3 and 1; BindRowItem hides the two
            // unused cards in the last row. Mathf.Max keeps the step from being zero.
            int cols = Mathf.Max(1, layout.Columns);
            for (int i = 0; i < filteredCharacters.Count; i += cols)
            {
                var rowData = new List<DemoSceneManager.CharacterData>();
                for (int j = 0; j < cols && i + j < filteredCharacters.Count; j++)
                {
                    rowData.Add(filteredCharacters[i + j]);
                }
                rowModel.Add(rowData);
            }
        }

        private void ScheduleReflow()
        {
            if (reflowScheduled) return;
            reflowScheduled = true;

            // Reflow runs once, 100 ms after the first request; the flag is cleared before Reflow
            // so that layout changes Reflow causes can schedule a later pass.
            root.schedule.Execute(() =>
            {
                reflowScheduled = false;
                Reflow();
            }).StartingIn(100);
        }

        private void Reflow()
        {
            // contentRect already excludes the root padding set from the safe area, so Calculate
            // gets no padding to subtract again.
            var rb = root.contentRect;
            layout.Calculate(rb.width, rb.height, default(SafeAreaUtility.Padding));

            // Row height includes the GAP used as each card's bottom margin, so fixed-height rows
            // match the cards' real extent.
            listView.fixedItemHeight = layout.FixedItemHeight;
            // Rows are regrouped because the column count may have changed.
            BuildRowModel();
            listView.itemsSource = rowModel;
            listView.Rebuild();
        }

        private void OnGeometryChanged(GeometryChangedEvent evt)
        {
            ScheduleReflow();
        }

        private void OnSafeAreaChanged(SafeAreaUtility.Padding pad)
        {
            safePadding = pad;
            // Changing root padding changes the contentRect that Reflow reads.
            SafeAreaUtility.Apply(root, safePadding);
            ScheduleReflow();
        }

        private VisualElement MakeRowItem()
        {
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.focusable = false;

            // One card per column, counted from layout.Columns when the row element is created;
            // the array is kept in userData so bind and unbind reach the cards without queries.
            var refsArr = new CardRefs[layout.Columns];
            for (int i = 0; i < layout.Columns; i++)
            {
                refsArr[i] = CreateCard();
                row.Add(refsArr[i].root);
            }

            row.userData = refsArr;
            return row;
        }

        private CardRefs CreateCard()
        {
            var card = new VisualElement();
            card.AddToClassList("character-card");

            var imgWrap = new VisualElement();
            imgWrap.AddToClassList("character-image-wrap");
            
            var avatar = new Image {image = placeholderTex};
            avatar.AddToClassList("character-image");
            avatar.scaleMode = ScaleMode.ScaleAndCrop;
            imgWrap.Add(avatar);
            card.Add(imgWrap);

            var nameLabel = new Label();
            nameLabel.AddToClassList("character-name");
            nameLabel.style.whiteSpace = WhiteSpace.NoWrap;
            nameLabel.style.overflow = Overflow.Hidden;
            nameLabel.style.textOverflow = TextOverflow.Ellipsis;
            card.Add(nameLabel);

            var footer = new VisualElement();
            footer.AddToClassList("card-footer");

            var play = new Button { text = "Play Sample" };
            play.AddToClassList("button");
            play.AddToClassList("mb-6");
            footer.Add(play);

            var gen = new Button { text = "Generate" };
            gen.AddToClassList("button-primary");
            // Inline styles take precedence over USS rules, so this button stays blue with white
            // text whatever the stylesheet sets.
            gen.style.backgroundColor = new StyleColor(new Color32(63,108,246,255));
            gen.style.color = Color.white;
            gen.style.display = DisplayStyle.Flex;
            gen.style.visibility = Visibility.Visible;
            var genLabel = gen.Q<Label>();
            if (genLabel != null)
            {
                genLabel.style.color = Color.white;
            }
            footer.Add(gen);

            card.Add(footer);

            return new CardRefs { root = card, avatar = avatar, name = nameLabel, playBtn = play, genBtn = gen };
        }
        
        private void BindRowItem(VisualElement element, int index)
        {
            var refsArr = (CardRefs[])element.userData;
            var rowData = rowModel[index];

            for (int i = 0; i < refsArr.Length; i++)
            {
                var refs = refsArr[i];
                // Sizes and fonts are reapplied on every bind, so recycled rows pick up the latest
                // layout after a Reflow.
                refs.root.style.width = layout.CardWidth;
                refs.root.style.height = layout.CardHeight; // Enforce 1.45 aspect ratio
                // No right margin on the last column: a full row spans Columns × CardWidth + GAP ×
                // (Columns − 1), e.g. 3 × 280 + 24 = 864.
                refs.root.style.marginRight = i == layout.Columns - 1 ? 0 : ResponsiveLayout.GAP;
                refs.root.style.marginBottom = ResponsiveLayout.GAP;
                refs.name.style.fontSize = layout.NameFontSize;
                refs.playBtn.style.fontSize = layout.ButtonFontSize;
                refs.genBtn.style.fontSize = layout.ButtonFontSize;

                if (i < rowData.Count)
                {
                    var data = rowData[i];
                    refs.root.style.display = DisplayStyle.Flex;
                    refs.name.text = data.DisplayName;

                    // Old handlers come off first; otherwise a recycled card would run the
                    // handlers of every character it had shown.
                    if (refs.playHandler != null) refs.playBtn.clicked -= refs.playHandler;
                    if (refs.generateHandler != null) refs.genBtn.clicked -= refs.generateHandler;

                    // Each lambda captures this card's data, so a click acts on the character
                    // bound at that moment.
                    refs.playHandler = () => {
                        if (player != null)
                        {
                            player.SetVoice(data.VoiceId);
                            player.PlayText(data.SampleText, false);
                        }
                    };
                    refs.generateHandler = () => {
                        // Both keys get the voice id before the generator scene loads.
                        PlayerPrefs.SetString("SelectedVoice", data.VoiceId);
                        PlayerPrefs.SetString("BridaDor_DefaultRvVoiceId", data.VoiceId);
                        UnityEngine.SceneManagement.SceneManager.LoadScene("CharacterGeneratorScene_UI");
                    };

                    refs.playBtn.clicked += refs.playHandler;
                    refs.genBtn.clicked += refs.generateHandler;

                    // Cancelling the previous token stops an earlier, slower load from replacing
                    // this character's avatar.
                    refs.cts?.Cancel();
                    refs.cts = new System.Threading.CancellationTokenSource();
                    refs.avatar.image = placeholderTex;
                    // Not awaited: the load completes on its own and writes the image only if its
                    // token is still live.
                    LoadAvatarAsync(refs, data.VoiceId, refs.cts.Token);
                }
                else
                {
                    // Unused slots in a short last row are hidden and stripped of handlers and
                    // pending loads.
                    refs.root.style.display = DisplayStyle.None;
                    
                    if (refs.playHandler != null) refs.playBtn.clicked -= refs.playHandler;
                    if (refs.generateHandler != null) refs.genBtn.clicked -= refs.generateHandler;
                    refs.playHandler = null;
                    refs.generateHandler = null;

                    refs.cts?.Cancel();
                    refs.avatar.image = placeholderTex;
                }
            }
        }

        private void UnbindRowItem(VisualElement element, int index)
        {
            // Runs when a row is recycled or the source is detached, leaving every card inert with
            // the placeholder until its next bind.
            var refsArr = (CardRefs[])element.userData;
            foreach (var refs in refsArr)
            {
                if (refs.playHandler != null) refs.playBtn.clicked -= refs.playHandler;
                if (refs.generateHandler != null) refs.genBtn.clicked -= refs.generateHandler;
                refs.playHandler = null;
                refs.generateHandler = null;

                refs.cts?.Cancel();
                refs.avatar.image = placeholderTex;
            }
        }

        private async Task LoadAvatarAsync(CardRefs refs, string voiceId, System.Threading.CancellationToken ct)
        {
            try
            {
                var tex = await avatarCache.GetAsync(voiceId, ct);
                // Checking the token after the await covers a cancellation that arrived while the
                // cache call finished without throwing.
                if (tex != null && !ct.IsCancellationRequested)
                {
                    refs.avatar.image = tex;
                }
            }
            catch (System.OperationCanceledException)
            {
                // Expected if virtualized row is recycled
            }
        }
        
        void ClearFilters()
        {
            // An index assignment raises the value-changed callback only when the value actually
            // changes; the explicit refresh covers the case where every field was already "All".
            languageDropdown.index = 0;
            countryDropdown.index = 0;
            genderDropdown.index = 0;
            RefreshList();
        }
        
        void OnDisable()
        {
            // Detaching the source unbinds the rows, which removes handlers and cancels pending
            // avatar loads; OnEnable adds a new list and clear handler.
            listView.itemsSource = null;
            listView.RemoveFromHierarchy();
            clearButton.clicked -= ClearFilters;
            if (root != null)
            {
                root.UnregisterCallback<GeometryChangedEvent>(OnGeometryChanged);
            }
            // The event is static and would keep calling this component after it is disabled
            // unless it is removed here.
            SafeAreaUtility.SafeAreaChanged -= OnSafeAreaChanged;
        }

        void OnDestroy()
        {
            // The cache is tied to the component's lifetime and released only here.
            avatarCache?.Dispose();
        }
    }
}
