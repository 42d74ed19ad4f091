using System;
using System.Threading;
using System.Threading.Tasks;

namespace BridaDor
{
    /// <summary>
    /// Facade over IVoiceEngine. Auto-picks an implementation if one exists.
    /// Backed by <see cref="BridaDorHttpClient"/> through HttpVoiceEngine.
    /// You can set BridaDorEngine.Instance to another engine and it will be used.
    /// </summary>
    public static class BridaDorEngine
    {
        private static IVoiceEngine _engine;

        /// <summary>
        /// Lazy reference; tries BridaDor.HttpVoiceEngine → BridaDor.RvoiceEngine → NullVoiceEngine.
        /// You can override by assigning BridaDorEngine.Instance manually.
        /// </summary>
        public static IVoiceEngine Instance
        {
            get
            {
                // Once resolved, the engine is cached; a NullVoiceEngine stays cached until
                // Instance is reassigned.
                if (_engine != null) return _engine;

                // Soft-bind to whichever engine type is present
                _engine =
                    TryCreate("BridaDor.HttpVoiceEngine") ??
                    TryCreate("BridaDor.RvoiceEngine") ??
                    new NullVoiceEngine();

                return _engine;
            }
            set => _engine = value;
        }

        private static IVoiceEngine TryCreate(string fullTypeName)
        {
            // Type.GetType with a name not qualified by assembly only searches the calling
            // assembly and mscorlib, so engines in other assemblies resolve to null.
            var t = Type.GetType(fullTypeName);
            if (t == null) return null;
            if (!typeof(IVoiceEngine).IsAssignableFrom(t)) return null;
            // Requires a public parameterless constructor; any construction failure falls through
            // to the next candidate.
            try { return (IVoiceEngine)Activator.CreateInstance(t); }
            catch { return null; }
        }

        // -------- Public surface area, backed by the selected engine --------

        /// <summary>Returns raw JSON of voices from RV.</summary>
        public static Task<string> ListVoicesJsonAsync(int timeoutMs = 30000, CancellationToken ct = default)
            => Instance.ListVoicesJsonAsync(timeoutMs, ct);

        /// <summary>
        /// Synthesize text → MP3 at outputPath using RV.
        /// rvVoiceId must be the materialized RV id, e.g. "rv.en-US.male.byte"
        /// </summary>
        public static Task SynthesizeAsync(
            string text,
            string rvVoiceId,
            string outputPath,
            string rate = "+0%",
            string pitch = "+0Hz",
            string style = null,
            int timeoutMs = 120000,
            CancellationToken ct = default)
            => Instance.SynthesizeAsync(text, rvVoiceId, outputPath, rate, pitch, style, timeoutMs, ct);

        // -------- Null engine (returns errors if nothing is bound) --------

        /// <summary>Safety net if neither provider exists.</summary>
        private sealed class NullVoiceEngine : IVoiceEngine
        {
            /// <summary>
            /// Failures come back as faulted tasks rather than synchronous throws, so callers see
            /// them when awaiting.
            /// </summary>
            public Task<string> ListVoicesJsonAsync(int timeoutMs = 30000, CancellationToken ct = default)
                => Task.FromException<string>(new NotImplementedException("No voice engine found."));

            public Task SynthesizeAsync(string text, string voice, string outputPath,
                                        string rate = "+0%", string pitch = "+0Hz",
                                        string style = null,
                                        int timeoutMs = 120000, CancellationToken ct = default)
                => Task.FromException(new NotImplementedException("No voice engine found."));
        }
    }
}
