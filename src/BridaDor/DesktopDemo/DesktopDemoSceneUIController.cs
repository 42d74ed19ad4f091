/*
 * Shows a filterable grid of voice characters with a language, country and gender filter, built on
 * a UI Toolkit document. Awake makes sure the document, panel settings, preview player and
 * safe-area helper exist, and OnEnable then swaps the scene's ScrollView for a virtualized
 * ListView and starts the asynchronous data load. Each loaded language feeds allCharacters, which
 * RefreshList filters and chunks into rowModel, one inner list per ListView row. Geometry and
 * safe-area changes go through ScheduleReflow, which collapses them into a single rebuild. Cards
 * are pooled inside rows, so binding must detach old click handlers and cancel pending avatar
 * loads before reuse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BridaDor.Demo;
using UnityEngine;
using UnityEngine.UIElements;

namespace BridaDor.DesktopDemo
{
    /// <summary>
    /// Drives the character grid; the layout object's column count decides both how many cards a
    /// row element holds and how characters are chunked into rows.
    /// </summary>
    public class DesktopDemoSceneUIController : MonoBehaviour
    {
        private DropdownField languageDropdown;
        private DropdownField countryDropdown;
        private DropdownField genderDropdown;
        private Button clearButton;
        private ListView listView;

        /// <summary>
        /// Current language filter, where null means "All"; it starts as English so the first load
        /// fetches only that language.
        /// </summary>
        private string currentLanguage = "en";
        /// <summary>
        /// Stays null until the first load finishes, and UpdateLoadingLabel reads null as "still
        /// loading"; after a load or a failure it is always a list, possibly empty.
        /// </summary>
        private List<DemoSceneManager.CharacterData> allCharacters;
        private List<DemoSceneManager.CharacterData> filteredCharacters = new List<DemoSceneManager.CharacterData>();
        /// <summary>
        /// One entry per ListView row, each holding up to layout.Columns characters; it is rebuilt
        /// in place and serves as the ListView's items source.
        /// </summary>
        private List<List<DemoSceneManager.CharacterData>> rowModel = new List<List<DemoSceneManager.CharacterData>>();
        private SafeAreaUtility.Padding safePadding;
        private ResponsiveLayout layout = new ResponsiveLayout();
        /// <summary>
        /// Set while a reflow callback is pending, so repeated geometry or safe-area events within
        /// one tick produce a single RefreshList.
        /// </summary>
        private bool reflowScheduled;

        private VisualElement root;
        private UIDocument doc;
        private AvatarCache avatarCache;
        private DesktopAudioPreviewPlayer previewPlayer;
        /// <summary>
        /// Static, so one grey placeholder is shared by every card and every instance of this
        /// controller.
        /// </summary>
        private static Texture2D placeholderTex;
        private HashSet<string> availableLanguages;
        private Label loadingLabel;

        // Per-card element refs; bound to ListView items
        private class CardRefs
        {
            public VisualElement root;
            public Image avatar;
            public Label name;
            public Button playBtn;
            /// <summary>
            /// Cancels the avatar load started for this card's current character when the card is
            /// rebound or unbound.
            /// </summary>
            public CancellationTokenSource cts;
            /// <summary>
            /// Kept so the exact delegate can be removed from the button's clicked event later.
            /// </summary>
            public Action playHandler;
        }

        private void Awake()
        {
            // Reuses a UIDocument already on the object and adds one otherwise; Awake runs before
            // OnEnable, which reads doc.
            doc = gameObject.GetComponent<UIDocument>();
            if (doc == null)
            {
                doc = gameObject.AddComponent<UIDocument>();
            }

            doc.visualTreeAsset = Resources.Load<VisualTreeAsset>("UI/DemoSceneUI");
            if (doc.panelSettings == null)
            {
                var panel = Resources.Load<PanelSettings>("UI/PanelSettings");
                if (panel == null)
                {
                    // Fallback panel scaling from a 1920x1080 reference, with match 0.5 blending
                    // width and height equally.
                    panel = ScriptableObject.CreateInstance<PanelSettings>();
                    panel.scaleMode = PanelScaleMode.ScaleWithScreenSize;
                    panel.referenceResolution = new Vector2Int(1920, 1080);
                    panel.match = 0.5f;
                }
                doc.panelSettings = panel;
            }

            // Reuses a scene-wide preview player or creates one, so the play buttons have a
            // target.
            previewPlayer = FindFirstObjectByType<DesktopAudioPreviewPlayer>();
            if (previewPlayer == null)
            {
                var go = new GameObject("DesktopAudioPreviewPlayer");
                previewPlayer = go.AddComponent<DesktopAudioPreviewPlayer>();
            }

            // Only checks that a safe-area helper exists; the controller then uses its static API
            // and event.
            if (FindFirstObjectByType<SafeAreaUtility>() == null)
            {
                var util = new GameObject("SafeAreaUtility");
                util.AddComponent<SafeAreaUtility>();
            }
        }

        private void OnEnable()
        {
            root = doc.rootVisualElement;

            languageDropdown = root.Q<DropdownField>("languageDropdown");
            countryDropdown = root.Q<DropdownField>("countryDropdown");
            genderDropdown = root.Q<DropdownField>("genderDropdown");
            clearButton = root.Q<Button>("clearButton");

            languageDropdown?.AddToClassList("filter-control");
            countryDropdown?.AddToClassList("filter-control");
            genderDropdown?.AddToClassList("filter-control");

            // Replace the placeholder ScrollView with a virtualized ListView
            var scroll = root.Q<ScrollView>("characterScroll");
            // Without a ScrollView named characterScroll the list is added straight to the root.
            var parent = scroll != null ? scroll.parent : root;
            if (scroll != null)
            {
                scroll.RemoveFromHierarchy();
            }
            listView = new ListView();
            listView.name = "characterList";
            listView.AddToClassList("character-scroll");
            listView.style.flexGrow = 1f;
            listView.selectionType = SelectionType.None;
            listView.showAlternatingRowBackgrounds = AlternatingRowBackground.None;
            listView.focusable = false;
            // Fixed-height virtualization fits here because every row of cards shares one height,
            // set from layout.FixedItemHeight in RefreshList.
            listView.virtualizationMethod = CollectionVirtualizationMethod.FixedHeight;
            parent.Add(listView);

            // Covers the whole root through absolute positioning with zero offsets;
            // UpdateLoadingLabel later changes its text or hides it.
            loadingLabel = new Label("Loading voices…");
            loadingLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
            loadingLabel.style.color = Color.white;
            loadingLabel.style.position = Position.Absolute;
            loadingLabel.style.left = 0f;
            loadingLabel.style.right = 0f;
            loadingLabel.style.top = 0f;
            loadingLabel.style.bottom = 0f;
            loadingLabel.style.fontSize = 16f;
            root.Add(loadingLabel);

            // Not awaited: loading goes on in the background while the rest of OnEnable wires up
            // the list and layout.
            InitLanguagesAndDataAsync();

            // Created only once and kept across disable and enable, then disposed in OnDestroy.
            avatarCache ??= new AvatarCache(48);
            EnsurePlaceholder();

            listView.makeItem = MakeRowItem;
            listView.bindItem = BindRowItem;
            listView.unbindItem = UnbindRowItem;

            SafeAreaUtility.SafeAreaChanged += OnSafeAreaChanged;
            safePadding = SafeAreaUtility.GetSafeAreaPadding();
            // Pads the root by the current safe area; OnSafeAreaChanged repeats this whenever the
            // area changes.
            SafeAreaUtility.Apply(root, safePadding);

            root.RegisterCallback<GeometryChangedEvent>(OnGeometryChanged);

            ScheduleReflow();
        }

        private async Task InitLanguagesAndDataAsync()
        {
            try
            {
                // Populate the language dropdown, falling back to English if the codes cannot be loaded.
                try
                {
                    // Loader failure falls back to a case-insensitive set holding only "en".
                    availableLanguages = await DesktopDemoDataLoader.LoadLanguageCodesAsync();
                }
                catch
                {
                    availableLanguages = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "en" };
                }
                if (languageDropdown != null)
                {
                    PopulateLanguageDropdown(availableLanguages);
                    // Selects the current language, or index 0 ("All") when it is missing from the
                    // choices.
                    SetLanguageDropdown(currentLanguage);
                }

                // Load only the current language's characters
                await ReloadLanguageAsync(currentLanguage);

                if (languageDropdown != null)
                {
                    // Registered only after the first load, so the index assignments made while
                    // populating the dropdowns do not reach these handlers.
                    languageDropdown.RegisterValueChangedCallback(evt => OnLanguageChanged(evt.newValue));
                }
                if (countryDropdown != null)
                {
                    countryDropdown.RegisterValueChangedCallback(_ => RefreshList());
                }
                if (genderDropdown != null)
                {
                    genderDropdown.RegisterValueChangedCallback(_ => RefreshList());
                }
                if (clearButton != null)
                {
                    clearButton.clicked += ClearFilters;
                }
            }
            catch (Exception e)
            {
                Debug.LogError("DesktopDemo: initialization failed: " + e.Message);
                // Keeps allCharacters non-null after a failure, so the label shows "No voices
                // found" rather than staying on "Loading".
                allCharacters ??= new List<DemoSceneManager.CharacterData>();
            }
            finally
            {
                UpdateLoadingLabel();
            }
        }

        /// <summary>
        /// Builds the choices as "All" then the sorted codes, with "en" put first among them if
        /// absent; for example {"fr","de"} gives All, en, de, fr.
        /// </summary>
        private void PopulateLanguageDropdown(HashSet<string> langs)
        {
            if (languageDropdown == null) return;
            var choices = new List<string> { "All" };
            if (langs != null && langs.Count > 0)
            {
                var ordered = langs.OrderBy(s => s).ToList();
                // Ensure "en" is always offered
                if (!ordered.Contains("en"))
                {
                    // The list check is case-sensitive, so only an exact "en" counts as present.
                    ordered.Insert(0, "en");
                }
                choices.AddRange(ordered);
            }
            else
            {
                choices.Add("en");
            }
            languageDropdown.choices = choices;
        }

        private void SetLanguageDropdown(string lang)
        {
            if (languageDropdown == null || languageDropdown.choices == null || languageDropdown.choices.Count == 0) return;
            // A null language, meaning "All", maps to index 0, and so does an unknown one through
            // the check below.
            int idx = lang == null ? 0 : languageDropdown.choices.IndexOf(lang);
            if (idx < 0) idx = 0;
            languageDropdown.index = idx;
        }

        private async Task OnLanguageChanged(string newLang)
        {
            // "All" in any casing becomes null, the value that MatchesFilters treats as no
            // language filter.
            var normalized = string.Equals(newLang, "All", StringComparison.OrdinalIgnoreCase) ? null : newLang;
            // Re-selecting the active language only refilters; for example "EN" while on "en"
            // skips the reload.
            if ((normalized == null && currentLanguage == null) || (!string.IsNullOrEmpty(normalized) && string.Equals(normalized, currentLanguage, StringComparison.OrdinalIgnoreCase)))
            {
                RefreshList();
                return;
            }
            currentLanguage = normalized;
            await ReloadLanguageAsync(currentLanguage);
        }

        private async Task ReloadLanguageAsync(string lang)
        {
            try
            {
                var loaded = await DesktopDemoDataLoader.LoadCharactersAsync(lang);
                // A load for a language that has since been replaced leaves the newer one's data.
                if (lang != currentLanguage) return;
                allCharacters = loaded ?? new List<DemoSceneManager.CharacterData>();
            }
            catch (Exception e)
            {
                Debug.LogError($"DesktopDemo: failed to load data for language '{lang}': {e.Message}");
                allCharacters = new List<DemoSceneManager.CharacterData>();
            }
            // Country and gender choices come from the newly loaded set and reset to "All", so a
            // stale value from another language cannot hide every row.
            PopulateNonLanguageFilters();
            RefreshList();
            UpdateLoadingLabel();
        }

        private void UpdateLoadingLabel()
        {
            if (loadingLabel == null) return;
            // Three states: null is still loading, empty shows a message, and any data hides the
            // label.
            if (allCharacters == null)
            {
                loadingLabel.text = "Loading voices…";
                loadingLabel.style.display = DisplayStyle.Flex;
                return;
            }
            if (allCharacters.Count == 0)
            {
                loadingLabel.text = "No voices found for this language.";
                loadingLabel.style.display = DisplayStyle.Flex;
                return;
            }
            loadingLabel.style.display = DisplayStyle.None;
        }

        private void PopulateNonLanguageFilters()
        {
            // Strictly derive from loaded per-language dataset
            var countries = new List<string>(new HashSet<string>(allCharacters.Select(c => c.Country)).OrderBy(s => s));
            var genders = new List<string>(new HashSet<string>(allCharacters.Select(c => c.Gender)).OrderBy(s => s));
            countries.Insert(0, "All");
            genders.Insert(0, "All");
            countryDropdown.choices = countries;
            genderDropdown.choices = genders;
            countryDropdown.index = 0;
            genderDropdown.index = 0;
        }

        private void EnsurePlaceholder()
        {
            if (placeholderTex != null) return;
            // A 64x64 opaque mid-grey texture; Apply uploads the filled pixels so the image can be
            // drawn.
            placeholderTex = new Texture2D(64, 64);
            var pixels = new Color32[64 * 64];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = new Color32(128, 128, 128, 255);
            }
            placeholderTex.SetPixels32(pixels);
            placeholderTex.Apply();
        }

        private void RefreshList()
        {
            if (allCharacters == null || allCharacters.Count == 0)
            {
                // Clear rows to avoid stale items when refreshing geometry/safe-area changes
                listView.itemsSource = null;
                listView.Rebuild();
                return;
            }
            // Refilters the whole set and then rebuilds every row, because the column count may
            // also have changed.
            filteredCharacters = allCharacters.Where(MatchesFilters).ToList();
            BuildRowModel();
            listView.itemsSource = rowModel;
            // Row height is set on each refresh since the layout is recalculated inside
            // BuildRowModel.
            listView.fixedItemHeight = layout.FixedItemHeight;
            listView.Rebuild();
        }

        private bool MatchesFilters(DemoSceneManager.CharacterData c)
        {
            bool langOk = currentLanguage == null || string.Equals(c.Language, currentLanguage, StringComparison.OrdinalIgnoreCase);
            // Index 0 ("All") and -1 (no selection) both let every country through, and gender
            // below works the same way.
            bool countryOk = countryDropdown.index <= 0 || c.Country == countryDropdown.value;
            bool genderOk = genderDropdown.index <= 0 || c.Gender == genderDropdown.value;
            return langOk && countryOk && genderOk;
        }

        /// <summary>
        /// Splits filteredCharacters into rows of layout.Columns; for example 7 characters in 3
        /// columns give rows of 3, 3 and 1.
        /// </summary>
        private void BuildRowModel()
        {
            rowModel.Clear();
            RecalculateLayout();
            // The capacity is only a sizing hint, and row.Count is what ends each row.
            var row = new List<DemoSceneManager.CharacterData>(layout.Columns);
            foreach (var c in filteredCharacters)
            {
                row.Add(c);
                if (row.Count == layout.Columns)
                {
                    rowModel.Add(row);
                    row = new List<DemoSceneManager.CharacterData>(layout.Columns);
                }
            }
            // Keeps the last, partly filled row; BindRowItem hides the empty slots in it.
            if (row.Count > 0)
            {
                rowModel.Add(row);
            }
        }

        private void RecalculateLayout()
        {
            // Uses the root's current content size, so the results depend on geometry that has
            // already been laid out; it already excludes the safe-area padding.
            var r = root.contentRect;
            layout.Calculate(r.width, r.height, default(SafeAreaUtility.Padding));
        }

        private void ScheduleReflow()
        {
            if (reflowScheduled) return;
            reflowScheduled = true;
            // Runs on the panel's scheduler, so several triggers within one frame lead to one
            // refresh after layout has settled.
            root.schedule.Execute(() =>
            {
                // Cleared before the refresh, so a geometry change caused by the rebuild can
                // schedule another reflow.
                reflowScheduled = false;
                RefreshList();
            });
        }

        private void OnGeometryChanged(GeometryChangedEvent evt)
        {
            ScheduleReflow();
        }

        private void OnSafeAreaChanged(SafeAreaUtility.Padding pad)
        {
            safePadding = pad;
            SafeAreaUtility.Apply(root, safePadding);
            ScheduleReflow();
        }

        // ---- ListView virtualization callbacks ----

        private VisualElement MakeRowItem()
        {
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.focusable = false;
            // The number of card slots is fixed when the row element is made, using the column
            // count at that moment.
            var slots = new CardRefs[layout.Columns];
            for (int i = 0; i < layout.Columns; i++)
            {
                slots[i] = CreateCard();
                row.Add(slots[i].root);
            }
            // The slot array goes in userData so bind and unbind can reach the cards without
            // querying the tree.
            row.userData = slots;
            return row;
        }

        private CardRefs CreateCard()
        {
            var card = new VisualElement();
            card.AddToClassList("character-card");

            var imageWrap = new VisualElement();
            imageWrap.AddToClassList("character-image-wrap");
            var image = new Image { image = placeholderTex };
            image.AddToClassList("character-image");
            // ScaleAndCrop fills the image box and crops overflow instead of letterboxing
            // non-square avatars.
            image.scaleMode = ScaleMode.ScaleAndCrop;
            imageWrap.Add(image);
            card.Add(imageWrap);

            var name = new Label();
            name.AddToClassList("character-name");
            // Names stay on one line and long ones end with an ellipsis, so every card keeps the
            // same height.
            name.style.whiteSpace = WhiteSpace.NoWrap;
            name.style.overflow = Overflow.Hidden;
            name.style.textOverflow = TextOverflow.Ellipsis;
            card.Add(name);

            var footer = new VisualElement();
            footer.AddToClassList("card-footer");
            var playBtn = new Button { text = "Play Sample" };
            playBtn.AddToClassList("button");
            footer.Add(playBtn);
            card.Add(footer);

            return new CardRefs
            {
                root = card,
                avatar = image,
                name = name,
                playBtn = playBtn
            };
        }

        /// <summary>
        /// Sizes every slot from the current layout, then fills slots that have data and hides the
        /// rest; a 3-column row holding one character shows slot 0 and hides slots 1 and 2.
        /// </summary>
        private void BindRowItem(VisualElement element, int index)
        {
            var slots = (CardRefs[])element.userData;
            var rowData = rowModel[index];
            for (int i = 0; i < slots.Length; i++)
            {
                var refs = slots[i];
                refs.root.style.width = layout.CardWidth;
                refs.root.style.height = layout.CardHeight;
                // The last column gets no right margin, so the row's gaps fall only between cards.
                refs.root.style.marginRight = i == layout.Columns - 1 ? 0f : ResponsiveLayout.GAP;
                refs.root.style.marginBottom = ResponsiveLayout.GAP;
                refs.name.style.fontSize = layout.NameFontSize;
                refs.playBtn.style.fontSize = layout.ButtonFontSize;

                if (i < rowData.Count)
                {
                    var data = rowData[i];
                    refs.root.style.display = DisplayStyle.Flex;
                    refs.name.text = data.DisplayName;

                    // Pooled cards are reused, so the old handler must go or one click would play
                    // several voices.
                    if (refs.playHandler != null)
                    {
                        refs.playBtn.clicked -= refs.playHandler;
                    }
                    // Captures this binding's data, so the button plays the voice of the character
                    // now shown.
                    refs.playHandler = () => previewPlayer?.PlayPreview(data.VoiceId);
                    refs.playBtn.clicked += refs.playHandler;

                    // Cancels any load for the card's previous character before starting a new
                    // one, and shows the placeholder until the new texture arrives.
                    refs.cts?.Cancel();
                    refs.cts = new CancellationTokenSource();
                    refs.avatar.image = placeholderTex;
                    // Fire-and-forget; the token is what ties the result to this binding.
                    LoadAvatarAsync(refs, data.VoiceId, refs.cts.Token);
                }
                else
                {
                    // Empty slots in a short last row are hidden and stripped of handler and
                    // pending load.
                    refs.root.style.display = DisplayStyle.None;
                    if (refs.playHandler != null)
                    {
                        refs.playBtn.clicked -= refs.playHandler;
                    }
                    refs.playHandler = null;
                    refs.cts?.Cancel();
                    refs.avatar.image = placeholderTex;
                }
            }
        }

        /// <summary>
        /// Releases every slot when its row scrolls out: no click handler, no pending load,
        /// placeholder shown.
        /// </summary>
        private void UnbindRowItem(VisualElement element, int index)
        {
            var slots = (CardRefs[])element.userData;
            foreach (var refs in slots)
            {
                if (refs.playHandler != null)
                {
                    refs.playBtn.clicked -= refs.playHandler;
                }
                refs.playHandler = null;
                refs.cts?.Cancel();
                refs.avatar.image = placeholderTex;
            }
        }

        /// <summary>
        /// Sets the texture only when the cache returns one and the binding has not been cancelled
        /// meanwhile, so a late result cannot land on a reused card.
        /// </summary>
        private async Task LoadAvatarAsync(CardRefs refs, string voiceId, CancellationToken ct)
        {
            try
            {
                var tex = await avatarCache.GetAsync(voiceId, ct);
                if (tex != null && !ct.IsCancellationRequested)
                {
                    refs.avatar.image = tex;
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        private void ClearFilters()
        {
            // Records before the reset whether a language was active, since only then does the
            // data set need reloading rather than refiltering.
            bool languageChanged = currentLanguage != null;
            languageDropdown.index = 0;
            currentLanguage = null;
            countryDropdown.index = 0;
            genderDropdown.index = 0;
            if (languageChanged)
            {
                // Starts the reload without awaiting it; it refreshes the list and label when it
                // completes.
                ReloadLanguageAsync(currentLanguage);
            }
            else
            {
                RefreshList();
            }
        }

        /// <summary>
        /// Undoes OnEnable's wiring: the list and label leave the tree, and the clear button,
        /// geometry and safe-area handlers are removed.
        /// </summary>
        private void OnDisable()
        {
            if (listView != null)
            {
                // Drops the data source so the list does not bind rows while disabled, and the
                // list, since OnEnable sets up a new one.
                listView.itemsSource = null;
                listView.RemoveFromHierarchy();
            }
            loadingLabel?.RemoveFromHierarchy();
            if (clearButton != null)
            {
                // Matches the subscription made in InitLanguagesAndDataAsync.
                clearButton.clicked -= ClearFilters;
            }
            if (root != null)
            {
                root.UnregisterCallback<GeometryChangedEvent>(OnGeometryChanged);
            }
            SafeAreaUtility.SafeAreaChanged -= OnSafeAreaChanged;
        }

        private void OnDestroy()
        {
            // Disposed only here, because the cache is reused across disable and enable cycles.
            avatarCache?.Dispose();
        }
    }
}
