/*
 * Defers cache maintenance until a unit of work finishes: OnCacheInsert, OnCacheUpdate,
 * OnCacheDelete and OnCacheRefresh only queue a CacheUpdateData in the matching queue.
 * OnCommitCompleted drains the queues in the order adds, updates, deletes, refreshes and hands
 * each item to the subclass. OnCommitException drains the add, update and delete queues by
 * removing each key, so the next read reloads from the data source. CacheEraser removes the entry
 * for every kind of change, while CacheHolder writes the new value for updates and removes the
 * entry otherwise.
 */
using Raldatro.Framework.Caching;
using Raldatro.Framework.Data;
using System.Collections.Generic;
namespace Raldatro.Framework.Infrastructure
{
    internal abstract class CacheRefresh<TInput, TOutput>
    {
        /// <summary>
        /// The cache that the queued changes are applied to; it is required, so the constructor
        /// rejects null.
        /// </summary>
        internal ICached<TInput, TOutput> Cached { get; private set; }

        private System.Func<TOutput, TInput> KeyExpression { get; set; }

        /// <summary>
        /// Holds the pending changes between a repository call and the commit event; each strategy
        /// instance has its own list.
        /// </summary>
        private ChangeList<CacheUpdateData<TInput, TOutput>> CacheChangeList { get; set; }

        public CacheRefresh(ICached<TInput, TOutput> cached)
        {
            if (cached == null)
                throw new System.ArgumentNullException("cached");

            this.CacheChangeList = new ChangeList<CacheUpdateData<TInput, TOutput>>();
            this.Cached = cached;
        }

        /// <summary>
        /// 提交异常处理
        /// </summary>
        public void OnCommitException()
        {
            CacheUpdateData<TInput, TOutput> item;
            // Rollback does not restore old values: each key touched by the failed work is simply
            // removed from the cache.
            while (this.CacheChangeList.Addeds.TryDequeue(out item))
            {
                this.Cached.Remove(item.Id);
            }

            while (this.CacheChangeList.Updateds.TryDequeue(out item))
            {
                this.Cached.Remove(item.Id);
            }

            while (this.CacheChangeList.Deleteds.TryDequeue(out item))
            {
                this.Cached.Remove(item.Id);
            }
        }

        /// <summary>
        /// 提交后处理缓存更新
        /// </summary>
        public void OnCommitCompleted()
        {
            // Queues are drained by kind, not in the order the calls were made, so for a key with
            // several queued changes the last one applied is the one whose queue comes later.
            CacheUpdateData<TInput, TOutput> item;
            while (this.CacheChangeList.Addeds.TryDequeue(out item))
            {
                this.CachedInsert(this.Cached, item);
            }

            while (this.CacheChangeList.Updateds.TryDequeue(out item))
            {
                this.CachedUpdate(this.Cached, item);
            }

            while (this.CacheChangeList.Deleteds.TryDequeue(out item))
            {
                this.CachedDelete(this.Cached, item);
            }

            while (this.CacheChangeList.Refreshs.TryDequeue(out item))
            {
                this.CachedRefresh(this.Cached, item);
            }
        }

        /// <summary>
        /// 缓存插入
        /// </summary>
        protected abstract void CachedInsert(ICached<TInput, TOutput> cached, CacheUpdateData<TInput, TOutput> data);

        /// <summary>
        /// 缓存更新
        /// </summary>
        protected abstract void CachedUpdate(ICached<TInput, TOutput> cached, CacheUpdateData<TInput, TOutput> data);

        /// <summary>
        /// 缓存删除
        /// </summary>
        protected abstract void CachedDelete(ICached<TInput, TOutput> cached, CacheUpdateData<TInput, TOutput> data);

        /// <summary>
        /// 缓存刷新
        /// </summary>
        protected abstract void CachedRefresh(ICached<TInput, TOutput> cached, CacheUpdateData<TInput, TOutput> data);

        /// <summary>
        /// 获取ID
        /// </summary>
        protected virtual TInput GetId(TOutput entity)
        {
            return this.KeyExpression(entity);
        }

        internal void OnCacheInsert(TInput id)
        {
            this.CacheChangeList.Addeds.Enqueue(new CacheUpdateData<TInput, TOutput>(id));
        }

        internal void OnCacheUpdate(TInput id, TOutput value, ulong unique)
        {
            // Only updates carry a value and a unique; the other queues store the key alone, since
            // removing an entry needs nothing else.
            this.CacheChangeList.Updateds.Enqueue(new CacheUpdateData<TInput, TOutput>(id, value, unique));
        }

        internal void OnCacheDelete(TInput id)
        {
            this.CacheChangeList.Deleteds.Enqueue(new CacheUpdateData<TInput, TOutput>(id));
        }

        internal void OnCacheRefresh(TInput id)
        {
            this.CacheChangeList.Refreshs.Enqueue(new CacheUpdateData<TInput, TOutput>(id));
        }
    }

    /// <summary>
    /// 缓存移除策略，将在数据修改后变化时移除缓存
    /// </summary>
    internal class CacheEraser<TInput, TOutput> : CacheRefresh<TInput, TOutput>
    {
        public CacheEraser(ICached<TInput, TOutput> cached) : base(cached)
        {
        }

        protected override void CachedInsert(ICached<TInput, TOutput> cached, CacheUpdateData<TInput, TOutput> data)
        {
            cached.Remove(data.Id);
        }

        protected override void CachedUpdate(ICached<TInput, TOutput> cached, CacheUpdateData<TInput, TOutput> data)
        {
            // Eraser never writes values, so the next Get after commit goes to the loader and
            // reads the committed row.
            cached.Remove(data.Id);
        }

        protected override void CachedDelete(ICached<TInput, TOutput> cached, CacheUpdateData<TInput, TOutput> data)
        {
            cached.Remove(data.Id);
        }

        protected override void CachedRefresh(ICached<TInput, TOutput> cached, CacheUpdateData<TInput, TOutput> data)
        {
            cached.Remove(data.Id);
        }
    }

    /// <summary>
    /// 缓存维持策略，将在数据修改后变化时自动更新缓存
    /// </summary>
    internal class CacheHolder<TInput, TOutput> : CacheRefresh<TInput, TOutput>
    {
        public CacheHolder(ICached<TInput, TOutput> cached) : base(cached)
        {
        }

        protected override void CachedInsert(ICached<TInput, TOutput> cached, CacheUpdateData<TInput, TOutput> data)
        {
            // Inserts are removed rather than written, so a key that was cached as empty before
            // the insert no longer hides the new row.
            cached.Remove(data.Id);
        }

        protected override void CachedUpdate(ICached<TInput, TOutput> cached, CacheUpdateData<TInput, TOutput> data)
        {
            // Passes the unique captured before the repository update to the cache's conditional
            // Set, together with the new value.
            cached.Set(data.Id, data.Value, data.Unique);
        }

        protected override void CachedDelete(ICached<TInput, TOutput> cached, CacheUpdateData<TInput, TOutput> data)
        {
            cached.Remove(data.Id);
        }

        protected override void CachedRefresh(ICached<TInput, TOutput> cached, CacheUpdateData<TInput, TOutput> data)
        {
            cached.Remove(data.Id);
        }
    }
}
