using System;
using System.IO;
using System.Linq;
using ObjectCache;
using Xunit;

namespace torralia.Tests.Caches
{
    public class JsonObjectCacheTests
    {
        public class Item
        {
            public string Id;
            public string Title;
        }

        static string NewFolder()
        {
            var dir = Path.Combine(Path.GetTempPath(), "torralia-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // The round trip the libraries rely on: objects added under a region are read back one by one,
        // as the whole region, and after reopening the cache from its folder; removed ones are gone.
        [Theory]
        [InlineData(JsonObjectCache.CacheMode.File)]
        [InlineData(JsonObjectCache.CacheMode.Database)]
        public void ObjectsRoundTripThroughTheStoreAndSurviveReopening(JsonObjectCache.CacheMode mode)
        {
            var dir = NewFolder();
            using (var cache = new JsonObjectCache(dir, mode))
            {
                cache.AddObject("a", new Item { Id = "a", Title = "first" }, "tasks");
                cache.AddObject("b", new Item { Id = "b", Title = "second" }, "tasks");
                cache.AddObject("b", new Item { Id = "b", Title = "second, edited" }, "tasks");
                Assert.Equal("first", cache.GetObject<Item>("a", "tasks").Title);
            }
            using (var cache = new JsonObjectCache(dir, mode))
            {
                var all = cache.GetObjects<Item>("tasks").OrderBy(i => i.Id).ToList();
                Assert.Equal(new[] { "first", "second, edited" }, all.Select(i => i.Title));
                Assert.Single(cache.GetObjects<Item>("tasks", i => i.Id == "b"));
                cache.RemoveObject<Item>("a", "tasks");
                Assert.Null(cache.GetObject<Item>("a", "tasks"));
                Assert.Equal(new[] { "b" }, cache.GetObjectsEx<Item>("tasks").Select(i => i.Id));
            }
        }

        // The Database mode's store as an ObjectCache: Add keeps an entry that exists, Set replaces
        // it, and a value that is not a string comes back as stored.
        [Fact]
        public void TheDatabaseStoreAddsOnlyNewKeysAndKeepsObjects()
        {
            using (var store = new System.Runtime.Caching.SqliteCache(Path.Combine(NewFolder(), "cache.db")))
            {
                Assert.True(store.Add("a", "first", DateTimeOffset.MaxValue));
                Assert.False(store.Add("a", "second", DateTimeOffset.MaxValue));
                Assert.Equal("first", store.Get("a"));
                store.Set("a", "third", DateTimeOffset.MaxValue);
                Assert.Equal("third", store.Get("a"));

                store.Set("n", 42, DateTimeOffset.MaxValue);
                Assert.Equal(42, store.Get("n"));
            }
        }
    }
}
