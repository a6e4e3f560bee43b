/*
 * Loads three cities into memcached through CityCache at version 1, then prints the count, the
 * version and the names. It then replaces them with a dictionary that lacks key 1 and adds key 4,
 * at version 2, prints the keys and names, removes key 3 and prints the keys again.
 */
namespace Obravel.Cache.Example
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Enyim.Caching;
    using Obravel.Cache.Base;

    public class City
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// The cities, kept in memcached under Key 1.
    /// </summary>
    public class CityCache : BaseCache<int, City>
    {
        protected override byte Key
        {
            get { return 1; }
        }
    }

    public static class Program
    {
        public static void Main()
        {
            var cache = new CityCache();
            int count;
            var cities = new Dictionary<int, City>
            {
                { 1, new City { Name = "Lisbon" } },
                { 2, new City { Name = "Porto" } },
                { 3, new City { Name = "Faro" } }
            };
            cache.TryAdd(cities, 1, out count);
            using (var client = new MemcachedClient())
            {
                Console.WriteLine("Loaded {0} values, version {1}: {2}", count, cache.Version(client), Names(cache.Get(client)));
            }

            cities.Remove(1);
            cities.Add(4, new City { Name = "Braga" });
            // The tests expect a replace to delete values whose keys are missing from the new
            // dictionary. Here the key set goes from {1, 2, 3} to {2, 3, 4}, and Lisbon is no
            // longer read back.
            cache.TryUpdate(cities, 2, out count);
            using (var client = new MemcachedClient())
            {
                Console.WriteLine("Replaced, version {0}: keys {1}; values {2}", cache.Version(client), Keys(cache, client), Names(cache.Get(client)));
                cache.Remove(3, client);
                Console.WriteLine("Removed 3: keys {0}", Keys(cache, client));
            }
        }

        private static string Keys(CityCache cache, IMemcachedClient client)
        {
            // Sorted so the printed order does not depend on the order the key set comes back in.
            return string.Join(", ", cache.GetInnerKeys(client).OrderBy(k => k));
        }

        private static string Names(IEnumerable<City> cities)
        {
            return string.Join(", ", cities.Select(c => c.Name));
        }
    }
}
