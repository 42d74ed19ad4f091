using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BridaDor
{
    /// <summary>Reads the /voices catalogue, { "voices": [...] } or a bare array.</summary>
    public static class BridaDorJson
    {
        [Serializable]
        private class RvVoice
        {
            public string id;
            public string locale;
            public string gender;
        }

        [Serializable]
        private class RvVoicesResponse
        {
            public List<RvVoice> voices;
        }

        /// <summary>
        /// The first rv voice matching locale and gender (ignoring case), else locale, else gender,
        /// else the first rv voice; null for blank or unreadable JSON or when there is no rv voice.
        /// </summary>
        public static string PickRvId(string json, string preferredLocale, string preferredGender)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;

            var rv = ReadVoices(json)
                .Where(v => v != null && v.id != null && v.id.StartsWith("rv."))
                .ToList();
            if (rv.Count == 0) return null;

            bool locale(RvVoice v) => string.Equals(v.locale, preferredLocale, StringComparison.OrdinalIgnoreCase);
            bool gender(RvVoice v) => string.Equals(v.gender, preferredGender, StringComparison.OrdinalIgnoreCase);

            var pick = rv.FirstOrDefault(v => locale(v) && gender(v))
                       ?? rv.FirstOrDefault(locale)
                       ?? rv.FirstOrDefault(gender)
                       ?? rv[0];
            return pick.id;
        }

        private static List<RvVoice> ReadVoices(string json)
        {
            try
            {
                var wrapper = JsonUtility.FromJson<RvVoicesResponse>(json);
                if (wrapper?.voices != null && wrapper.voices.Count > 0) return wrapper.voices;
            }
            catch { }

            try
            {
                // JsonUtility can't read a top-level array, so it is wrapped as the "voices" field.
                var wrapper = JsonUtility.FromJson<RvVoicesResponse>("{\"voices\":" + json + "}");
                if (wrapper?.voices != null) return wrapper.voices;
            }
            catch { }

            return new List<RvVoice>();
        }
    }
}
