/*
 * Same caching contract as the BeIT variant, but built on an Enyim IMemcachedClient through
 * MemCachedClientWrap<string>, so every value is read back typed as a string. JSON text holds a
 * value, an empty string marks a cached absence, and null or JSON that throws FormatException
 * counts as a miss. Before reaching the server, keys longer than 250 characters or containing
 * space, control or non-ASCII characters are replaced by the SHA-256 digest written as 64 hex
 * characters. CachedSet writes with the CAS token from CachedGetUnique, and CachedAdd uses
 * memcached add, which stores only when the key is absent.
 */
extern alias Signed;
using System;

namespace Raldatro.Framework.Caching
{
    /// <summary>
    /// Memcached 缓存类。
    /// </summary>
    /// <typeparam name="TInput">输入类型</typeparam>
    /// <typeparam name="TOutput">输出类型</typeparam>
    class MemCached<TInput, TOutput> : AbstractCached<TInput, TOutput>
    {
        /// <summary>
        /// Typed as string because GetContent only ever writes strings, including the empty-string
        /// marker.
        /// </summary>
        private MemCachedClientWrap<string> Client { get; set; }

        /// <summary>
        /// 初始化类实例
        /// </summary>
        public MemCached()
            : base()
        {
            // Shared per TOutput full name through MemCachedProvider.
            Client = new MemCachedClientWrap<string>(MemCachedProvider.GetMemcached(typeof(TOutput)));
        }

        /// <summary>
        /// 通过Key从缓存中获取值
        /// </summary>
        /// <param name="key">索引Key</param>
        /// <returns>从Cache中获取的值</returns>
        protected override CachedValue CachedGet(string key)
        {
            // The wrapper applies the same key rewriting used on writes, so reads and writes reach
            // the same server key.
            string result = Client.Get(key);
            if (result == null)
                return null;

            // An empty string can only come from GetContent for a value with HasValue false, so a
            // known absence is cached without being looked up again.
            if (result == string.Empty)
                return new CachedValue() { HasValue = false };

            var value = new CachedValue();
            value.HasValue = true;

            try
            {
                value.Value = Signed.ServiceStack.Text.JsonSerializer.DeserializeFromString<TOutput>(result);
            }
            catch (FormatException) { return null; }

            return value;
        }

        /// <summary>
        /// 通过Key获取唯一标示
        /// </summary>
        /// <param name="key">索引Key</param>
        /// <returns>数据源的唯一标示</returns>
        protected override UInt64 CachedGetUnique(string key)
        {
            ulong unique;
            // Only the CAS token is kept; the value returned by Gets is discarded.
            Client.Gets(key, out unique);
            return unique;
        }

        /// <summary>
        /// 通过Key将Cache中的值删除
        /// </summary>
        /// <param name="key">索引Key</param>
        protected override void CachedRemove(string key)
        {
            Client.Delete(key);
        }

        /// <summary>
        /// 将值转换为写入Cache的内容
        /// </summary>
        /// <param name="value">被索引的值</param>
        /// <returns>无值时为空字符串，否则为JSON字符串</returns>
        private string GetContent(CachedValue value)
        {
            if (!value.HasValue)
                return string.Empty;

            return Signed.ServiceStack.Text.JsonSerializer.SerializeToString<object>(value.Value);
        }

        /// <summary>
        /// 通过Key将值放入Cache中
        /// </summary>
        /// <param name="input">通过该值创建Key</param>
        /// <param name="value">被索引的值</param>
        /// <param name="unique">用于写入内容前取得数据源变化</param>
        protected override void CachedSet(TInput input, CachedValue value, UInt64 unique)
        {
            var key = CreateKey(input);
            // A false result covers both a token that changed since CachedGetUnique and a missing
            // key; deleting the key makes the next read go back to the source instead of serving a
            // value that may be stale.
            if (!Client.CheckAndSet(key, GetContent(value), unique))
            {
                Client.Delete(key);
            }
        }

        /// <summary>
        /// 将值放入Cache中
        /// </summary>
        /// <param name="key">索引Key</param>
        /// <param name="value">要被索引的值</param>
        protected override void CachedAdd(string key, CachedValue value)
        {
            // The result is ignored, so if another writer already stored this key, its entry stays
            // in place.
            Client.Add(key, GetContent(value));
        }
    }
}
