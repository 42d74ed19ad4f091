using System.Threading;
using System.Threading.Tasks;

namespace BridaDor
{
    /// <summary>A voice provider behind BridaDorEngine: lists RV voices and synthesizes text to MP3.</summary>
    public interface IVoiceEngine
    {
        Task<string> ListVoicesJsonAsync(int timeoutMs = 30000, CancellationToken ct = default);

        Task SynthesizeAsync(
            string text,
            string voice,
            string outputPath,
            string rate = "+0%",
            string pitch = "+0Hz",
            string style = null,
            int timeoutMs = 120000,
            CancellationToken ct = default);
    }
}
