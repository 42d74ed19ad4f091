/*
 * Holds the BridaDor settings in one ScriptableObject and exposes them through static properties
 * that all read and write a single lazily resolved instance. The first access loads the asset from
 * Resources or falls back to an in-memory default, and later accesses reuse it, so a setter's
 * change is seen by every later getter.
 */
using UnityEngine;

namespace BridaDor
{
    [CreateAssetMenu(fileName = "BridaDorConfig", menuName = "BridaDor/Config")]
    public class BridaDorConfig : ScriptableObject
    {
        private static BridaDorConfig _instance;

        /// <summary>
        /// Lazily loads the asset named "BridaDorConfig" from a Resources folder; if absent, an
        /// in-memory instance with the field defaults is used and cached.
        /// </summary>
        private static BridaDorConfig Instance
        {
            get
            {
                // Unity's overloaded null check also treats a destroyed instance as null, so a
                // destroyed config is resolved again on the next access.
                if (_instance == null)
                {
                    _instance = Resources.Load<BridaDorConfig>("BridaDorConfig");
                    if (_instance == null)
                    {
                        Debug.LogWarning("BridaDorConfig asset not found in Resources. Using defaults.");
                        // The fallback is cached like a loaded asset, so the warning is not
                        // repeated while it exists.
                        _instance = CreateInstance<BridaDorConfig>();
                    }
                }
                return _instance;
            }
        }


        [SerializeField]
        private string queueType = "fast";
        [SerializeField]
        private string baseUrl = "";
        [SerializeField]
        private string appToken = "";
        [SerializeField]
        private string signingSecret = "";
        [SerializeField]
        private bool enableDebugLogs = false;


        public static string QueueType
        {
            get => Instance.queueType;
            set => Instance.queueType = value;
        }

        public static string BaseUrl
        {
            get => Instance.baseUrl;
            set => Instance.baseUrl = value;
        }

        public static string AppToken
        {
            get => Instance.appToken;
            set => Instance.appToken = value;
        }

        public static string SigningSecret
        {
            get => Instance.signingSecret;
            set => Instance.signingSecret = value;
        }

        public static bool EnableDebugLogs
        {
            get => Instance.enableDebugLogs;
            set => Instance.enableDebugLogs = value;
        }
        public static string NormalizeBaseUrl()
        {
            // Null becomes empty and every trailing slash is removed, e.g. "a/b//" becomes "a/b".
            return (BaseUrl ?? string.Empty).TrimEnd('/');
        }

        /// <summary>
        /// Returns the shared instance rather than a new one, so edits to it change what the static
        /// properties return.
        /// </summary>
        public static BridaDorConfig CreateDefault()
        {
            return Instance;
        }
    }
}
