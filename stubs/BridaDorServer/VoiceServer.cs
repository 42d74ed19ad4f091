// Stand-in for the BridaDor voice service, not the real one. It serves voices.json and speaks for
// real by handing on to Debian's espeak-ng (text to WAV) and lame (WAV to MP3). Loopback only.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace BridaDorServer
{
    public sealed class VoiceServer : IDisposable
    {
        private static readonly Regex RateForm = new Regex(@"^[+-]\d+(\.\d+)?%$");
        private static readonly Regex PitchForm = new Regex(@"^[+-]\d+(\.\d+)?Hz$");

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _token;
        private readonly string _secret;
        private readonly TextWriter _log;
        private readonly string _voicesJson;
        private readonly Dictionary<string, Voice> _voices;
        private HashSet<string> _espeakVoices;

        private sealed class Voice
        {
            public string id { get; set; }
            public string locale { get; set; }
            public string gender { get; set; }
        }

        private sealed class Catalogue
        {
            public List<Voice> voices { get; set; }
        }

        /// <summary>style and queue are accepted and not used.</summary>
        private sealed class SynthesizeRequest
        {
            public string text { get; set; }
            public string voice { get; set; }
            public string rate { get; set; }
            public string pitch { get; set; }
        }

        /// <param name="secret">When set, POST /synthesize needs X-BridaDor-Signature.</param>
        /// <param name="log">Gets one line per request.</param>
        public VoiceServer(int port, string token, string secret, TextWriter log)
        {
            _token = token;
            _secret = secret;
            _log = TextWriter.Synchronized(log);
            _voicesJson = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "voices.json"));
            _voices = JsonSerializer.Deserialize<Catalogue>(_voicesJson).voices.ToDictionary(v => v.id);
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public void Start()
        {
            _listener.Start();
            _ = Task.Run(AcceptLoop);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task AcceptLoop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Handle(context));
            }
        }

        private async Task Handle(HttpListenerContext context)
        {
            var request = context.Request;
            (int status, string type, byte[] body, string note) reply;
            try
            {
                reply = await Answer(request);
            }
            catch (Exception e)
            {
                reply = Text(500, e.Message);
            }
            _log.WriteLine($"{request.HttpMethod} {request.Url.AbsolutePath} {reply.status} {reply.note}");
            try
            {
                context.Response.StatusCode = reply.status;
                context.Response.ContentType = reply.type;
                context.Response.ContentLength64 = reply.body.Length;
                await context.Response.OutputStream.WriteAsync(reply.body);
                context.Response.Close();
            }
            catch (Exception)
            {
                // The caller has gone, for instance after its timeout.
            }
        }

        private async Task<(int, string, byte[], string)> Answer(HttpListenerRequest request)
        {
            if (request.Headers["Authorization"] != "Bearer " + _token) return Text(401, "invalid or missing app token");

            string path = request.Url.AbsolutePath.TrimEnd('/');
            if (request.HttpMethod == "GET" && path == "/voices") return (200, "application/json", Encoding.UTF8.GetBytes(_voicesJson), "");
            if (request.HttpMethod != "POST" || path != "/synthesize") return Text(404, "unknown path " + request.HttpMethod + " " + path);

            var payload = new MemoryStream();
            await request.InputStream.CopyToAsync(payload);
            byte[] bytes = payload.ToArray();
            if (!string.IsNullOrEmpty(_secret))
            {
                string expected = Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(_secret), bytes));
                if (!string.Equals(request.Headers["X-BridaDor-Signature"], expected, StringComparison.OrdinalIgnoreCase))
                    return Text(403, "invalid or missing signature");
            }

            SynthesizeRequest body;
            try
            {
                body = JsonSerializer.Deserialize<SynthesizeRequest>(bytes);
            }
            catch (JsonException)
            {
                return Text(400, "malformed JSON");
            }
            if (body == null || string.IsNullOrWhiteSpace(body.text)) return Text(400, "text is blank");
            string rate = body.rate ?? "+0%";
            string pitch = body.pitch ?? "+0Hz";
            if (!RateForm.IsMatch(rate)) return Text(400, "rate must look like +10% or -15%, not " + rate);
            if (!PitchForm.IsMatch(pitch)) return Text(400, "pitch must look like +6Hz or -2.5Hz, not " + pitch);
            if (body.voice == null || !_voices.TryGetValue(body.voice, out var voice)) return Text(404, "unknown voice " + body.voice);

            return await Speak(body.text, voice, rate, pitch);
        }

        /// <summary>espeak-ng: voice from the locale (else its language), +f3/+m3 by gender, speed 175 scaled by rate, pitch 50 moved by the Hz.</summary>
        private async Task<(int, string, byte[], string)> Speak(string text, Voice voice, string rate, string pitch)
        {
            string locale = (voice.locale ?? "en").ToLowerInvariant();
            _espeakVoices ??= await ListEspeakVoices();
            string espeakVoice = _espeakVoices.Contains(locale) ? locale : locale.Split('-')[0];
            if (voice.gender == "female") espeakVoice += "+f3";
            else if (voice.gender == "male") espeakVoice += "+m3";

            double ratePercent = double.Parse(rate.TrimEnd('%'), CultureInfo.InvariantCulture);
            double hz = double.Parse(pitch.Substring(0, pitch.Length - 2), CultureInfo.InvariantCulture);
            int speed = Math.Max(80, (int)Math.Round(175 * (1 + ratePercent / 100)));
            int espeakPitch = Math.Clamp((int)Math.Round(50 + hz), 0, 99);

            var args = new List<string> { "-v", espeakVoice, "-s", speed.ToString(), "-p", espeakPitch.ToString() };
            if (text.TrimStart().StartsWith("<speak", StringComparison.OrdinalIgnoreCase)) args.Add("-m");

            string wav = Path.Combine(Path.GetTempPath(), $"bridador-{Guid.NewGuid():N}.wav");
            string mp3 = Path.ChangeExtension(wav, ".mp3");
            try
            {
                await Run("espeak-ng", text, args.Concat(new[] { "-w", wav, "--stdin" }).ToArray());
                await Run("lame", null, "--quiet", wav, mp3);
                return (200, "audio/mpeg", await File.ReadAllBytesAsync(mp3), "espeak-ng " + string.Join(" ", args));
            }
            finally
            {
                File.Delete(wav);
                File.Delete(mp3);
            }
        }

        private static async Task<HashSet<string>> ListEspeakVoices()
        {
            var psi = new ProcessStartInfo("espeak-ng", "--voices") { RedirectStandardOutput = true };
            using (var process = Process.Start(psi))
            {
                string listing = await process.StandardOutput.ReadToEndAsync();
                await process.WaitForExitAsync();
                return listing.Split('\n').Skip(1)
                    .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    .Where(columns => columns.Length > 1)
                    .Select(columns => columns[1])
                    .ToHashSet();
            }
        }

        private static async Task Run(string program, string input, params string[] args)
        {
            var psi = new ProcessStartInfo(program) { RedirectStandardInput = true, RedirectStandardError = true };
            foreach (var arg in args) psi.ArgumentList.Add(arg);
            using (var process = Process.Start(psi))
            {
                if (input != null) await process.StandardInput.WriteAsync(input);
                process.StandardInput.Close();
                string errors = await process.StandardError.ReadToEndAsync();
                await process.WaitForExitAsync();
                if (process.ExitCode != 0) throw new InvalidOperationException($"{program} failed ({process.ExitCode}): {errors}");
            }
        }

        private static (int, string, byte[], string) Text(int status, string reason)
        {
            return (status, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(reason), reason);
        }
    }
}
