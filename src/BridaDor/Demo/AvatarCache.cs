using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace BridaDor.Demo
{
    /// <summary>
    /// Loads avatar textures from StreamingAssets/Avatars/&lt;voiceId&gt;.jpg|.jpeg|.png and keeps at most
    /// capacity of them, destroying the least recently used.
    /// </summary>
    public class AvatarCache : IDisposable
    {
        private static readonly string[] Extensions = { ".jpg", ".jpeg", ".png" };

        private readonly int capacity;
        private readonly LinkedList<(string id, Texture2D texture)> recent = new LinkedList<(string, Texture2D)>();
        private readonly Dictionary<string, LinkedListNode<(string id, Texture2D texture)>> byId =
            new Dictionary<string, LinkedListNode<(string, Texture2D)>>();

        public AvatarCache(int capacity)
        {
            this.capacity = Math.Max(1, capacity);
        }

        /// <summary>
        /// The cached texture, or one made from the file: the bytes are read off the main thread,
        /// the texture is made on it. Null when there is no file or it isn't an image.
        /// </summary>
        public async Task<Texture2D> GetAsync(string voiceId, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            if (TryGetCached(voiceId, out var cached)) return cached;

            string path = FindAvatarPath(voiceId);
            if (path == null) return null;

            byte[] bytes = await Task.Run(() => File.ReadAllBytes(path), ct);
            ct.ThrowIfCancellationRequested();
            // Another call may have loaded the same avatar while this one was reading.
            if (TryGetCached(voiceId, out cached)) return cached;

            var texture = new Texture2D(2, 2);
            if (!texture.LoadImage(bytes))
            {
                UnityEngine.Object.DestroyImmediate(texture);
                return null;
            }
            texture.name = voiceId;

            byId[voiceId] = recent.AddFirst((voiceId, texture));
            while (recent.Count > capacity)
            {
                var oldest = recent.Last;
                recent.RemoveLast();
                byId.Remove(oldest.Value.id);
                UnityEngine.Object.DestroyImmediate(oldest.Value.texture);
            }
            return texture;
        }

        private bool TryGetCached(string voiceId, out Texture2D texture)
        {
            texture = null;
            if (!byId.TryGetValue(voiceId, out var node)) return false;
            recent.Remove(node);
            recent.AddFirst(node);
            texture = node.Value.texture;
            return true;
        }

        private static string FindAvatarPath(string voiceId)
        {
            if (string.IsNullOrWhiteSpace(voiceId)) return null;
            var dir = Path.Combine(Application.streamingAssetsPath, "Avatars");
            foreach (var ext in Extensions)
            {
                var candidate = Path.Combine(dir, voiceId + ext);
                if (File.Exists(candidate)) return candidate;
            }
            return null;
        }

        public void Dispose()
        {
            foreach (var entry in recent)
            {
                UnityEngine.Object.DestroyImmediate(entry.texture);
            }
            recent.Clear();
            byId.Clear();
        }
    }
}
