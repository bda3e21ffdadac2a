/*
 * Stores cached outputs in the ASP.NET runtime cache with a five-minute sliding expiration,
 * tagging each value with a number from an IdGenerator. A read returns that tag (0 when the key is
 * absent), and a later CachedSet writes only if the key still carries the same tag. Otherwise it
 * drops the entry, so a writer holding an outdated tag never overwrites a newer value.
 */
using System;
using System.Web;

using Raldatro.Framework.Data;

namespace Raldatro.Framework.Caching
{
    /// <summary>
    /// 进程级别的缓存
    /// </summary>
    public class InProcessCached<TInput, TOutput> : AbstractCached<TInput, TOutput>
    {
        private IdGenerator _Generator = new IdGenerator();

        //创建值对象
        protected override CachedValue CreateCachedValue(TOutput output)
        {
            return new InProcessCachedValue() { HasValue = output != null, Value = output, Unique = (ulong)_Generator.Next() };
        }
        //获取
        protected override CachedValue CachedGet(string key)
        {
            return HttpRuntime.Cache.Get(key) as CachedValue;
        }
        protected override ulong CachedGetUnique(string key)
        {
            CachedValue value = CachedGet(key);
            return value == null ? 0 : (value as InProcessCachedValue).Unique;
        }

        /// <summary>
        /// Static field of a generic class, so there is one lock per closed TInput/TOutput type,
        /// shared by all its instances.
        /// </summary>
        private static object _Locker = new object();
        //移除
        protected override void CachedRemove(string key)
        {
            HttpRuntime.Cache.Remove(key);
        }
        //设置
        protected override void CachedSet(TInput input, CachedValue value, ulong unique)
        {
            lock (_Locker)
            {
                // The tag check and the insert run under the lock so no other CachedSet of this
                // type can change the entry in between.
                if (GetUnique(input) == unique)
                {
                    HttpRuntime.Cache.Insert(CreateKey(input), value, null, System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes(5));
                    return;
                }
            }
            // On a tag mismatch the entry is removed rather than kept.
            HttpRuntime.Cache.Remove(CreateKey(input));
        }
        //新增
        protected override void CachedAdd(string key, CachedValue value)
        {
            // Unlike Insert, Cache.Add leaves an existing entry for the key in place.
            HttpRuntime.Cache.Add(key, value, null, System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes(5), System.Web.Caching.CacheItemPriority.Normal, null);
        }
    }

    internal class InProcessCachedValue : CachedValue
    {
        public ulong Unique { get; set; }
    }
}
