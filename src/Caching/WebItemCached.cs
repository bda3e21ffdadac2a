using System;
using System.Web;

namespace Raldatro.Framework.Caching
{
    /// <summary>
    /// 请求缓存
    /// </summary>
    public class WebItemCached<TInput, TOutput> : AbstractCached<TInput, TOutput>
    {
        /// <summary>
        /// 使用 当前请求缓存 对象时，需要有一个二级缓存对象，用于二级缓存（应用程序缓存或Memcached缓存等）
        /// </summary>
        private ICached<TInput, TOutput> Cached { get; set; }

        /// <summary>
        /// 请求缓存-实例化
        /// </summary>
        public WebItemCached()
        {
            // With no second-level cache, a miss goes through the null cache straight to the data
            // function.
            this.Cached = NullCached<TInput, TOutput>.Instance;
        }

        /// <summary>
        /// 请求缓存-指定内嵌缓存对象实例化
        /// </summary>
        /// <param name="cached">提供内嵌一次缓存对象</param>
        public WebItemCached(ICached<TInput, TOutput> cached)
        {
            this.Cached = cached;
        }

        private TOutput GetCachedDataFunc(TInput input, Func<TInput, TOutput> getDataFunc)
        {
            return this.Cached.Get(input, getDataFunc);
        }

        public override TOutput Get(TInput input, Func<TInput, TOutput> getDataFunc)
        {
            // The base class sees the wrapper as its loader, so a request-level miss asks the
            // second-level cache, and only a miss there runs the caller's function; the function
            // goes with the call, so overlapping calls on one shared instance keep their own.
            return base.Get(input, x => this.GetCachedDataFunc(x, getDataFunc));
        }

        /// <summary>
        /// 获取缓存的版本
        /// </summary>
        /// <param name="key">缓存的键</param>
        /// <returns>请求缓存不记录版本，始终返回0</returns>
        protected override ulong CachedGetUnique(string key)
        {
            return 0;
        }

        protected override void CachedRemove(string key)
        {
            // Needs a live HttpContext; outside a request HttpContext.Current is null and these
            // calls throw.
            HttpContext.Current.Items.Remove(key);
        }

        protected override CachedValue CachedGet(string key)
        {
            return HttpContext.Current.Items[key] as CachedValue;
        }

        protected override void CachedSet(TInput input, CachedValue value, ulong unique)
        {
            HttpContext.Current.Items[this.CreateKey(input)] = value;
        }

        private static object _Locker = new object();
        protected override void CachedAdd(string key, CachedValue value)
        {
            // The lock is static, so it is shared by every instance with the same type arguments.
            lock (_Locker)
            {
                // An existing entry is kept, so the first value added for a key wins.
                if (!HttpContext.Current.Items.Contains(key))
                    HttpContext.Current.Items.Add(key, value);
            }
        }
    }
}
