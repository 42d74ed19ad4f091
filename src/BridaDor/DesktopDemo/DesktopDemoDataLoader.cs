/*
 * Loads the demo character catalog on a thread-pool thread. It returns either the characters or
 * the set of language codes they use. Each call reads the catalog again through
 * DemoSceneManager.LoadCharacterData, and a null catalog is treated as empty.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BridaDor.Demo;

namespace BridaDor.DesktopDemo
{
    /// <summary>
    /// Thin async wrapper around <see cref="DemoSceneManager.LoadCharacterData"/> for the desktop
    /// preview screen. Runs the load off the main thread.
    /// </summary>
    internal static class DesktopDemoDataLoader
    {
        /// <summary>Loads the character catalog, optionally filtered by language.</summary>
        public static async Task<List<DemoSceneManager.CharacterData>> LoadCharactersAsync(string languageFilter = null)
        {
            // Task.Run moves the whole load and filter off the calling thread; awaiting it resumes
            // on the caller's context.
            return await Task.Run(() =>
            {
                var list = DemoSceneManager.LoadCharacterData() ?? new List<DemoSceneManager.CharacterData>();
                // A null or empty filter returns every character. Otherwise the match ignores
                // case, so a filter of "EN" keeps characters whose Language is "en".
                if (!string.IsNullOrEmpty(languageFilter))
                {
                    list = list.Where(c => string.Equals(c.Language, languageFilter, System.StringComparison.OrdinalIgnoreCase)).ToList();
                }
                return list;
            });
        }

        public static async Task<HashSet<string>> LoadLanguageCodesAsync()
        {
            return await Task.Run(() =>
            {
                // The case-insensitive set stores "en" and "EN" once, keeping the casing seen
                // first.
                var codes = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                foreach (DemoSceneManager.CharacterData c in DemoSceneManager.LoadCharacterData() ?? new List<DemoSceneManager.CharacterData>())
                {
                    if (!string.IsNullOrWhiteSpace(c.Language))
                    {
                        codes.Add(c.Language);
                    }
                }
                // If no character has a usable language, the caller still gets one code, "en".
                if (codes.Count == 0)
                {
                    codes.Add("en");
                }
                return codes;
            });
        }
    }
}
