/*
 * Keeps one MemcachedClient per type full name, built on first request from that type's Memcached
 * connection string with 11211 as the default port. Lookups that hit skip the lock, and the second
 * check inside the lock stops two threads that both missed from each building a client.
 */
using Raldatro.Framework.Caching.Library;
using Raldatro.Framework.Configuration;
using System;
using Raldatro.Framework.Caching.Library.BeITMemCached;
using System.Collections.Concurrent;

namespace Raldatro.Framework.Caching
{
    internal class BeITMemCachedProvider
    {
        private static ConcurrentDictionary<string, MemcachedClient> _memcachedCollection = new ConcurrentDictionary<string, MemcachedClient>();
        public static MemcachedClient GetMemcached(Type type)
        {
            var key = type.FullName;
            if (!_memcachedCollection.ContainsKey(key))
            {
                lock (_memcachedCollection)
                {
                    if (!_memcachedCollection.ContainsKey(key))
                    {
                        var cs = Config.GetConnectionString(ConnectionStringCategory.Memcached, type, 11211);
                        // Setup runs once per connection string name, so types that resolve to the
                        // same name share one named instance from GetInstance.
                        if (!MemcachedClient.Exists(cs.Name))
                            MemcachedClient.Setup(cs.Name, cs.DataSource.GetStrings());
                        MemcachedClient mc = MemcachedClient.GetInstance(cs.Name);
                        // These settings are applied again each time a new type first resolves to
                        // an already set-up instance.
                        mc.SendReceiveTimeout = 5000;
                        mc.MinPoolSize = 5;
                        mc.MaxPoolSize = 100;

                        _memcachedCollection.TryAdd(key, mc);
                    }
                }
            }

            return _memcachedCollection[key];
        }
    }
}
