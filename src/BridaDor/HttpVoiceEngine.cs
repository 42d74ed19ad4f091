using System.Threading;
using System.Threading.Tasks;

namespace BridaDor
{
    /// <summary>Adapter that proxies IVoiceEngine.* calls to BridaDorHttpClient.* statics.</summary>
    public class HttpVoiceEngine : IVoiceEngine
    {
        /// <summary>
        /// Defaults match BridaDorEngine so calls through the interface and direct calls behave
        /// alike.
        /// </summary>
        public Task<string> ListVoicesJsonAsync(int timeoutMs = 30000, CancellationToken ct = default)
            => BridaDorHttpClient.ListVoicesJsonAsync(timeoutMs, ct);

        /// <summary>
        /// The style argument is moved to the end because SynthesizeToFileAsync takes it after the
        /// cancellation token.
        /// </summary>
        public Task SynthesizeAsync(
            string text, string rvVoiceId, string outputPath,
            string rate = "+0%", string pitch = "+0Hz", string style = null,
            int timeoutMs = 120000, CancellationToken ct = default)
            => BridaDorHttpClient.SynthesizeToFileAsync(
                text, rvVoiceId, outputPath, rate, pitch, timeoutMs, ct, style);
    }
}
