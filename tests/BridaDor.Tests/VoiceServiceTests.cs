/*
 * Runs the client API against a VoiceServer started in the constructor. The tests cover listing
 * voices through BridaDorEngine and BridaDorAdapter, MP3 synthesis with rate and pitch, and
 * writing files. They also check that service refusals surface as HttpRequestException, along with
 * timeouts, a missing BaseUrl and request signing with a shared secret. Results are read from
 * return values and from ServiceLog lines showing the espeak-ng command the service ran.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BridaDor.Tests
{
    public class VoiceServiceTests : SceneTest
    {
        public VoiceServiceTests()
        {
            StartService();
        }

        [Fact]
        public async Task ListsTheServiceCatalogueThroughTheDefaultEngine()
        {
            string json = await BridaDorAdapter.ListVoicesJsonAsync();

            // With nothing assigned, BridaDorEngine.Instance is an HttpVoiceEngine.
            Assert.IsType<HttpVoiceEngine>(BridaDorEngine.Instance);
            Assert.Contains("\"rv.en-GB.male.rowan\"", json);
        }

        /// <summary>
        /// This engine answers every listing with an empty array and synthesizes nothing, so the
        /// adapter's result can only come from it.
        /// </summary>
        private sealed class CatalogueOnlyEngine : IVoiceEngine
        {
            public Task<string> ListVoicesJsonAsync(int timeoutMs = 30000, CancellationToken ct = default) => Task.FromResult("[]");

            public Task SynthesizeAsync(string text, string voice, string outputPath, string rate = "+0%", string pitch = "+0Hz",
                                        string style = null, int timeoutMs = 120000, CancellationToken ct = default) => Task.CompletedTask;
        }

        [Fact]
        public async Task AnAssignedEngineIsUsedInsteadOfTheHttpClient()
        {
            BridaDorEngine.Instance = new CatalogueOnlyEngine();
            try
            {
                Assert.Equal("[]", await BridaDorAdapter.ListVoicesJsonAsync());
                Assert.Equal("", ServiceLog.ToString());
            }
            finally
            {
                // Instance is static, so it is reset in finally to keep later tests on the default
                // engine.
                BridaDorEngine.Instance = null;
            }
        }

        [Fact]
        public async Task SynthesizesMp3WithRateAndPitchReachingEspeak()
        {
            // Here rate and pitch are passed as numbers, unlike the "+0%" and "+0Hz" strings the
            // adapter takes.
            byte[] mp3 = await BridaDorAPI.Synthesize("rv.en-US.female.eloria", "Hello there", -15, 6, null, null, CancellationToken.None);

            Assert.True(mp3.Length > 1000);
            Assert.True(mp3[0] == 0xFF && (mp3[1] & 0xE0) == 0xE0, "an MPEG frame header");
            Assert.Contains("espeak-ng -v en-us+f3 -s 149 -p 56", ServiceLog.ToString());

            var culture = CultureInfo.CurrentCulture;
            // de-DE writes 10.5 as "10,5". The second log line still shows a speed and a pitch, so
            // these values are not formatted with the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                await BridaDorAPI.Synthesize("rv.en-US.female.eloria", "Hello there", 10.5f, -2.5f, null, null, CancellationToken.None);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            Assert.Contains("espeak-ng -v en-us+f3 -s 193 -p 48", ServiceLog.ToString());
        }

        [Fact]
        public async Task AdapterWritesTheFile_LongerTextGivingLongerAudio()
        {
            string dir = Path.Combine(AssetsPath, "out", "nested");
            await BridaDorAdapter.SynthesizeAsync("Hi.", "rv.en-GB.male.rowan", Path.Combine(dir, "short.mp3"));
            await BridaDorAdapter.SynthesizeAsync("Hi. This sentence is a good deal longer than the first one.", "rv.en-GB.male.rowan", Path.Combine(dir, "long.mp3"));

            // Comparing sizes avoids decoding the audio. The nested folder did not exist
            // beforehand, so the adapter creates it.
            Assert.True(new FileInfo(Path.Combine(dir, "long.mp3")).Length > 2 * new FileInfo(Path.Combine(dir, "short.mp3")).Length);
        }

        /// <summary>
        /// Each row breaks one part of the request and expects "&lt;status&gt; &lt;reason&gt;" in
        /// the message. A blank token counts as missing, "15%" lacks a sign and "+6" lacks the Hz
        /// unit.
        /// </summary>
        [Theory]
        [InlineData("wrong-token", "rv.en-US.female.eloria", "Hello", "+0%", "+0Hz", 401, "invalid or missing app token")]
        [InlineData("", "rv.en-US.female.eloria", "Hello", "+0%", "+0Hz", 401, "invalid or missing app token")]
        [InlineData(Token, "rv.xx-XX.female.nobody", "Hello", "+0%", "+0Hz", 404, "unknown voice rv.xx-XX.female.nobody")]
        [InlineData(Token, "rv.en-US.female.eloria", "Hello", "15%", "+0Hz", 400, "rate must look like")]
        [InlineData(Token, "rv.en-US.female.eloria", "Hello", "+0%", "+6", 400, "pitch must look like")]
        [InlineData(Token, "rv.en-US.female.eloria", "  ", "+0%", "+0Hz", 400, "text is blank")]
        public async Task ServiceRefusals_ReachTheCallerWithTheirReason(string token, string voice, string text, string rate, string pitch, int status, string reason)
        {
            // This overrides the token that the constructor's StartService put in place.
            BridaDorConfig.AppToken = token;

            var e = await Assert.ThrowsAsync<HttpRequestException>(() =>
                BridaDorAdapter.SynthesizeAsync(text, voice, Path.Combine(AssetsPath, "x.mp3"), rate, pitch));

            Assert.Equal((HttpStatusCode)status, e.StatusCode);
            Assert.Contains(status + " " + reason, e.Message);
        }

        [Fact]
        public async Task MissingBaseUrlAndTimeoutAreReported()
        {
            // A 1 ms timeout runs out before the service can answer. ThrowsAsync matches the exact
            // type, so it must be a TimeoutException, not a cancellation.
            await Assert.ThrowsAsync<TimeoutException>(() =>
                BridaDorAdapter.SynthesizeAsync("Hello", "rv.en-US.female.eloria", Path.Combine(AssetsPath, "x.mp3"), timeoutMs: 1));

            // A whitespace-only BaseUrl counts as not set.
            BridaDorConfig.BaseUrl = " ";
            var e = await Assert.ThrowsAsync<InvalidOperationException>(() => BridaDorAdapter.ListVoicesJsonAsync());
            Assert.Contains("BaseUrl is not set", e.Message);
        }

        [Fact]
        public async Task WithASigningSecret_TheSameSecretIsAcceptedAndAnotherRefused()
        {
            // The service is restarted with a secret. Requests are signed with
            // BridaDorConfig.SigningSecret, and a different secret gets a 403.
            StartService("shared-secret");
            string path = Path.Combine(AssetsPath, "signed.mp3");

            BridaDorConfig.SigningSecret = "shared-secret";
            await BridaDorAdapter.SynthesizeAsync("Signed", "rv.en-US.male.byte", path);
            Assert.True(File.Exists(path));

            BridaDorConfig.SigningSecret = "other-secret";
            var e = await Assert.ThrowsAsync<HttpRequestException>(() => BridaDorAdapter.SynthesizeAsync("Signed", "rv.en-US.male.byte", path));
            Assert.Equal(HttpStatusCode.Forbidden, e.StatusCode);
        }
    }
}
