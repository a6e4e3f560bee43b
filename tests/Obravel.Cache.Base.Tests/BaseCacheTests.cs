/*
 * Tests BaseCache against a live memcached server. Each test builds a TestCache with a Key of its
 * own through NewCache, which first deletes values 0 to 49, the key set and the version left by
 * earlier runs. Each test instance opens one MemcachedClient and closes it in Dispose. xUnit makes
 * a new instance for each test, so each test gets its own connection. Beyond the cache calls, one
 * test reads the raw memcached keys to check the naming the cache is expected to use.
 */
namespace Obravel.Cache.Base.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Linq;
    using Enyim.Caching;
    using Xunit;

    public class Item
    {
        public string Name { get; set; }
    }

    public class TestCache : BaseCache<int, Item>
    {
        private readonly byte key;

        public TestCache(byte key)
        {
            this.key = key;
        }

        protected override byte Key
        {
            get { return key; }
        }

        /// <summary>
        /// Returned by Get when a key has no value; tests check for the name "default".
        /// </summary>
        protected override Item GetDefaultValue()
        {
            return new Item { Name = "default" };
        }
    }

    /// <summary>
    /// Runs each job of BaseCache against the memcached server in App.config; each test has its own Key.
    /// </summary>
    public class BaseCacheTests : IDisposable
    {
        /// <summary>
        /// The asserted raw key names and the version key that NewCache deletes are all built from
        /// this prefix.
        /// </summary>
        private static readonly string Prefix = ConfigurationManager.AppSettings["MemCacheKeyPrefix"];

        private readonly MemcachedClient client = new MemcachedClient();

        public void Dispose()
        {
            client.Dispose();
        }

        [Fact]
        public void VersionIsZeroUntilSetAndValidOnlyWhenEqual()
        {
            var cache = NewCache(1);
            // Zero, because NewCache deleted this Key's version entry.
            Assert.Equal(0, cache.Version(client));
            Assert.True(cache.SetVersion(client, 5));
            Assert.Equal(5, cache.Version(client));
            Assert.True(cache.IsValidVersion(5, client));
            // A version counts as valid only when it equals the stored one, so both 4 and 6 fail
            // against 5.
            Assert.False(cache.IsValidVersion(4, client));
            Assert.False(cache.IsValidVersion(6, client));
        }

        [Fact]
        public void OneValueIsStoredUpdatedAndReadBack()
        {
            var cache = NewCache(2);
            Item value;
            Assert.False(cache.TryGet(7, out value, client));
            Assert.Equal("default", cache.Get(7, client).Name);
            Assert.True(cache.TryAdd(7, new Item { Name = "added" }, client));
            Assert.True(cache.TryGet(7, out value, client));
            Assert.Equal("added", value.Name);
            Assert.True(cache.TryUpdate(7, new Item { Name = "updated" }, client));
            Assert.Equal("updated", cache.Get(7, client).Name);
        }

        [Fact]
        public void EntriesLieAtThePrefixedKeys()
        {
            var cache = NewCache(3);
            int count;
            cache.TryAdd(Items(42), 4, out count);
            object value;
            // With Key 3 and inner key 42, the value lies at Prefix + ".3:42", the version at
            // Prefix + ".v:3" and the key set at Prefix + ".3:Keys".
            Assert.True(client.TryGet(Prefix + ".3:42", out value));
            Assert.Equal("item 42", ((Item)value).Name);
            Assert.Equal(4, client.Get<int>(Prefix + ".v:3"));
            Assert.Equal(new[] { 42 }, client.Get<IEnumerable<int>>(Prefix + ".3:Keys"));
        }

        [Fact]
        public void LoadingADictionaryMergesItsKeysAndSetsTheVersion()
        {
            var cache = NewCache(4);
            int count;
            Assert.True(cache.TryAdd(Items(1, 2), 1, out count));
            Assert.True(cache.TryAdd(Items(2, 3), 2, out count));
            // The count covers only the second load's two values, while the key set is the union
            // {1, 2} ∪ {2, 3} = {1, 2, 3}.
            Assert.Equal(2, count);
            Assert.Equal(new[] { 1, 2, 3 }, cache.GetInnerKeys(client).OrderBy(k => k));
            Assert.Equal("item 3", cache.Get(3, client).Name);
            Assert.Equal(2, cache.Version(client));
        }

        [Fact]
        public void LoadingStopsAtAValueThatMemcachedRefuses()
        {
            var cache = NewCache(5);
            int count;
            cache.TryAdd(Items(1), 1, out count);
            var items = Items(2, 3, 4);
            // A 2 MiB name exceeds memcached's default 1 MB item limit, so the server refuses item
            // 3.
            items[3].Name = new string('x', 2 * 1024 * 1024);
            Assert.False(cache.TryAdd(items, 2, out count));
            // Item 2 was stored before the refusal, giving a count of 1. Yet the key set and
            // version below stay as the first load left them.
            Assert.Equal(1, count);
            Assert.Equal(new[] { 1 }, cache.GetInnerKeys(client));
            Assert.Equal(1, cache.Version(client));
        }

        [Fact]
        public void ReplacingWithADictionaryDeletesTheDroppedValues()
        {
            var cache = NewCache(6);
            int count;
            cache.TryAdd(Items(1, 2, 3), 1, out count);
            // Replacing {1, 2, 3} with {2, 4} should leave the key set {2, 4} and delete values 1
            // and 3.
            Assert.True(cache.TryUpdate(Items(2, 4), 2, out count));
            Assert.Equal(2, count);
            Assert.Equal(new[] { 2, 4 }, cache.GetInnerKeys(client).OrderBy(k => k));
            Item value;
            Assert.False(cache.TryGet(1, out value, client));
            Assert.False(cache.TryGet(3, out value, client));
            Assert.Equal("item 4", cache.Get(4, client).Name);
            Assert.Equal(2, cache.Version(client));
        }

        [Fact]
        public void TheKeySetHoldsTheRegisteredKeys()
        {
            var cache = NewCache(7);
            Assert.Empty(cache.GetInnerKeys(client));
            Assert.False(cache.ContainsKey(1, client));
            int count;
            cache.TryAdd(Items(1), 1, out count);
            Assert.True(cache.ContainsKey(1, client));
            Assert.False(cache.ContainsKey(2, client));
        }

        [Fact]
        public void ManyValuesAreReadByKeySetExclusionOrList()
        {
            var cache = NewCache(8);
            int count;
            cache.TryAdd(Items(1, 2, 3), 1, out count);
            Assert.Equal(new[] { "item 1", "item 2", "item 3" }, cache.Get(client).Select(v => v.Name).OrderBy(n => n));
            Assert.Equal(new[] { "item 1", "item 3" }, cache.GetExclude(new[] { 2 }, client).Select(v => v.Name).OrderBy(n => n));
            // The list form keeps the requested order and puts the default value where key 9 has
            // none.
            Assert.Equal(new[] { "item 3", "default" }, cache.Get(new[] { 3, 9 }, client).Select(v => v.Name));
        }

        [Fact]
        public void RemovingValuesUpdatesOrDropsTheKeySet()
        {
            var cache = NewCache(9);
            int count;
            cache.TryAdd(Items(1, 2, 3), 1, out count);
            Assert.True(cache.Remove(1, client));
            Assert.Equal(new[] { 2, 3 }, cache.GetInnerKeys(client).OrderBy(k => k));

            // A value that is already gone leaves its key registered.
            Assert.True(cache.Remove(2, client, false));
            // The false passed above removed value 2 but kept key 2. This second Remove finds no
            // value, returns false and leaves the set at {2, 3}.
            Assert.False(cache.Remove(2, client));
            Assert.Equal(new[] { 2, 3 }, cache.GetInnerKeys(client).OrderBy(k => k));

            cache.Remove(new[] { 3 }, client);
            Item value;
            Assert.False(cache.TryGet(3, out value, client));
            // Removing the last registered key leaves the key set empty.
            Assert.Empty(cache.GetInnerKeys(client));

            cache.TryAdd(Items(4), 2, out count);
            Assert.True(cache.RemoveKeys(client));
            Assert.Empty(cache.GetInnerKeys(client));
            // RemoveKeys clears only the key set; value 4 can still be read.
            Assert.Equal("item 4", cache.Get(4, client).Name);
        }

        private static Dictionary<int, Item> Items(params int[] keys)
        {
            // Each value is named "item " plus its key, e.g. key 3 gives "item 3".
            return keys.ToDictionary(k => k, k => new Item { Name = "item " + k });
        }

        /// <summary>
        /// A cache with the given Key whose values, key set and version are gone from the server.
        /// </summary>
        private TestCache NewCache(byte key)
        {
            var cache = new TestCache(key);
            // The range 0 to 49 covers every inner key these tests use, the highest being 42.
            cache.Remove(Enumerable.Range(0, 50), client);
            client.Remove(string.Format("{0}.v:{1}", Prefix, key));
            return cache;
        }
    }
}
