// Stand-in for the EnyimMemcached client (not served here): only the members that Raldatro.Framework calls.
using Enyim.Caching.Memcached;

namespace Enyim.Caching
{
    /// <summary>
    /// memcached 客户端
    /// </summary>
    public interface IMemcachedClient
    {
        /// <summary>
        /// 读取值，不存在时返回 default
        /// </summary>
        T Get<T>(string key);

        /// <summary>
        /// 读取值及其 cas 版本
        /// </summary>
        CasResult<T> GetWithCas<T>(string key);

        /// <summary>
        /// 删除值，返回是否删除了已有的值
        /// </summary>
        bool Remove(string key);

        /// <summary>
        /// 版本仍为 cas 时保存值；cas 为 0 时不作检查
        /// </summary>
        CasResult<bool> Cas(StoreMode mode, string key, object value, ulong cas);

        /// <summary>
        /// 保存值，返回是否已保存
        /// </summary>
        bool Store(StoreMode mode, string key, object value);
    }
}
