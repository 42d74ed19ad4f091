/*
 * Turns text into speech and plays it on the attached AudioSource. PlayText starts a coroutine
 * that polls an async generation task each frame. GenerateSpeechAsync checks input that looks like
 * SSML, settles on a voice id starting with "rv." and has BridaDorHttpClient write an audio file
 * into the temporary cache. The coroutine then loads that file through UnityWebRequest, plays it
 * and raises OnSpeechEnd once playback stops. The isPlaying flag is shared by both routines and
 * makes PlayText ignore new calls while one is in progress. When the base URL or app token is
 * blank, or ForceDemoMode is set, Start plays a bundled WAV instead, once per session.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using System.Security;
using System.Xml;

namespace BridaDor
{
    /// <summary>
    /// Guarantees an AudioSource exists, so the GetComponent call in Awake finds one.
    /// </summary>
    [RequireComponent(typeof(AudioSource))]
    public class BridaDorPlayer : MonoBehaviour
    {
        [Header("BridaDor (RV-only)")]
        [Tooltip("Set a BridaDor ID like rv.en-US.female.eloria. If empty, one will be auto-picked at runtime.")]
        public string RvVoiceId = "";
        [Tooltip("When RvVoiceId is empty, pick a voice matching this locale first.")]
        public string PreferredLocale = "en-US";
        [Tooltip("When RvVoiceId is empty, pick a voice matching this gender first (male/female).")]
        public string PreferredGender = "female";

        [Header("Prosody")]
        public string Rate = "+0%";
        public string Pitch = "+0Hz";

        [Header("Timeout (ms)")]
        public int TimeoutMs = 120000;

        [Header("Demo Mode")]
        [Tooltip("Force playing the offline demo clip regardless of config.")]
        public bool ForceDemoMode = false;

        private AudioSource audioSource;
        private bool isPlaying = false;
        private string lastGeneratedPath;
        /// <summary>
        /// Being static, this flag is shared by every player instance, so only the first Start that
        /// meets the demo conditions plays the demo.
        /// </summary>
        private static bool demoPlayedThisSession = false;

        /// <summary>
        /// Raised only after playback has run to its end, never on a generation or load failure.
        /// </summary>
        public event Action OnSpeechEnd;

        /// <summary>
        /// PlayerPrefs key under which the chosen "rv." voice id is kept between sessions.
        /// </summary>
        private const string PlayerPrefKey = "BridaDor_DefaultRvVoiceId";

        private void Awake()
        {
            audioSource = GetComponent<AudioSource>();
        }

        private void OnDisable()
        {
            // Deactivating the object stops the coroutine that would clear this.
            isPlaying = false;
        }

        private void Start()
        {
            if (!demoPlayedThisSession && ShouldUseDemoMode())
            {
                demoPlayedThisSession = true;
                StartCoroutine(PlayOfflineDemoOnce());
            }
        }

        private bool ShouldUseDemoMode()
        {
            if (ForceDemoMode) return true;
            // Demo mode applies when either setting is missing, even if the other is present.
            return string.IsNullOrWhiteSpace(BridaDorConfig.BaseUrl) ||
                   string.IsNullOrWhiteSpace(BridaDorConfig.AppToken);
        }

        private IEnumerator PlayOfflineDemoOnce()
        {
            UnityEngine.Debug.Log("[BridaDor] Offline demo mode active (no App Token / Base URL configured).");

            isPlaying = true;

            var demoFileName = "DemoOfflineHello.wav";
            var relativeDemoPath = Path.Combine("Obvatro", "BridaDor", "Demo", "QuickStart", demoFileName);
            var absolutePath = Path.Combine(Application.dataPath, relativeDemoPath);

            using (var www = UnityWebRequestMultimedia.GetAudioClip("file://" + absolutePath, AudioType.WAV))
            {
                yield return www.SendWebRequest();
                if (www.result != UnityWebRequest.Result.Success)
                {
                    UnityEngine.Debug.LogError($"Unable to load offline demo clip at {absolutePath}: {www.error}");
                    isPlaying = false;
                    yield break;
                }

                var clip = DownloadHandlerAudioClip.GetContent(www);
                audioSource.clip = clip;
                audioSource.loop = false;
                audioSource.Play();

                // Holds the coroutine until the AudioSource stops, so isPlaying stays true for the
                // whole clip.
                yield return new WaitWhile(() => audioSource.isPlaying);
            }

            isPlaying = false;
            OnSpeechEnd?.Invoke();
        }

        /// <summary>
        /// Any value is stored in the field, but only ids starting with "rv." are persisted; a
        /// non-"rv." id will be swapped out when generation runs.
        /// </summary>
        public void SetVoice(string voiceOrRvId)
        {
            RvVoiceId = voiceOrRvId;
            if (!string.IsNullOrWhiteSpace(RvVoiceId) && RvVoiceId.StartsWith("rv."))
            {
                PlayerPrefs.SetString(PlayerPrefKey, RvVoiceId);
                PlayerPrefs.Save();
            }
        }

        public float ClipLength =>
            audioSource != null && audioSource.clip != null ? audioSource.clip.length : 0f;

        public string LastGeneratedPath => lastGeneratedPath;

        public float CurrentTime
        {
            get => audioSource != null ? audioSource.time : 0f;
            set
            {
                if (audioSource != null && audioSource.clip != null)
                {
                    // Keeps the position inside the clip, e.g. with a 3.5 s clip, 5 becomes 3.5
                    // and -1 becomes 0.
                    audioSource.time = Mathf.Clamp(value, 0f, audioSource.clip.length);
                }
            }
        }

        /// <summary>
        /// Same clamping as the CurrentTime setter, but this also restarts playback from the new
        /// position.
        /// </summary>
        public void Seek(float time)
        {
            if (audioSource == null || audioSource.clip == null) return;
            audioSource.time = Mathf.Clamp(time, 0f, audioSource.clip.length);
            audioSource.Play();
        }

        public void PlayText(string input, bool loop = false)
        {
            // Calls made while a request is generating or playing are dropped, not queued.
            if (isPlaying || string.IsNullOrEmpty(input)) return;
            StartCoroutine(PlayRoutine(input, loop));
        }

        private IEnumerator PlayRoutine(string input, bool loop)
        {
            isPlaying = true;

            // The "N" format gives 32 hex digits with no dashes, so each request writes to its own
            // file.
            var generatedPath = Path.Combine(Application.temporaryCachePath, $"{Guid.NewGuid():N}.mp3");

            var genTask = GenerateSpeechAsync(input, generatedPath, CancellationToken.None);
            while (!genTask.IsCompleted) yield return null;

            string actualPath = genTask.IsCompletedSuccessfully ? genTask.Result : null;
            lastGeneratedPath = actualPath;

            if (genTask.IsFaulted || string.IsNullOrEmpty(actualPath) || !File.Exists(actualPath))
            {
                UnityEngine.Debug.LogError("Speech generation failed or output file missing.");
                isPlaying = false;
                yield break;
            }

            // Any extension other than ".wav" is decoded as MPEG; the path built above ends in
            // ".mp3", so it is MPEG here.
            var audioType = Path.GetExtension(actualPath).Equals(".wav", StringComparison.OrdinalIgnoreCase)
                ? AudioType.WAV
                : AudioType.MPEG;

            using (var www = UnityWebRequestMultimedia.GetAudioClip("file://" + actualPath, audioType))
            {
                yield return www.SendWebRequest();
                if (www.result != UnityWebRequest.Result.Success)
                {
                    UnityEngine.Debug.LogError($"Unable to load audio at {actualPath}: {www.error}");
                    isPlaying = false;
                    yield break;
                }

                var clip = DownloadHandlerAudioClip.GetContent(www);
                audioSource.clip = clip;   // no File.Delete while in use
                audioSource.loop = loop;
                audioSource.Play();

                // With loop set, the source keeps playing, so this wait and OnSpeechEnd only
                // finish after playback is stopped externally.
                yield return new WaitWhile(() => audioSource.isPlaying);
            }

            isPlaying = false;
            OnSpeechEnd?.Invoke();
        }

        /// <summary>
        /// Resolves the voice in order: the current field, then the id saved in PlayerPrefs, then
        /// one picked from the service's voice list, which is then saved.
        /// </summary>
        private async Task EnsureRvVoiceIdAsync()
        {
            if (!string.IsNullOrWhiteSpace(RvVoiceId) && RvVoiceId.StartsWith("rv."))
                return;

            var saved = PlayerPrefs.GetString(PlayerPrefKey, null);
            if (!string.IsNullOrWhiteSpace(saved) && saved.StartsWith("rv."))
            {
                RvVoiceId = saved;
                return;
            }

            // Listing voices uses its own fixed 30-second timeout, separate from TimeoutMs.
            var json = await BridaDorEngine.ListVoicesJsonAsync(timeoutMs: 30000, ct: default);
            var rv = BridaDorJson.PickRvId(json, PreferredLocale, PreferredGender);

            // This exception is caught in GenerateSpeechAsync and logged, which makes that method
            // return null.
            if (string.IsNullOrWhiteSpace(rv))
                throw new Exception("No RV voices available from /voices");

            RvVoiceId = rv;
            PlayerPrefs.SetString(PlayerPrefKey, RvVoiceId);
            PlayerPrefs.Save();
        }

        private async Task<string> GenerateSpeechAsync(string input, string outputPath, CancellationToken ct)
        {
            // Null signals failure to PlayRoutine, which then logs and stops without playing
            // anything.
            if (string.IsNullOrWhiteSpace(input) || string.IsNullOrWhiteSpace(outputPath))
            {
                UnityEngine.Debug.LogError("Invalid parameters passed to GenerateSpeech.");
                return null;
            }

            // Validate SSML
            if (input.TrimStart().StartsWith("<speak>", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var xml = new XmlDocument();
                    // A null resolver stops LoadXml from fetching external DTDs or entities.
                    xml.XmlResolver = null;
                    xml.LoadXml(input);
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.LogError("Invalid SSML: " + ex.Message);
                    return null;
                }
            }

            try
            {
                // Any exception from voice resolution or synthesis falls through to the catch
                // below and becomes a null return.
                await EnsureRvVoiceIdAsync();

                if (string.IsNullOrWhiteSpace(RvVoiceId) || !RvVoiceId.StartsWith("rv."))
                    throw new ArgumentException("rvVoiceId must start with 'rv.'");

                await BridaDorHttpClient.SynthesizeToFileAsync(
                    text: input,
                    rvVoiceId: RvVoiceId,
                    outputPath: outputPath,
                    rate: string.IsNullOrWhiteSpace(Rate) ? "+0%" : Rate,
                    pitch: string.IsNullOrWhiteSpace(Pitch) ? "+0Hz" : Pitch,
                    timeoutMs: Mathf.Max(1, TimeoutMs),
                    ct: ct,
                    style: string.IsNullOrWhiteSpace(Style) ? null : Style);


                // Returns the caller's path, which PlayRoutine then checks for existence on disk.
                return outputPath;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError("TTS process failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Optional style; blank or whitespace is sent as null.
        /// </summary>
        public string Style;
    }
}
