using System;
using System.Linq.Expressions;

namespace Raldatro.Framework.Caching
{
    /// <summary>
    /// A read-through cache keyed by TInput; on a miss the caller's function supplies the value.
    /// </summary>
    public interface ICached<TInput, TOutput>
    {
        /// <summary>
        /// Takes an entity expression that yields the input and returns a cache, so calls can be
        /// chained.
        /// </summary>
        ICached<TInput, TOutput> SetRegion<TEntity>(Expression<Func<TEntity, TInput>> expression);

        /// <summary>
        /// 根据缓存对象的输入，从缓存中获取数据
        /// </summary>
        /// <param name="input">缓存的输入</param>
        /// <param name="getDataFunc">获取数据的委托</param>
        /// <returns></returns>
        TOutput Get(TInput input, Func<TInput, TOutput> getDataFunc);

        /// <summary>
        /// 根据批量缓存的输入，从缓存中获取数据
        /// </summary>
        /// <param name="inputs">缓存的输入</param>
        /// <param name="getDataFunc">获取数据的委托</param>
        /// <returns></returns>
        TOutput[] Get(TInput[] inputs, Func<TInput, TOutput> getDataFunc);

        /// <summary>
        /// 获取缓存的版本
        /// </summary>
        /// <param name="input">缓存的输入</param>
        /// <returns>系统会为缓存的每个对象记录一个唯一的版本</returns>
        ulong GetUnique(TInput input);

        /// <summary>
        /// 移除指定的缓存
        /// </summary>
        /// <param name="input">缓存的输入</param>
        void Remove(TInput input);

        /// <summary>
        /// 设置（添加）一个缓存
        /// </summary>
        /// <param name="input">用于缓存的输入</param>
        /// <param name="output">用于缓存的数据</param>
        /// <param name="unique">用于缓存的数据版本</param>
        void Set(TInput input, TOutput output, ulong unique);

        /// <summary>
        /// 设置缓存数据为null
        /// </summary>
        /// <param name="input">用于缓存的数据</param>
        void SetNull(TInput input);

        /// <summary>
        /// 添加缓存数据
        /// </summary>
        /// <param name="input">缓存的输入</param>
        /// <param name="output">用于缓存的数据</param>
        void Add(TInput input, TOutput output);
    }
}
