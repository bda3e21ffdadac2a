/*
 * Chooses the cache backend on each Create call from the cache connection string configured for
 * the output type. A ConfigItemException from the lookup, a missing provider name, or any provider
 * other than memcached yields an in-process cache. CachedValue is the stored wrapper that tells an
 * absent entry apart from a remembered empty one.
 */
using Raldatro.Framework.Configuration;
using System;

namespace Raldatro.Framework.Caching
{
    /// <summary>
    /// 缓存生成工厂
    /// </summary>
    public class CachedFactory : ICachedFactory
    {
        /// <summary>
        /// 创建一个缓存实例
        /// </summary>
        public virtual ICached<TInput, TOutput> Create<TInput, TOutput>()
        {
            ConnectionString c = null;

            try
            {
                c = Config.GetConnectionString(ConnectionStringCategory.Cache, typeof(TOutput), 0);
            }
            catch (ConfigItemException)
            {
                //如果无法创建，就使用进程缓存
                return new InProcessCached<TInput, TOutput>();
            }

            // The name is compared after lowering, so Memcached and MEMCACHED also select the
            // memcached backend.
            if (c.ProviderName != null && c.ProviderName.ToLower() == "memcached")
            {
                return new MemCached<TInput, TOutput>();
            }
            else
            {
                return new InProcessCached<TInput, TOutput>();
            }
        }
    }

    /// <summary>
    /// 缓存值
    /// </summary>
    public class CachedValue
    {
        /// <summary>
        /// 缓存中是否有值
        /// </summary>
        public bool HasValue { get; set; }

        /// <summary>
        /// 值
        /// </summary>
        public object Value { get; set; }
    }
}
