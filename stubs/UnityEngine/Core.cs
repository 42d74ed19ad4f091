// Stand-in for Unity's UnityEngine core API (Debug, Application, PlayerPrefs, Resources,
// JsonUtility, Mathf, Screen, value types, attributes, SceneManager); not the Unity engine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Has only three members, in a different order from Unity's (Error, Assert, Warning, Log,
    /// Exception), so the numeric values differ and Assert and Exception cannot be logged.
    /// </summary>
    public enum LogType
    {
        Error,
        Warning,
        Log
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Write(LogType.Log, message);
        public static void LogWarning(object message) => Application.Write(LogType.Warning, message);
        public static void LogError(object message) => Application.Write(LogType.Error, message);
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        private static string _dataPath;

        /// <summary>The project's Assets folder: Assets under the current folder unless the host sets it.</summary>
        public static string dataPath
        {
            get => _dataPath ?? Path.GetFullPath("Assets");
            // Unity's dataPath has no setter. Here the host may point it elsewhere, and
            // PlayerPrefs and Resources follow it.
            set => _dataPath = value;
        }

        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");

        public static string temporaryCachePath
        {
            get
            {
                string path = Path.Combine(Path.GetTempPath(), "BridaDor");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        internal static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            Console.WriteLine("[" + type + "] " + text);
            logMessageReceived?.Invoke(text, string.Empty, type);
        }
    }

    /// <summary>Kept in Library/PlayerPrefs.json beside the Assets folder, so values outlive the run.</summary>
    public static class PlayerPrefs
    {
        private static string _loadedFrom;
        private static Dictionary<string, string> _values;

        private static string FilePath => Path.Combine(Path.GetDirectoryName(Application.dataPath), "Library", "PlayerPrefs.json");

        private static Dictionary<string, string> Values
        {
            get
            {
                if (_values == null || _loadedFrom != FilePath)
                {
                    _loadedFrom = FilePath;
                    _values = File.Exists(_loadedFrom)
                        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_loadedFrom))
                        : new Dictionary<string, string>();
                }
                return _values;
            }
        }

        public static string GetString(string key, string defaultValue = "")
        {
            return Values.TryGetValue(key, out var value) ? value : defaultValue;
        }

        public static void SetString(string key, string value)
        {
            // Changes stay in memory until Save. Unity also saves PlayerPrefs when the application
            // quits, but this stub writes the file only on Save.
            Values[key] = value;
        }

        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Values));
        }

        public static void DeleteAll()
        {
            Values.Clear();
            if (File.Exists(FilePath)) File.Delete(FilePath);
        }
    }

    public static class Resources
    {
        /// <summary>Only views load: Resources/&lt;path&gt;.uxml under dataPath; any other asset type is absent.</summary>
        public static T Load<T>(string path) where T : Object
        {
            string file = Path.Combine(Application.dataPath, "Resources", path + ".uxml");
            if (typeof(T) != typeof(UIElements.VisualTreeAsset) || !File.Exists(file)) return null;
            return (T)(Object)UIElements.VisualTreeAsset.Parse(File.ReadAllText(file));
        }
    }

    /// <summary>Public fields, case-sensitive names; a top-level array into an object type throws.</summary>
    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };

        public static T FromJson<T>(string json)
        {
            // Public properties are read too, which Unity's JsonUtility ignores.
            return JsonSerializer.Deserialize<T>(json, Options);
        }

        public static string ToJson(object obj)
        {
            // A null string field is written as null and public properties are included, whereas
            // Unity's JsonUtility writes a null string as an empty string and skips properties.
            return JsonSerializer.Serialize(obj, obj.GetType(), Options);
        }
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int FloorToInt(float f) => (int)Math.Floor(f);
    }

    /// <summary>Settable by the host; safeArea follows the whole screen until it is set.</summary>
    public static class Screen
    {
        private static Rect? _safeArea;

        /// <summary>
        /// Unity's Screen.width, height, dpi and safeArea are read-only and report the real
        /// display; these are fixed defaults.
        /// </summary>
        public static int width { get; set; } = 1280;
        public static int height { get; set; } = 720;
        public static float dpi { get; set; } = 96f;

        public static Rect safeArea
        {
            get => _safeArea ?? new Rect(0, 0, width, height);
            set => _safeArea = value;
        }
    }

    public struct Rect : IEquatable<Rect>
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;

        public bool Equals(Rect other) => x == other.x && y == other.y && width == other.width && height == other.height;
        public override bool Equals(object obj) => obj is Rect other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(x, y, width, height);
        public static bool operator ==(Rect a, Rect b) => a.Equals(b);
        public static bool operator !=(Rect a, Rect b) => !a.Equals(b);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f);
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public struct Vector2Int
    {
        public int x, y;

        public Vector2Int(int x, int y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public enum TextAnchor
    {
        MiddleCenter
    }

    public enum ScaleMode
    {
        ScaleAndCrop
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class TextAreaAttribute : Attribute
    {
        public TextAreaAttribute(int minLines, int maxLines) { }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ContextMenu : Attribute
    {
        public ContextMenu(string itemName) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class CreateAssetMenuAttribute : Attribute
    {
        public string fileName;
        public string menuName;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>There are no scenes to open here: the scene it would open is logged.</summary>
    public static class SceneManager
    {
        public static void LoadScene(string sceneName)
        {
            Debug.Log("SceneManager: loading scene " + sceneName);
        }
    }
}
