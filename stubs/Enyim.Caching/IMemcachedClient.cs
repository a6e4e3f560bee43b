// Stand-in for the Enyim.Caching memcached client, which no package registry here serves.
namespace Enyim.Caching
{
    using System;
    using Enyim.Caching.Memcached;

    /// <summary>
    /// A client of a memcached server.
    /// </summary>
    public interface IMemcachedClient : IDisposable
    {
        bool TryGet(string key, out object value);

        T Get<T>(string key);

        bool Store(StoreMode mode, string key, object value);

        bool Remove(string key);
    }
}
