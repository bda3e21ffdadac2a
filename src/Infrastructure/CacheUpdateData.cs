using Raldatro.Framework.Caching;
using Raldatro.Framework.Data;

namespace Raldatro.Framework.Infrastructure
{
    /// <summary>
    /// 缓存更新数据
    /// </summary>
    /// <typeparam name="TId">标识类型</typeparam>
    /// <typeparam name="TEntity">实体类型</typeparam>
    public class CacheUpdateData<TId, TEntity>
    {
        /// <summary>
        /// ID
        /// </summary>
        public TId Id { get; set; }

        /// <summary>
        /// 值
        /// </summary>
        public TEntity Value { get; set; }

        /// <summary>
        /// 版本号
        /// </summary>
        public ulong Unique { get; set; }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="id">ID</param>
        public CacheUpdateData(TId id)
        {
            // Value and Unique stay default; insert, delete and refresh entries need only the id.
            this.Id = id;
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="id">ID</param>
        /// <param name="value">值</param>
        /// <param name="unique">版本号</param>
        public CacheUpdateData(TId id, TEntity value, ulong unique)
        {
            this.Id = id;
            this.Value = value;
            this.Unique = unique;
        }
    }
}
