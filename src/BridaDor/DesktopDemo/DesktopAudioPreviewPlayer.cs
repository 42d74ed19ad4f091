/*
 * Plays a short audio preview for a voice id from a file under StreamingAssets. PlayPreview starts
 * a coroutine that asks ResolvePreviewPath for the first existing file. Each configured extension
 * is tried in order, and GuessAudioType maps the matching extension to a Unity AudioType. The
 * coroutine then loads the file through UnityWebRequestMultimedia and swaps the result into the
 * AudioSource that Awake prepared. Each call starts its own coroutine, so with overlapping calls
 * the clip that finishes loading last ends up playing.
 */
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace BridaDor.DesktopDemo
{
    /// <summary>
    /// Plays optional per-voice audio previews that live under
    /// <c>Assets/StreamingAssets/RvDesktopPreviews/</c>, named
    /// <c>&lt;character_id&gt;.mp3</c> (or <c>&lt;character_id&gt;.wav</c>).
    /// <para>
    /// Previews are fully optional; when the file is missing the method logs a single warning
    /// and does nothing so that the desktop demo is still usable without previews.
    /// </para>
    /// </summary>
    [RequireComponent(typeof(AudioSource))]
    public class DesktopAudioPreviewPlayer : MonoBehaviour
    {
        [Tooltip("Relative folder under StreamingAssets to look for preview files.")]
        public string PreviewsFolder = "RvDesktopPreviews";

        [Tooltip("Allowed audio extensions to probe, in order.")]
        public string[] Extensions = { ".mp3", ".wav" };

        private AudioSource _source;

        private void Awake()
        {
            // RequireComponent normally supplies the AudioSource; AddComponent covers the case
            // where it is absent.
            _source = GetComponent<AudioSource>();
            if (_source == null)
            {
                _source = gameObject.AddComponent<AudioSource>();
            }
            // Playback starts only from PlayPreview, and each preview plays once.
            _source.playOnAwake = false;
            _source.loop = false;
        }

        public void Stop()
        {
            if (_source != null && _source.isPlaying)
            {
                _source.Stop();
            }
        }

        /// <summary>Starts playback of the preview associated with <paramref name="voiceId"/>.</summary>
        public void PlayPreview(string voiceId)
        {
            // Null, empty or whitespace ids are ignored silently, without the missing-file
            // warning.
            if (string.IsNullOrWhiteSpace(voiceId))
            {
                return;
            }
            StartCoroutine(PlayRoutine(voiceId));
        }

        private IEnumerator PlayRoutine(string voiceId)
        {
            string path = ResolvePreviewPath(voiceId, out AudioType type);
            if (string.IsNullOrEmpty(path))
            {
                Debug.LogWarning("[DesktopAudioPreviewPlayer] Preview not found for " + voiceId + " in " + PreviewsFolder + ".");
                yield break;
            }

            // The absolute StreamingAssets path is turned into a file URL so UnityWebRequest can
            // read it from local disk.
            string url = "file://" + path;
            using (var req = UnityWebRequestMultimedia.GetAudioClip(url, type))
            {
                var op = req.SendWebRequest();
                // Polls once per frame until the request completes, so the main thread is not
                // blocked.
                while (!op.isDone)
                {
                    yield return null;
                }
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError("[DesktopAudioPreviewPlayer] Failed to load preview " + path + ": " + req.error);
                    yield break;
                }
                // GetContent returns the decoded clip built by the DownloadHandlerAudioClip that
                // GetAudioClip attached.
                AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                // The clip it replaces was made by an earlier load and is freed here.
                if (_source.clip != null)
                {
                    DestroyImmediate(_source.clip);
                }
                _source.clip = clip;
                _source.Play();
            }
        }

        private string ResolvePreviewPath(string voiceId, out AudioType type)
        {
            type = AudioType.UNKNOWN;
            // For example, id "ava" with the default settings probes
            // StreamingAssets/RvDesktopPreviews/ava.mp3 and then ava.wav.
            string root = Path.Combine(Application.streamingAssetsPath, PreviewsFolder);
            for (int i = 0; i < Extensions.Length; i++)
            {
                string ext = Extensions[i];
                string candidate = Path.Combine(root, voiceId + ext);
                if (File.Exists(candidate))
                {
                    type = GuessAudioType(ext);
                    return candidate;
                }
            }
            // Returns null when no candidate exists, which PlayRoutine treats as not found; type
            // stays UNKNOWN.
            return null;
        }

        private static AudioType GuessAudioType(string ext)
        {
            // Matching ignores case, so ".WAV" also maps to WAV; any other extension yields
            // UNKNOWN.
            if (string.Equals(ext, ".wav", System.StringComparison.OrdinalIgnoreCase))
            {
                return AudioType.WAV;
            }
            if (string.Equals(ext, ".mp3", System.StringComparison.OrdinalIgnoreCase))
            {
                return AudioType.MPEG;
            }
            return AudioType.UNKNOWN;
        }
    }
}
