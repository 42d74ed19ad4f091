namespace BridaDor.Demo
{
    /// <summary>Display names for the demo cards.</summary>
    public static class RvDemoNameRegistry
    {
        /// <summary>
        /// shortName when set; else the persona of rv.&lt;locale&gt;.&lt;gender&gt;.&lt;persona&gt; with its first
        /// letter upper-cased; else "&lt;locale&gt; &lt;gender&gt;".
        /// </summary>
        public static string GetOrFallback(string voiceId, string locale, string gender, string shortName)
        {
            if (!string.IsNullOrWhiteSpace(shortName)) return shortName;

            var parts = (voiceId ?? string.Empty).Split('.');
            if (parts.Length >= 4 && parts[0] == "rv" && !string.IsNullOrWhiteSpace(parts[3]))
            {
                return char.ToUpperInvariant(parts[3][0]) + parts[3].Substring(1);
            }
            return $"{locale} {gender}";
        }
    }
}
