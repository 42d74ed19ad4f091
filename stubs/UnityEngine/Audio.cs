// Stand-in for Unity's audio, textures and UnityWebRequest file loading; not the Unity engine.
// Nothing is heard: a clip knows its length (from the WAV header, or by decoding the MP3 with
// NLayer), and an AudioSource's clock moves on with the host's frames.
using System;
using System.IO;
using System.Text;
using NLayer;

namespace UnityEngine
{
    public enum AudioType
    {
        UNKNOWN,
        MPEG,
        WAV
    }

    public class AudioClip : Object
    {
        public float length { get; internal set; }

        internal static AudioClip Load(string path, AudioType type)
        {
            float seconds = type == AudioType.WAV ? WavLength(File.ReadAllBytes(path)) : Mp3Length(path);
            return new AudioClip { name = path, length = seconds };
        }

        private static float WavLength(byte[] data)
        {
            if (data.Length < 12 || Encoding.ASCII.GetString(data, 0, 4) != "RIFF" || Encoding.ASCII.GetString(data, 8, 4) != "WAVE")
                throw new InvalidDataException("not a WAV file");
            int byteRate = 0;
            for (int at = 12; at + 8 <= data.Length; at += 8 + BitConverter.ToInt32(data, at + 4))
            {
                string chunk = Encoding.ASCII.GetString(data, at, 4);
                if (chunk == "fmt ") byteRate = BitConverter.ToInt32(data, at + 16);
                if (chunk == "data" && byteRate > 0) return (float)BitConverter.ToInt32(data, at + 4) / byteRate;
            }
            throw new InvalidDataException("WAV file without fmt and data chunks");
        }

        private static float Mp3Length(string path)
        {
            using (var mp3 = new MpegFile(path))
            {
                double seconds = mp3.Duration.TotalSeconds;
                if (seconds <= 0) throw new InvalidDataException("not MPEG audio");
                return (float)seconds;
            }
        }
    }

    public class AudioSource : Component
    {
        public AudioClip clip;
        public bool loop;
        public bool playOnAwake = true;
        public float time;

        public bool isPlaying { get; private set; }

        /// <summary>Plays from the current time, which Stop and the clip's end put back to zero.</summary>
        public void Play()
        {
            isPlaying = clip != null;
        }

        public void Stop()
        {
            isPlaying = false;
            time = 0f;
        }

        internal void Advance(float seconds)
        {
            if (!isPlaying) return;
            time += seconds;
            if (time < clip.length) return;
            if (loop) time %= Math.Max(clip.length, 0.001f);
            else Stop();
        }
    }

    public class Texture : Object
    {
    }

    /// <summary>Nothing is drawn here, so pixels are not kept.</summary>
    public class Texture2D : Texture
    {
        /// <summary>
        /// Width and height are ignored and stored nowhere, whereas Unity's constructor makes a
        /// texture of that size.
        /// </summary>
        public Texture2D(int width, int height)
        {
        }

        /// <summary>
        /// Does nothing here, whereas Unity stores the colours in the texture.
        /// </summary>
        public void SetPixels32(Color32[] colors)
        {
        }

        public void Apply()
        {
        }

        /// <summary>Takes PNG or JPEG data only; the pixels are not decoded.</summary>
        public bool LoadImage(byte[] data)
        {
            // Only the first bytes are checked, so a truncated or corrupt PNG or JPEG still
            // returns true here. Unity decodes the data, returns false when decoding fails, and
            // resizes the texture to the image.
            bool png = data.Length > 8 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G';
            bool jpeg = data.Length > 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF;
            return png || jpeg;
        }
    }
}

namespace UnityEngine.Networking
{
    /// <summary>Reads file:// URLs only, all at once when the request is sent.</summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            DataProcessingError
        }

        private readonly AudioType _audioType;
        internal AudioClip Clip;

        private readonly string _url;

        internal UnityWebRequest(string url, AudioType audioType)
        {
            _url = url;
            _audioType = audioType;
        }

        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            string path = _url.StartsWith("file://") ? _url.Substring("file://".Length) : _url;
            try
            {
                Clip = AudioClip.Load(path, _audioType);
                result = Result.Success;
            }
            catch (IOException e) when (e is FileNotFoundException || e is DirectoryNotFoundException)
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host: " + e.Message;
            }
            catch (Exception e)
            {
                result = Result.DataProcessingError;
                error = "Unable to decode audio: " + e.Message;
            }
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        /// <summary>
        /// Empty here, whereas Unity's Dispose frees the request's native resources.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri, audioType);
        }
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www)
        {
            return www.Clip;
        }
    }
}
