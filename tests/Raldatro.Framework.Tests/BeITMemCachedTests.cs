using System;
using Raldatro.Framework.Caching;
using Xunit;

namespace Raldatro.Framework.Tests
{
    public class BeITMemCachedTests
    {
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
            cache.Get(missing, x => { calls++; return null; });
            Assert.Contains("first", MemcachedServer.Send("get " + this.Key));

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

            cache.Set(this.Id, new Order { Name = "third" }, unique);
            Assert.Equal("END\r\n", MemcachedServer.Send("get " + this.Key));

            cache.Get(this.Id, x => new Order { Name = "fourth" });
            cache.Remove(this.Id);
            Assert.Equal("fifth", cache.Get(this.Id, x => new Order { Name = "fifth" }).Name);
        }
    }
}
