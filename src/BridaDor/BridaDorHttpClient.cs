/*
 * Runs the plugin's two service calls over one shared HttpClient. Each public method builds a
 * fresh request and hands it to SendAsync, which adds the bearer token, applies a per-call timeout
 * linked to the caller's token, and turns a non-2xx answer or a timeout into an exception. Url
 * reads BridaDorConfig's normalized base URL on every call, so a config change applies to the next
 * request, and a blank URL fails before anything is sent. SynthesizeToFileAsync writes the
 * returned bytes to disk only after a successful answer.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace BridaDor
{
    /// <summary>
    /// HTTP client for the BridaDor voice service at BridaDorConfig.BaseUrl: GET /voices and POST
    /// /synthesize, with the AppToken as bearer token and, when a SigningSecret is set, the body's
    /// HMAC-SHA256 in X-BridaDor-Signature.
    /// </summary>
    public static class BridaDorHttpClient
    {
        /// <summary>
        /// The timeout is infinite because each call's limit comes from the linked token source in
        /// SendAsync. HttpClient's default 100-second limit would otherwise cut off any timeoutMs
        /// above 100000, such as the 120000 used for synthesis.
        /// </summary>
        private static readonly HttpClient http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        /// <summary>
        /// JsonUtility writes these public fields under their own names, so the field names are the
        /// JSON keys the service reads, and renaming one changes the request body.
        /// </summary>
        [Serializable]
        private class SynthesizeRequest
        {
            public string text;
            public string voice;
            public string rate;
            public string pitch;
            public string style;
            public string queue;
        }

        /// <summary>Returns the service's voice catalogue as JSON text.</summary>
        public static async Task<string> ListVoicesJsonAsync(int timeoutMs, CancellationToken ct)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, Url("/voices"));
            byte[] body = await SendAsync(request, timeoutMs, ct);
            return Encoding.UTF8.GetString(body);
        }

        /// <summary>Synthesizes text with an RV voice and writes the MP3 to outputPath, creating its folder.</summary>
        public static async Task SynthesizeToFileAsync(
            string text,
            string rvVoiceId,
            string outputPath,
            string rate,
            string pitch,
            int timeoutMs,
            CancellationToken ct,
            string style = null)
        {
            var body = new SynthesizeRequest
            {
                text = text,
                voice = rvVoiceId,
                rate = rate,
                pitch = pitch,
                style = style,
                queue = BridaDorConfig.QueueType
            };
            // One byte array is both sent as the body and hashed for the signature, so the
            // signature matches what the service receives byte for byte.
            byte[] payload = Encoding.UTF8.GetBytes(JsonUtility.ToJson(body));

            var request = new HttpRequestMessage(HttpMethod.Post, Url("/synthesize"));
            request.Content = new ByteArrayContent(payload);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            string secret = BridaDorConfig.SigningSecret;
            // A null, empty or whitespace-only secret sends no signature header at all.
            if (!string.IsNullOrWhiteSpace(secret))
            {
                using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
                {
                    // The header value is the 32-byte hash as lower-case hex, which is 64
                    // characters.
                    request.Headers.Add("X-BridaDor-Signature", Convert.ToHexStringLower(hmac.ComputeHash(payload)));
                }
            }

            byte[] audio = await SendAsync(request, timeoutMs, ct);
            // A bare file name such as "clip.mp3" gives an empty directory name, and
            // Directory.CreateDirectory throws on an empty string, hence the check.
            string dir = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // This runs only after SendAsync returned a 2xx body, so a failed request leaves no
            // file behind.
            await File.WriteAllBytesAsync(outputPath, audio, ct);
        }

        private static string Url(string path)
        {
            string baseUrl = BridaDorConfig.NormalizeBaseUrl();
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                throw new InvalidOperationException("BridaDor BaseUrl is not set (BridaDorConfig.BaseUrl).");
            }
            return baseUrl + path;
        }

        /// <summary>
        /// Sends the request and returns the body of a 2xx answer; otherwise throws with the status
        /// code and the service's reason. Past timeoutMs it throws TimeoutException.
        /// </summary>
        private static async Task<byte[]> SendAsync(HttpRequestMessage request, int timeoutMs, CancellationToken ct)
        {
            // The token is read from BridaDorConfig at send time, so both calls always use the
            // current AppToken.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", BridaDorConfig.AppToken);
            string what = request.Method + " " + request.RequestUri;
            BridaDorLogger.Info("BridaDor request: " + what);

            // Disposing the request here means each request is single-use; every public method
            // therefore builds a new one.
            using (request)
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // The timeout runs from this point and covers both sending the request and reading
                // the body.
                timeout.CancelAfter(timeoutMs);
                try
                {
                    using (var response = await http.SendAsync(request, timeout.Token))
                    {
                        // The body is read before the status is checked, so an error answer's text
                        // can go into the exception message.
                        byte[] body = await response.Content.ReadAsByteArrayAsync(timeout.Token);
                        if (!response.IsSuccessStatusCode)
                        {
                            throw new HttpRequestException(
                                $"BridaDor {what} failed: {(int)response.StatusCode} {Encoding.UTF8.GetString(body)}",
                                null,
                                response.StatusCode);
                        }
                        return body;
                    }
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // A cancellation is treated as the timeout only when the caller's token was
                    // not cancelled; when the caller cancels, the OperationCanceledException
                    // passes through unchanged.
                    throw new TimeoutException($"BridaDor {what} timed out after {timeoutMs} ms.");
                }
            }
        }
    }
}
