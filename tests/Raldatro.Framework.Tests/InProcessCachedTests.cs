/*
 * Tests InProcessCached on its own: one load per key, nulls remembered, compare-and-set through
 * uniques, Add and SetNull, and regions that split the key space.
 */
using System;
using Raldatro.Framework.Caching;
using Xunit;

namespace Raldatro.Framework.Tests
{
    public class InProcessCachedTests
    {
        /// <summary>
        /// Fresh GUID keys per test, so tests never reuse each other's keys.
        /// </summary>
        private readonly string A = Guid.NewGuid().ToString();
        private readonly string B = Guid.NewGuid().ToString();

        [Fact]
        public void GetLoadsOncePerKeyAndRemembersNull()
        {
            var cache = new InProcessCached<string, string>();
            var calls = 0;
            Func<string, string> load = x => { calls++; return x == this.A ? "a" : null; };

            // The batch returns values in key order and calls the loader once per key: A gives a
            // and B gives null.
            Assert.Equal(new[] { "a", null }, cache.Get(new[] { this.A, this.B }, load));
            Assert.Equal("a", cache.Get(this.A, load));
            Assert.Null(cache.Get(this.B, load));
            Assert.Equal(2, calls);
        }

        [Fact]
        public void SetReplacesOnlyWhileUniqueIsCurrent()
        {
            var cache = new InProcessCached<string, string>();
            cache.Get(this.A, x => "first");
            var unique = cache.GetUnique(this.A);
            // A loaded entry has a nonzero unique. The stale Set below shows that 0 stands for no
            // entry.
            Assert.NotEqual(0UL, unique);

            cache.Set(this.A, "second", unique);
            Assert.Equal("second", cache.Get(this.A, x => "loaded"));

            // The Set above made this unique stale, so this Set removes the entry instead of
            // writing third.
            cache.Set(this.A, "third", unique);
            Assert.Equal(0UL, cache.GetUnique(this.A));
            Assert.Equal("loaded", cache.Get(this.A, x => "loaded"));
        }

        [Fact]
        public void AddKeepsEntryRemoveDropsItAndSetNullCachesNoData()
        {
            var cache = new InProcessCached<string, string>();
            cache.Add(this.A, "first");
            cache.Add(this.A, "second");
            Assert.Equal("first", cache.Get(this.A, x => "loaded"));

            cache.Remove(this.A);
            // SetNull caches a null, so the loader is not run.
            cache.SetNull(this.A);
            Assert.Null(cache.Get(this.A, x => "loaded"));
        }

        [Fact]
        public void SetRegionGivesOwnKeySpace()
        {
            var plain = new InProcessCached<string, string>();
            // The region instance keeps its own entries: it does not see plain's A, and its own
            // load does not overwrite plain's A.
            var region = new InProcessCached<string, string>().SetRegion<Order>(o => o.Name);
            plain.Add(this.A, "plain");

            Assert.Equal("region", region.Get(this.A, x => "region"));
            Assert.Equal("plain", plain.Get(this.A, x => "loaded"));
        }
    }
}
