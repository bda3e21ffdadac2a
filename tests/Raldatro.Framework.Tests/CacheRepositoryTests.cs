/*
 * Tests CacheRepository, which puts a cache from CachedFactory in front of an IRepository and uses
 * a UnitOfWorkManage to decide when changes reach the cache. ProductRepository is the store: it
 * holds products in a list and counts Query calls, so each test can tell whether a load came from
 * the cache or from the store. The Eraser strategy drops changed entries on commit, so the next
 * load queries again. The Holder strategy writes the new entity on commit, so no query is needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Raldatro.Framework.Caching;
using Raldatro.Framework.Infrastructure;
using Xunit;

namespace Raldatro.Framework.Tests
{
    public class Product
    {
        public int Id { get; set; }

        public string Code { get; set; }

        public string Name { get; set; }
    }

    /// <summary>
    /// The store that a caller hands to CacheRepository, kept in memory; counts its queries.
    /// </summary>
    public class ProductRepository : IRepository<Product, int>
    {
        public List<Product> Items { get; } = new List<Product>();

        public int Queries { get; private set; }

        /// <summary>
        /// Counts calls, not rows: one query that returns many products counts once.
        /// </summary>
        public IQueryable<Product> Query()
        {
            this.Queries++;
            return this.Items.AsQueryable();
        }

        public void Insert(Product entity)
        {
            this.Items.Add(entity);
        }

        public void Update(Product entity)
        {
            // Expects the product to be present. Otherwise FindIndex gives -1 and the indexer
            // throws.
            this.Items[this.Items.FindIndex(p => p.Id == entity.Id)] = entity;
        }

        public void Delete(Product entity)
        {
            this.Items.RemoveAll(p => p.Id == entity.Id);
        }
    }

    public class CacheRepositoryTests
    {
        /// <summary>
        /// Advanced by 10 per test instance, so each test owns Id to Id+9. Id and Id+1 are stored
        /// products, and Id+9 is an id that is never stored.
        /// </summary>
        private static int LastId;

        // HttpRuntime.Cache is shared by every test, so each test takes ids of its own.
        private readonly int Id = Interlocked.Add(ref LastId, 10);

        private readonly ProductRepository Repository = new ProductRepository();

        private readonly UnitOfWorkManage Uow = new UnitOfWorkManage();

        public CacheRepositoryTests()
        {
            this.Repository.Items.Add(new Product { Id = this.Id, Code = "A" + this.Id, Name = "a" });
            this.Repository.Items.Add(new Product { Id = this.Id + 1, Code = "B" + this.Id, Name = "b" });
        }

        /// <summary>
        /// Every repository made here takes its id from Product.Id; only the refresh strategy
        /// varies.
        /// </summary>
        private CacheRepository<Product, int> Create(CacheRefreshStrategy strategy)
        {
            return new CacheRepository<Product, int>(this.Repository, this.Uow, new CachedFactory(), strategy, p => p.Id);
        }

        [Fact]
        public void LoadQueriesOncePerIdAndRemembersMissing()
        {
            var cached = new CacheRepository<Product, int>(this.Repository, this.Uow, new CachedFactory(), p => p.Id);
            Assert.Equal("a", cached.Load(this.Id).Name);
            Assert.Null(cached.Load(this.Id + 9));
            var many = cached.Load(new[] { this.Id, this.Id + 1, this.Id + 9 });
            Assert.Equal(new[] { "a", "b", null }, many.Select(p => p == null ? null : p.Name));
            // The two single loads make one query each, and the batch makes one in all. Of the
            // batch's ids, Id is already cached and Id+9 is cached as missing.
            Assert.Equal(3, this.Repository.Queries);
        }

        [Fact]
        public void LoadByKeyGoesThroughKeyAndIdCaches()
        {
            var cached = this.Create(CacheRefreshStrategy.Eraser).AddKey(p => p.Code);
            Assert.Equal(this.Id + 1, cached.Load(p => p.Code, "B" + this.Id).Id);
            Assert.Equal(this.Id + 1, cached.Load(p => p.Code, "B" + this.Id).Id);
            Assert.Null(cached.Load(p => p.Code, "missing" + this.Id));
            Assert.Equal(3, this.Repository.Queries);

            // Loading by a key that was never registered with AddKey fails, and so does
            // registering the same key twice.
            Assert.Throws<FrameworkException>(() => cached.Load(p => p.Name, "b"));
            Assert.Throws<FrameworkException>(() => cached.AddKey(p => p.Code));
        }

        [Fact]
        public void EraserRemovesChangedEntriesOnCommit()
        {
            var cached = this.Create(CacheRefreshStrategy.Eraser);
            cached.Load(this.Id);
            cached.Update(new Product { Id = this.Id, Code = "A" + this.Id, Name = "a2" });
            // The store already holds a2, but until the commit the cached a is still served.
            Assert.Equal("a", cached.Load(this.Id).Name);
            this.Uow.Commit(() => { });
            Assert.Equal("a2", cached.Load(this.Id).Name);

            cached.Delete(cached.Load(this.Id));
            this.Uow.Commit(() => { });
            Assert.Null(cached.Load(this.Id));
        }

        [Fact]
        public void HolderWritesUpdatedEntityOnCommit()
        {
            var cached = this.Create(CacheRefreshStrategy.Holder);
            cached.Load(this.Id);
            cached.Update(new Product { Id = this.Id, Code = "A" + this.Id, Name = "a2" });
            this.Uow.Commit(() => { });
            Assert.Equal("a2", cached.Load(this.Id).Name);
            // The count of 1 shows that the read after commit came from the entry Holder wrote,
            // not from the store.
            Assert.Equal(1, this.Repository.Queries);
        }

        [Fact]
        public void FailedCommitRethrowsAndDropsQueuedEntries()
        {
            var cached = this.Create(CacheRefreshStrategy.Holder);
            cached.Load(this.Id);
            cached.Update(new Product { Id = this.Id, Code = "A" + this.Id, Name = "a2" });
            Assert.Throws<InvalidOperationException>(() => this.Uow.Commit(() => { throw new InvalidOperationException(); }));
            // After the exception the cache no longer serves a, so the load queries the store a
            // second time. It finds a2 because ProductRepository.Update had already written it to
            // the list.
            Assert.Equal("a2", cached.Load(this.Id).Name);
            Assert.Equal(2, this.Repository.Queries);
        }
    }
}
