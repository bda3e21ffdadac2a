/*
 * Checks how Config picks a connection string for a type and category, and which cache
 * CachedFactory hands out for each value type. A type's own entry, named category:type full name,
 * wins over the plain category entry; Note, which has no entry of its own, falls back to the plain
 * one.
 */
using Raldatro.Framework.Caching;
using Raldatro.Framework.Configuration;
using Xunit;

namespace Raldatro.Framework.Tests
{
    public class Note
    {
    }

    public class ConfigTests
    {
        [Fact]
        public void TypeEntryComesBeforeCategoryEntryAndSourcesTakeDefaultPort()
        {
            var own = Config.GetConnectionString(ConnectionStringCategory.Memcached, typeof(ConfigTests), 11211);
            Assert.Equal("Memcached:Raldatro.Framework.Tests.ConfigTests", own.Name);
            // cache-a takes the default port 11211 passed in, while cache-b keeps the port it
            // names.
            Assert.Equal(new[] { "cache-a:11211", "cache-b:11000" }, own.DataSource.GetStrings());
            Assert.Equal("app", own.UserID);
            Assert.Equal("secret", own.Password);

            Assert.Equal("Memcached", Config.GetConnectionString(ConnectionStringCategory.Memcached, typeof(Note), 11211).Name);
            // With no entry for the Cache category at all, the lookup throws.
            Assert.Throws<ConfigItemException>(() => Config.GetConnectionString(ConnectionStringCategory.Cache, typeof(ConfigTests), 0));
        }

        [Fact]
        public void FactoryGivesInProcessCacheUnlessProviderIsMemcached()
        {
            var factory = new CachedFactory();
            var noEntry = factory.Create<int, ConfigTests>();
            Assert.IsType<InProcessCached<int, ConfigTests>>(noEntry);
            Assert.IsType<InProcessCached<int, Note>>(factory.Create<int, Note>());
            Assert.IsNotType<InProcessCached<int, Order>>(factory.Create<int, Order>());

            var calls = 0;
            var value = new ConfigTests();
            noEntry.Get(-7, x => { calls++; return value; });
            // The same instance comes back and the loader ran once, so the in-process cache holds
            // the object itself.
            Assert.Same(value, noEntry.Get(-7, x => { calls++; return null; }));
            Assert.Equal(1, calls);
        }
    }
}
