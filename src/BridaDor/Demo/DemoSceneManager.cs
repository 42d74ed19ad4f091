/*
 * Builds the list of selectable demo characters from files under Unity's StreamingAssets folder
 * and stores it on the component when it wakes. Voice entries come from a catalog JSON and are
 * kept only when their id starts with "rv.". Each one gets locale parts, a name and a preview
 * sentence from per-locale sample text files, and is then kept only if a matching avatar image
 * exists. When the catalog yields no such characters, is missing or cannot be read, characters are
 * derived from avatar file names instead, and if there are none of those either, two built-in mock
 * characters are returned. All helpers are static and share no state beyond the StreamingAssets
 * paths, so LoadCharacterData can also be called without an instance.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BridaDor.Demo
{
    /// <summary>
    /// Manages the demo scene and provides character data from local JSON
    /// </summary>
    public class DemoSceneManager : MonoBehaviour
    {
        /// <summary>
        /// Starts as an empty list so readers see a non-null value before Awake replaces it with
        /// the loaded data.
        /// </summary>
        [Header("Runtime Data (populated on Awake)")]
        public List<CharacterData> Characters = new List<CharacterData>();

        /// <summary>
        /// Catalog file read from the root of StreamingAssets; the same name appears in the log
        /// messages below.
        /// </summary>
        private const string VoicesFileName = "RvVoices.json";
        /// <summary>
        /// Subfolder of StreamingAssets holding one JSON array of strings per locale or language,
        /// such as fr-CA.json or fr.json.
        /// </summary>
        private const string SampleTextsFolder = "SampleTexts";

        /// <summary>
        /// Unity calls Awake once when the component loads, so the catalog and avatar folder are
        /// read then and not again unless LoadCharacterData is called directly.
        /// </summary>
        private void Awake()
        {
            Characters = LoadCharacterData();
        }

        /// <summary>
        /// Each path returns a non-empty list, because every fallback chain ends in the two mock
        /// characters.
        /// </summary>
        public static List<CharacterData> LoadCharacterData()
        {
            var list = new List<CharacterData>();
            // LoadRvVoices throws FileNotFoundException when this file is absent, and the first
            // catch below turns that into the avatar-only or mock fallback.
            var voicesPath = Path.Combine(Application.streamingAssetsPath, VoicesFileName);

            try
            {
                var voices = LoadRvVoices(voicesPath);
                foreach (var v in voices)
                {
                    // Null entries and blank ids are skipped, and the prefix check is
                    // case-sensitive, so an id like "RV.x" is dropped too.
                    if (v == null || string.IsNullOrWhiteSpace(v.id)) continue;
                    if (!v.id.StartsWith("rv.")) continue; // only rv.* voices

                    // A blank locale falls back to en and US, so such a voice gets Language en,
                    // Country US and Locale en-US.
                    var (language, country) = SplitLocale(v.locale);
                    var gender = string.IsNullOrWhiteSpace(v.gender) ? "unknown" : v.gender;

                    // ShortName prefers name, then displayName, and stays null when both are
                    // blank; DisplayName later resolves from it.
                    list.Add(new CharacterData
                    {
                        VoiceId = v.id,
                        Locale = NormalizeLocale(v.locale),
                        Language = language,
                        Country = country,
                        Gender = gender,
                        ShortName = !string.IsNullOrWhiteSpace(v.name)
                                    ? v.name
                                    : (!string.IsNullOrWhiteSpace(v.displayName) ? v.displayName : null),
                        SampleText = LoadSampleTextWithFallback(v.locale)
                    });
                }

                // Restrict to characters that have avatar images available
                var withAvatars = list
                    .Where(c => HasAvatar(c.VoiceId))
                    .ToList();

                // Only logs when at least one catalog voice lacked an image; for example, 10
                // voices with 7 avatars logs 3 filtered out and 7 shown.
                if (withAvatars.Count < list.Count)
                {
                    Debug.Log($"DemoSceneManager: filtered out {list.Count - withAvatars.Count} voices without avatars; showing {withAvatars.Count} with avatars.");
                }

                // Reached when the catalog parsed but gave no rv.* voice with an avatar, which
                // includes an empty catalog.
                if (withAvatars.Count == 0)
                {
                    // Fallback: try building from avatar images only
                    var fromAvatars = CreateFromAvatars();
                    // Avatar-derived characters replace the catalog result entirely rather than
                    // being merged with it.
                    if (fromAvatars.Count > 0)
                    {
                        Debug.LogWarning("DemoSceneManager: No matching avatars for voices; showing characters from imported avatars only.");
                        return fromAvatars;
                    }

                    Debug.LogWarning("DemoSceneManager: RvVoices.json loaded, but no avatars found. Using mock voices.");
                    // withAvatars is empty here, so the result is exactly the two mock characters.
                    withAvatars.AddRange(CreateMockData());
                }

                return withAvatars;
            }
            catch (FileNotFoundException)
            {
                // Prefer avatars-only when voices file isn't provided
                var fromAvatars = CreateFromAvatars();
                if (fromAvatars.Count > 0)
                {
                    Debug.LogWarning("DemoSceneManager: RvVoices.json not found. Showing characters from imported avatars only.\nPlace a voices file at Assets/StreamingAssets/RvVoices.json (shape: { \"voices\": [...] } or a plain array) to see full names and metadata. This file can be obtained by exporting your voice catalog from your service and saving it into StreamingAssets.");
                    return fromAvatars;
                }
                // Show helpful guidance and fall back to mock data
                Debug.LogWarning("DemoSceneManager: RvVoices.json not found and no avatars present. Using mock voices.\nTo get voices: export your voice list to Assets/StreamingAssets/RvVoices.json.");
                // list is still empty because LoadRvVoices threw before the loop, so only the mock
                // characters are returned.
                list.AddRange(CreateMockData());
                return list;
            }
            catch (Exception ex)
            {
                // Any other failure, such as unreadable JSON rethrown by LoadRvVoices or an IO
                // error, is logged as an error and takes the same avatar-then-mock fallback.
                Debug.LogError($"DemoSceneManager: failed to read RvVoices.json: {ex.Message}\nIf the file is missing, create Assets/StreamingAssets/RvVoices.json with your voice catalog. Expected shape: {{ \"voices\": [...] }} or a JSON array of voices.");
                var fromAvatars = CreateFromAvatars();
                if (fromAvatars.Count > 0)
                {
                    return fromAvatars;
                }
                list.AddRange(CreateMockData());
                return list;
            }
        }

        // Minimal voice entity only for reading the catalog file
        [Serializable]
        private class RvVoice
        {
            /// <summary>
            /// Field names must match the catalog's JSON keys exactly, since JsonUtility maps
            /// public fields by name and ignores keys it has no field for.
            /// </summary>
            public string id;
            public string locale;
            public string gender;
            public string name;         // preferred short name (e.g., "Ayla")
            public string displayName;  // fallback display name
        }

        [Serializable]
        private class RvVoicesResponse
        {
            /// <summary>
            /// Stays null when the object form has no voices key, which sends LoadRvVoices on to
            /// its array-form attempt.
            /// </summary>
            public List<RvVoice> voices;
        }


        /// <summary>
        /// Returns the catalog entries deduplicated by id, or an empty list when neither form
        /// yields voices, and throws FileNotFoundException for a missing file.
        /// </summary>
        private static List<RvVoice> LoadRvVoices(string path)
        {
            string json = null;
            if (File.Exists(path))
            {
                json = File.ReadAllText(path);
            }
            else
            {
                throw new FileNotFoundException(path);
            }

            // Accept either { "voices": [...] } or an array format [ {id:..}, ... ]
            Exception firstError = null;
            try
            {
                // Object form. A plain array, or an object without voices, gives no usable list
                // here and falls through to the second attempt, and any exception is kept to be
                // rethrown later.
                var wrapper = JsonUtility.FromJson<RvVoicesResponse>(json);
                if (wrapper?.voices != null && wrapper.voices.Count > 0)
                    return Dedup(wrapper.voices);
            }
            catch (Exception ex) { firstError = ex; }

            try
            {
                // Array form: a file holding [ {...}, ... ] is wrapped as {"voices":[...]} so
                // JsonUtility, which only reads objects, can parse it.
                var arrayWrapped = "{\"voices\":" + json + "}";
                var wrapper = JsonUtility.FromJson<RvVoicesResponse>(arrayWrapped);
                if (wrapper?.voices != null)
                    return Dedup(wrapper.voices);
            }
            // Neither form could be read: the file is malformed, which LoadCharacterData reports.
            catch { if (firstError != null) throw firstError; }

            // Reached when the second attempt gives null voices, or throws after a first attempt
            // that did not throw; either way the catalog contributes no voices.
            return new List<RvVoice>();
        }

        /// <summary>
        /// Keeps the first entry of each case-insensitive id in original order, so rv.A followed by
        /// rv.a keeps rv.A. Null entries and null ids share the empty key, so at most one of them
        /// survives, and LoadCharacterData then skips it.
        /// </summary>
        private static List<RvVoice> Dedup(List<RvVoice> list)
        {
            if (list == null) return new List<RvVoice>();
            return list
                .GroupBy(v => (v?.id ?? string.Empty).ToLowerInvariant())
                .Select(g => g.First())
                .ToList();
        }

        /// <summary>
        /// Only the first two hyphen-separated parts are used: "fr-ca" gives (fr, CA), "en" gives
        /// (en, empty), "zh-Hant-TW" gives (zh, HANT), and blank input gives (en, US).
        /// </summary>
        private static (string language, string country) SplitLocale(string locale)
        {
            if (string.IsNullOrWhiteSpace(locale))
                return ("en", "US");

            var parts = locale.Split('-');
            var lang = parts[0].ToLowerInvariant();
            var country = parts.Length > 1 ? parts[1].ToUpperInvariant() : string.Empty;
            return (lang, country);
        }

        /// <summary>
        /// Rebuilds a canonical tag from SplitLocale, so "FR-ca" becomes "fr-CA", "EN" becomes "en"
        /// and null becomes "en-US".
        /// </summary>
        private static string NormalizeLocale(string locale)
        {
            var (lang, country) = SplitLocale(locale);
            return string.IsNullOrEmpty(country) ? lang : ($"{lang}-{country}");
        }

        /// <summary>
        /// Tries each candidate file in order and returns the first non-blank first element found.
        /// A missing file, bad JSON or an empty or blank first item moves on to the next file, and
        /// the literal sentence is the last resort.
        /// </summary>
        private static string LoadSampleTextWithFallback(string locale)
        {
            var dir = Path.Combine(Application.streamingAssetsPath, SampleTextsFolder);

            // (1) Same locale: fr-CA.json
            var (lang, country) = SplitLocale(locale);
            var sameLocaleFile = Path.Combine(dir, ((string.IsNullOrEmpty(country)) ? lang : (lang + "-" + country)) + ".json");

            // (2) Language only: fr.json
            var langOnlyFile = Path.Combine(dir, lang + ".json");

            // (3) Fallbacks: en-US.json, en.json
            var enUSFile = Path.Combine(dir, "en-US.json");
            var enFile = Path.Combine(dir, "en.json");

            foreach (var file in new[] { sameLocaleFile, langOnlyFile, enUSFile, enFile })
            {
                if (TryReadTextFile(file, out var content))
                {
                    try
                    {
                        // Each file must be a bare JSON array of strings such as ["Bonjour"];
                        // wrapping it lets JsonUtility read it into SampleTextArray.items.
                        var wrapped = "{\"items\":" + content + "}";
                        var arr = JsonUtility.FromJson<SampleTextArray>(wrapped);
                        if (arr?.items != null && arr.items.Length > 0 && !string.IsNullOrWhiteSpace(arr.items[0]))
                            return arr.items[0];
                    }
                    catch { /* ignore and try next */ }
                }
            }

            return "This is a voice preview.";
        }

        /// <summary>
        /// Returns false with null content only when the file does not exist; read errors are not
        /// caught here and propagate out of LoadSampleTextWithFallback to its caller.
        /// </summary>
        private static bool TryReadTextFile(string path, out string content)
        {
            if (File.Exists(path))
            {
                content = File.ReadAllText(path);
                return true;
            }
            content = null;
            return false;
        }

        /// <summary>
        /// Creates mock character data.
        /// </summary>
        private static IEnumerable<CharacterData> CreateMockData()
        {
            // Entries are produced lazily, and callers copy both into a list with AddRange, so
            // each call builds fresh objects.
            yield return new CharacterData
            {
                VoiceId = "rv.en-US.female.eloria",
                Locale = "en-US",
                Language = "en",
                Country = "US",
                Gender = "female",
                ShortName = "Eloria",
                SampleText = "Hello! This is a BridaDor preview."
            };

            yield return new CharacterData
            {
                VoiceId = "rv.en-GB.male.rowan",
                Locale = "en-GB",
                Language = "en",
                Country = "GB",
                Gender = "male",
                ShortName = "Rowan",
                SampleText = "Good day! This is a BridaDor preview."
            };
        }
        
        /// <summary>
        /// Fallback: derive characters from imported avatars in StreamingAssets/Avatars.
        /// Parses filenames like: rv.en-US.female.Eloria.jpg
        /// </summary>
        private static List<CharacterData> CreateFromAvatars()
        {
            var list = new List<CharacterData>();
            try
            {
                var dir = Path.Combine(Application.streamingAssetsPath, "Avatars");
                if (!Directory.Exists(dir)) return list;

                // Supported image extensions
                var files = Directory.GetFiles(dir, "*.jpg")
                    .Concat(Directory.GetFiles(dir, "*.jpeg"))
                    .Concat(Directory.GetFiles(dir, "*.png"))
                    .ToArray();

                // Sorting gives a case-insensitive name order across the three concatenated
                // extension lists, since Directory.GetFiles does not guarantee an order.
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);

                foreach (var file in files)
                {
                    var baseName = Path.GetFileNameWithoutExtension(file);
                    if (string.IsNullOrWhiteSpace(baseName)) continue;
                    // Only files named like catalog voice ids are used, matching the filter in
                    // LoadCharacterData.
                    if (!baseName.StartsWith("rv.")) continue; // only rv.* voices

                    // Expected: rv.<locale>.<gender>.<persona?>
                    var locale = "en-US";
                    var gender = "unknown";
                    string persona = null;
                    try
                    {
                        // For example, rv.en-US.female.Eloria.jpg gives locale en-US, gender
                        // female and persona Eloria. A name with fewer than three parts keeps
                        // en-US and unknown, and parts after the fourth are ignored.
                        var parts = baseName.Split('.'); // ["rv", "en-US", "female", "Eloria"]
                        if (parts.Length >= 3)
                        {
                            locale = NormalizeLocale(parts[1]);
                            gender = parts[2];
                            if (parts.Length >= 4) persona = parts[3];
                        }
                    }
                    catch { /* best-effort parse */ }

                    var (language, country) = SplitLocale(locale);

                    // The whole base name, persona included, becomes VoiceId, so HasAvatar finds
                    // this same file for it.
                    list.Add(new CharacterData
                    {
                        VoiceId = baseName,
                        Locale = locale,
                        Language = language,
                        Country = country,
                        Gender = gender,
                        ShortName = persona, // keep exact persona casing/accents
                        SampleText = LoadSampleTextWithFallback(locale)
                    });
                }
            }
            catch
            {
                // swallow and return whatever we have
            }

            // An exception stops the scan, so this may hold only the files processed before it.
            return list;
        }

        /// <summary>
        /// Looks for an exact id-plus-extension file name, so rv.en-US.female.Eloria matches
        /// rv.en-US.female.Eloria.png but not a file whose name adds or drops the persona part.
        /// </summary>
        private static bool HasAvatar(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return false;
            var dir = Path.Combine(Application.streamingAssetsPath, "Avatars");
            if (!Directory.Exists(dir)) return false;
            var jpg = Path.Combine(dir, id + ".jpg");
            var jpeg = Path.Combine(dir, id + ".jpeg");
            var png = Path.Combine(dir, id + ".png");
            return File.Exists(jpg) || File.Exists(jpeg) || File.Exists(png);
        }

        [Serializable]
        private class SampleTextArray
        {
            /// <summary>
            /// LoadSampleTextWithFallback only reads the first element.
            /// </summary>
            public string[] items;
        }

        [Serializable]
        public class CharacterData
        {
            public string VoiceId;     // e.g., rv.en-US.female
            public string Locale;      // e.g., en-US, fr-CA
            public string Language;    // derived from locale
            public string Country;     // derived from locale
            public string Gender;      // male/female/unknown
            public string ShortName;   // short persona name (e.g., Eloria)
            public string SampleText;  // default preview text
            /// <summary>
            /// A computed property, so Unity and JsonUtility serialization do not store it, and it
            /// is recomputed on every read from the four fields passed in.
            /// </summary>
            public string DisplayName => RvDemoNameRegistry.GetOrFallback(VoiceId, Locale, Gender, ShortName);
        }
    }
}
