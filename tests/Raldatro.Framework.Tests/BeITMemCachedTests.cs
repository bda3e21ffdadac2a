/*
 * Exercises BeITMemCached<string, Order> against a live memcached server and checks what each call
 * leaves there through MemcachedServer's raw text protocol. Tests build server keys the same way
 * the cache is expected to, so a direct get or set reaches the same item the cache uses.
 */
using System;
using System.Linq;
using Raldatro.Framework.Caching;
using Raldatro.Framework.Caching.Library.BeITMemCached;
using Xunit;

namespace Raldatro.Framework.Tests
{
    public class BeITMemCachedTests
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets a fresh GUID and stays apart from
        /// the others on the shared server.
        /// </summary>
        private readonly string Id = Guid.NewGuid().ToString();

        private string Key
        {
            get { return typeof(Order).FullName + ":" + this.Id; }
        }

        [Fact]
        public void GetLoadsOnceThenServesFromServerNullIncluded()
        {
            var cache = new BeITMemCached<string, Order>();
            var missing = Guid.NewGuid().ToString();
            var calls = 0;
            cache.Get(this.Id, x => { calls++; return new Order { Id = 1, Name = "first" }; });
            // The loader's null is remembered as well, so the loader for this key must not run
            // again later.
            cache.Get(missing, x => { calls++; return null; });
            Assert.Contains("first", MemcachedServer.Send("get " + this.Key));

            // Overwriting the item behind the cache's back shows that the next Get reads the
            // server, not a local copy. The count stays at 2 because neither loader below runs.
            MemcachedServer.Set(this.Key, 2, "{\"Id\":1,\"Name\":\"changed\"}");
            Assert.Equal("changed", cache.Get(this.Id, x => { calls++; return null; }).Name);
            Assert.Null(cache.Get(missing, x => { calls++; return new Order(); }));
            Assert.Equal(2, calls);
        }

        [Fact]
        public void SetReplacesWithCurrentUniqueDeletesOnStaleOneAndRemoveDrops()
        {
            var cache = new BeITMemCached<string, Order>();
            cache.Get(this.Id, x => new Order { Name = "first" });
            var unique = cache.GetUnique(this.Id);

            cache.Set(this.Id, new Order { Name = "second" }, unique);
            Assert.Equal("second", cache.Get(this.Id, x => null).Name);

            // The Set above made this unique stale, so this Set deletes the item. END alone is
            // memcached's reply to a get that finds nothing.
            cache.Set(this.Id, new Order { Name = "third" }, unique);
            Assert.Equal("END\r\n", MemcachedServer.Send("get " + this.Key));

            cache.Get(this.Id, x => new Order { Name = "fourth" });
            // Remove drops the item, so the next Get runs its loader.
            cache.Remove(this.Id);
            Assert.Equal("fifth", cache.Get(this.Id, x => new Order { Name = "fifth" }).Name);
        }

        [Fact]
        public void ServerErrorRaisesAndLaterCallsStillWork()
        {
            var cache = new BeITMemCached<string, Order>();
            // Far past memcached's 1 MB item limit even when compressed.
            var tooLarge = string.Concat(Enumerable.Range(0, 100000).Select(i => Guid.NewGuid().ToString("N")));
            Assert.Throws<MemcachedClientException>(() => cache.Add(this.Id, new Order { Name = tooLarge }));

            Assert.Equal("small", cache.Get(this.Id, x => new Order { Name = "small" }).Name);
        }

        [Fact]
        public void KeyPastTheServersLimitInBytesIsHashed()
        {
            var cache = new BeITMemCached<string, Order>();
            // 100 characters, but 300 bytes in UTF-8: past memcached's 250-byte key limit.
            var id = new string('订', 100) + this.Id;
            cache.Get(id, x => new Order { Name = "first" });
            // The second Get finds the item under the same long key without loading, so the key
            // the cache sends is the same on each call.
            Assert.Equal("first", cache.Get(id, x => null).Name);
        }
    }
}
