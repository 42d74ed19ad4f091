/*
 * Checks AvatarCache, which loads avatar textures by voice id from StreamingAssets/Avatars in the
 * scene's Assets folder. A repeated id returns the cached object, the capacity limits how many
 * textures stay cached with the least recently used dropped first, and a missing or unreadable
 * file gives null.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BridaDor.Demo;
using Xunit;

namespace BridaDor.Tests
{
    public class AvatarCacheTests : SceneTest
    {
        [Fact]
        public async Task SecondCallReturnsTheSameTextureWithoutReadingAgain()
        {
            Write("StreamingAssets/Avatars/rv.en-US.female.eloria.png", Png);
            using var cache = new AvatarCache(4);

            var first = await cache.GetAsync("rv.en-US.female.eloria", CancellationToken.None);
            // Deleting the file between the two calls shows that the second result comes from the
            // cache, because a fresh read would find no file.
            File.Delete(Path.Combine(AssetsPath, "StreamingAssets/Avatars/rv.en-US.female.eloria.png"));
            var second = await cache.GetAsync("rv.en-US.female.eloria", CancellationToken.None);

            Assert.NotNull(first);
            Assert.Same(first, second);
        }

        [Fact]
        public async Task KeepsAtMostCapacityDroppingTheLeastRecentlyUsed()
        {
            foreach (var id in new[] { "rv.a", "rv.b", "rv.c" }) Write($"StreamingAssets/Avatars/{id}.jpg", new byte[] { 0xFF, 0xD8, 0xFF, 0xE0 });
            using var cache = new AvatarCache(2);

            var a = await cache.GetAsync("rv.a", CancellationToken.None);
            var b = await cache.GetAsync("rv.b", CancellationToken.None);
            // Fetching rv.a again makes rv.b the least recently used entry, so loading rv.c into a
            // cache of two evicts rv.b and keeps rv.a.
            await cache.GetAsync("rv.a", CancellationToken.None);
            await cache.GetAsync("rv.c", CancellationToken.None);

            Assert.Same(a, await cache.GetAsync("rv.a", CancellationToken.None));
            Assert.NotSame(b, await cache.GetAsync("rv.b", CancellationToken.None));
        }

        [Fact]
        public async Task IsNullForAMissingFileOrOneThatIsNotAnImage_AndThrowsOnceCancelled()
        {
            Write("StreamingAssets/Avatars/rv.text.png", "not an image");
            using var cache = new AvatarCache(2);

            Assert.Null(await cache.GetAsync("rv.missing", CancellationToken.None));
            Assert.Null(await cache.GetAsync("rv.text", CancellationToken.None));
            // A token that is already cancelled throws even for an id whose earlier result was
            // null.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cache.GetAsync("rv.text", new CancellationToken(true)));
        }
    }
}
