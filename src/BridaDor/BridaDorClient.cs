using System;
using System.Collections;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.Networking;

namespace BridaDor
{
    /// <summary>
    /// Simple Unity component for BRIDADOR (RV) TTS.
    /// - Attach to any GameObject
    /// - Set Canonical RV ID (e.g., rv.en-US.female.eloria) in the Inspector
    /// - Click the gear menu → "Generate & Play (LastText)" or call GenerateTTS()
    /// </summary>
    public class BridaDorClient : MonoBehaviour
    {
        [Header("BridaDor (RV-only)")]
        [Tooltip("Canonical BridaDor ID from /voices, e.g. rv.en-US.female.eloria")]
        public string DefaultRvVoiceId = "rv.en-US.female.eloria";

        [Tooltip("Rate as +N% / -N% (server default '+0%')")]
        public string Rate = "+0%";

        [Tooltip("Pitch as +NHz / -NHz (server default '+0Hz')")]
        public string Pitch = "+0Hz";

        [Tooltip("Optional expressive style (e.g., 'chat'). Leave empty if unsure.")]
        public string Style;

        [Tooltip("Synthesis timeout in milliseconds")]
        public int TimeoutMs = 120000;

        [TextArea(2,5)]
        public string LastText = "Hello from BridaDor!";

        [Header("Playback")]
        public AudioSource TargetSource;

        private AudioClip _lastClip;
        private string _lastPath;

      

        [ContextMenu("Generate & Play (LastText)")]
        public void GenerateAndPlayContext() { GenerateTTS(LastText); }

        /// <summary>
        /// Call this to synthesize with BridaDor (RV) and play the result.
        /// </summary>
        public void GenerateTTS(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                Debug.LogError("BridaDorClient: text is empty");
                return;
            }
            // Only the "rv." prefix is checked; the rest of the id is left for the server to
            // reject.
            if (string.IsNullOrWhiteSpace(DefaultRvVoiceId) || !DefaultRvVoiceId.StartsWith("rv."))
            {
                Debug.LogError("BridaDorClient: DefaultRvVoiceId must be a valid RV id (e.g., rv.en-US.female.eloria)");
                return;
            }
            StartCoroutine(DoGenerate(text));
        }

        private IEnumerator DoGenerate(string text)
        {
            string filename = $"rv-preview-{Guid.NewGuid():N}.mp3";
            string outPath = Path.Combine(Application.temporaryCachePath, filename);

            // Calls the HTTP client directly, bypassing BridaDorEngine.Instance, so an engine
            // assigned there is not used here. Empty Rate or Pitch fall back to server defaults,
            // and TimeoutMs is clamped to at least 1 so zero or negative Inspector values still
            // send a positive timeout.
            var synthTask = BridaDorHttpClient.SynthesizeToFileAsync(
                text: text,
                rvVoiceId: DefaultRvVoiceId,
                outputPath: outPath,
                rate: string.IsNullOrEmpty(Rate) ? "+0%" : Rate,
                pitch: string.IsNullOrEmpty(Pitch) ? "+0Hz" : Pitch,
                timeoutMs: Mathf.Max(1, TimeoutMs),
                ct: CancellationToken.None,
                style: string.IsNullOrWhiteSpace(Style) ? null : Style
            );

            while (!synthTask.IsCompleted) yield return null;

            // A cancelled task is neither faulted nor handled here; it falls through to the file
            // check.
            if (synthTask.IsFaulted)
            {
                Debug.LogError($"BridaDorClient: synthesis failed: {synthTask.Exception?.GetBaseException().Message}\n{synthTask.Exception}");
                yield break;
            }

            if (!File.Exists(outPath))
            {
                Debug.LogError($"BridaDorClient: synthesis succeeded but file missing: {outPath}");
                yield break;
            }

            // Output is always named .mp3 above, so this resolves to MPEG unless the naming
            // changes.
            AudioType type = Path.GetExtension(outPath).Equals(".wav", StringComparison.OrdinalIgnoreCase)
                ? AudioType.WAV
                : AudioType.MPEG; // mp3 → MPEG

            using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip("file://" + outPath, type))
            {
                var op = req.SendWebRequest();
                while (!op.isDone) yield return null;

                if (req.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError($"BridaDorClient: failed to load clip: {req.error}");
                    yield break;
                }

                var clip = DownloadHandlerAudioClip.GetContent(req);

                // Runtime AudioClips are not garbage collected with the component; the previous
                // clip is destroyed before replacement to avoid leaking it.
                if (_lastClip != null)
                {
                    try { DestroyImmediate(_lastClip); } catch { }
                    _lastClip = null;
                }
                _lastClip = clip;
                // Each call writes a new file and only the latest path is kept; the previous
                // preview file, whose clip was just destroyed, is deleted.
                if (_lastPath != null)
                {
                    try { File.Delete(_lastPath); } catch { }
                }
                _lastPath = outPath;

                var src = TargetSource;
                // With no assigned source, an AudioSource on this GameObject is reused or added,
                // then cached for later calls.
                if (src == null)
                {
                    src = GetComponent<AudioSource>();
                    if (src == null) src = gameObject.AddComponent<AudioSource>();
                    TargetSource = src;
                }
                src.clip = clip;
                src.Play();

                Debug.Log($"BridaDorClient: playing {outPath}");
            }
        }

        /// <summary>
        /// Destroys the last generated clip so it does not outlive the component.
        /// </summary>
        private void OnDestroy()
        {
            if (_lastClip != null)
            {
                try { DestroyImmediate(_lastClip); } catch { }
                _lastClip = null;
            }
        }
    }
}
