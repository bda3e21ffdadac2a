/*
 * Checks the cache that CachedFactory gives for Order, which keeps values on the memcached server
 * and reads them back from there. A Set with a current unique replaces the item, and a Set with a
 * stale unique deletes it.
 */
using System;
using Raldatro.Framework.Caching;
using Xunit;

namespace Raldatro.Framework.Tests
{
    public class MemCachedTests
    {
        private readonly string Id = Guid.NewGuid().ToString();

        private string Key
        {
            get { return typeof(Order).FullName + ":" + this.Id; }
        }

        [Fact]
        public void FactoryCacheLoadsOnceThenServesFromServer()
        {
            var cache = new CachedFactory().Create<string, Order>();
            var calls = 0;
            cache.Get(this.Id, x => { calls++; return new Order { Id = 1, Name = "first" }; });
            Assert.Contains("first", MemcachedServer.Send("get " + this.Key));

            MemcachedServer.Set(this.Key, 0, "{\"Id\":1,\"Name\":\"changed\"}");
            Assert.Equal("changed", cache.Get(this.Id, x => { calls++; return null; }).Name);
            Assert.Equal(1, calls);
        }

        [Fact]
        public void SetReplacesWithCurrentUniqueAndRemovesOnStaleOne()
        {
            var cache = new CachedFactory().Create<string, Order>();
            cache.Get(this.Id, x => null);
            // The null from the first loader is cached, so this loader is not run and its Order is
            // not returned.
            Assert.Null(cache.Get(this.Id, x => new Order()));
            var unique = cache.GetUnique(this.Id);

            cache.Set(this.Id, new Order { Name = "second" }, unique);
            Assert.Equal("second", cache.Get(this.Id, x => null).Name);

            cache.Set(this.Id, new Order { Name = "third" }, unique);
            // The Set above made the unique stale, so this one leaves no item on the server.
            Assert.Equal("END\r\n", MemcachedServer.Send("get " + this.Key));
        }
    }
}
