using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace BridaDor
{
    /// <summary>
    /// Thin API that synthesizes text through BridaDorEngine.
    /// </summary>
    public static class BridaDorAPI
    {
        /// <summary>
        /// Synthesizes text using BridaDor (RV) and returns MP3 bytes.
        /// </summary>
        public static async Task<byte[]> Synthesize(
            string voiceId,
            string text,
            float rate,
            float pitch,
            string style,
            IProgress<float> progress,    // optional (unused)
            CancellationToken ct)
        {
            // Map numeric values to RV placeholders
            string ratePh  = string.Format(CultureInfo.InvariantCulture, "{0:+0.##;-0.##;+0}%", rate);   // e.g. "-15%"
            // A custom numeric format with three sections (positive;negative;zero) forces an
            // explicit sign, so 6 gives "+6Hz", -15 gives "-15Hz" and 0 gives "+0Hz"; fractions
            // keep up to two decimals, e.g. 2.5 gives "+2.5Hz".
            string pitchPh = string.Format(CultureInfo.InvariantCulture, "{0:+0.##;-0.##;+0}Hz", pitch); // e.g. "+6Hz"

            // Temp output file
            string tempPath = Path.Combine(Path.GetTempPath(), $"rv_{Guid.NewGuid():N}.mp3");

            try
            {
                // Call the static, canonical engine (no client instantiation)
                await BridaDorEngine.SynthesizeAsync(
                    text: text,
                    rvVoiceId: voiceId,
                    outputPath: tempPath,
                    rate: ratePh,
                    pitch: pitchPh,
                    style: style,
                    timeoutMs: 120000,
                    ct: ct
                );

                // Load bytes
                return await File.ReadAllBytesAsync(tempPath, ct);
            }
            finally
            {
                // Best-effort cleanup, also when synthesis or the read throws
                try { File.Delete(tempPath); } catch { /* ignore */ }
            }
        }
    }
}
