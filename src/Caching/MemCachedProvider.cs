/*
 * Keeps one Enyim client per type full name, built on first request from that type's Memcached
 * connection string with 11211 as the default port. Every data source becomes a server endpoint,
 * the binary protocol is used, and plain-text authentication is added when a user ID is set. An
 * unlocked check lets hits skip the lock, and the check repeated inside the lock stops two threads
 * that both missed from each creating a client.
 */
using Enyim.Caching;
using Enyim.Caching.Configuration;
using Enyim.Caching.Memcached;
using Raldatro.Framework.Configuration;
using System;
using System.Collections.Concurrent;
using System.Net;

namespace Raldatro.Framework.Caching
{
    internal class MemCachedProvider
    {
        private static ConcurrentDictionary<string, IMemcachedClient> _memcachedCollection = new ConcurrentDictionary<string, IMemcachedClient>();
        public static IMemcachedClient GetMemcached(Type type)
        {
            var key = type.FullName;
            if (!_memcachedCollection.ContainsKey(key))
            {
                lock (_memcachedCollection)
                {
                    if (!_memcachedCollection.ContainsKey(key))
                    {
                        ConnectionString cs = Config.GetConnectionString(ConnectionStringCategory.Memcached, type, 11211);

                        var config = new MemcachedClientConfiguration();
                        foreach (DataSource ds in cs.DataSource)
                        {
                            // IPAddress.Parse accepts only numeric addresses, so a host name in
                            // the connection string throws FormatException here.
                            config.Servers.Add(new IPEndPoint(IPAddress.Parse(ds.Host), ds.Port));
                        }
                        // Memcached SASL authentication works only over the binary protocol, so
                        // this setting is needed for the authenticator below.
                        config.Protocol = MemcachedProtocol.Binary;

                        // 认证类
                        if (!string.IsNullOrEmpty(cs.UserID))
                        {
                            config.Authentication.Type = typeof(PlainTextAuthenticator);
                            config.Authentication.Parameters["userName"] = cs.UserID;
                            config.Authentication.Parameters["password"] = cs.Password;
                        }
                        MemcachedClient mc = new MemcachedClient(config);

                        _memcachedCollection.TryAdd(key, mc);
                    }
                }
            }

            return _memcachedCollection[key];
        }
    }
}
