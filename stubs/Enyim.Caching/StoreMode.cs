// Stand-in for the Enyim.Caching memcached client, which no package registry here serves.
namespace Enyim.Caching.Memcached
{
    /// <summary>
    /// The memcached storage command a store uses; its lower-case name is the command.
    /// </summary>
    public enum StoreMode
    {
        Set
    }
}
