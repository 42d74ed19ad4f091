using System.Threading;
using System.Threading.Tasks;

namespace BridaDor
{
    /// <summary>Thin adapter; delegates to BridaDorEngine.</summary>
    public static class BridaDorAdapter
    {
        public static async Task<string> ListVoicesJsonAsync(int timeoutMs = 30000, CancellationToken ct = default)
        {
            // Goes through BridaDorEngine.Instance, so any engine assigned there is used instead
            // of the HTTP client.
            return await BridaDorEngine.ListVoicesJsonAsync(timeoutMs, ct);
        }

        /// <summary>
        /// Parameter order and defaults mirror BridaDorEngine.SynthesizeAsync; outPath is
        /// forwarded as the engine's outputPath.
        /// </summary>
        public static async Task SynthesizeAsync(
            string text,
            string voice,
            string outPath,
            string rate = "+0%",
            string pitch = "+0Hz",
            string style = null,
            int timeoutMs = 120000,
            CancellationToken ct = default)
        {
            await BridaDorEngine.SynthesizeAsync(
                text, voice, outPath, rate, pitch, style, timeoutMs, ct);
        }
    }
}
