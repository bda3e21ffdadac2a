using System;
using System.Linq.Expressions;

namespace Raldatro.Framework.Infrastructure
{
    /// <summary>
    /// 带缓存的仓储
    /// </summary>
    /// <typeparam name="TEntity">实体类型</typeparam>
    /// <typeparam name="TMember">成员类型</typeparam>
    public interface ICachedRepository<TEntity, TMember> : IRepository<TEntity, TMember>
    {
        /// <summary>
        /// 根据ID加载数据
        /// </summary>
        TEntity Load(TMember id);

        /// <summary>
        /// 根据ID加载数据
        /// </summary>
        TEntity[] Load(TMember[] ids);

        /// <summary>
        /// 使用指定的键搜索定义好的缓存，如果有就返回否则返回NULL
        /// </summary>
        TEntity Load<TInput>(Expression<Func<TEntity, TInput>> inputExpression, TInput value);
    }
}
