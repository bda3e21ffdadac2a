using System.Linq;

namespace Raldatro.Framework.Infrastructure
{
    /// <summary>
    /// 仓储
    /// </summary>
    /// <typeparam name="TEntity">实体类型</typeparam>
    /// <typeparam name="TMember">成员类型</typeparam>
    public interface IRepository<TEntity, TMember>
    {
        /// <summary>
        /// 查询对象
        /// </summary>
        IQueryable<TEntity> Query();

        /// <summary>
        /// 插入指定实体
        /// </summary>
        void Insert(TEntity entity);

        /// <summary>
        /// 更新指定实体
        /// </summary>
        void Update(TEntity entity);

        /// <summary>
        /// 删除指定实体
        /// </summary>
        void Delete(TEntity entity);
    }
}
