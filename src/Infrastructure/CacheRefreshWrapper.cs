/*
 * Hides the generic CacheRefresh<TInput, TOutput> behind object-typed delegates so that strategies
 * with different key types can sit in one collection. Create compiles the key selector once and
 * builds closures that cast each object argument back to its real type before forwarding to the
 * strategy or its cache. The private constructor makes Create the only way to get an instance. An
 * argument of the wrong runtime type fails with an InvalidCastException at the cast.
 */
using System;

namespace Raldatro.Framework.Infrastructure
{
    /// <summary>
    /// 缓存更新包
    /// </summary>
    internal class CacheRefreshWrapper
    {
        /// <summary>
        /// Turns an entity into this strategy's key by running the compiled key selector; the
        /// argument must be a TEntity.
        /// </summary>
        private Func<object, object> GetValue;
        /// <summary>
        /// Reads the current unique value for a key straight from the cache, not from the queued
        /// changes.
        /// </summary>
        private Func<object, ulong> GetUnique;
        private Action<object> CacheInsert;
        private Action<object, object, ulong> CacheUpdate;
        private Action<object> CacheDelete;
        private Action<object> CacheRefresh;
        private Action CommitCompleted;
        private Action CommitException;

        /// <summary>
        /// 缓存
        /// </summary>
        public object Cached { get; private set; }

        private CacheRefreshWrapper()
        {
        }

        /// <summary>
        /// 获取值
        /// </summary>
        public object OnGetValue(object entity)
        {
            return this.GetValue(entity);
        }

        /// <summary>
        /// 获取唯一值
        /// </summary>
        public ulong OnGetUnique(object input)
        {
            return this.GetUnique(input);
        }

        /// <summary>
        /// 缓存插入
        /// </summary>
        public void OnCacheInsert(object input)
        {
            this.CacheInsert(input);
        }

        /// <summary>
        /// 缓存更新
        /// </summary>
        public void OnCacheUpdate(object input, object output, ulong unique)
        {
            this.CacheUpdate(input, output, unique);
        }

        /// <summary>
        /// 缓存删除
        /// </summary>
        public void OnCacheDelete(object input)
        {
            this.CacheDelete(input);
        }

        /// <summary>
        /// 缓存刷新
        /// </summary>
        public void OnCacheRefresh(object input)
        {
            this.CacheRefresh(input);
        }

        /// <summary>
        /// 提交结束
        /// </summary>
        public void OnCommitCompleted()
        {
            this.CommitCompleted();
        }

        /// <summary>
        /// 提交异常
        /// </summary>
        public void OnCommitException()
        {
            this.CommitException();
        }

        /// <summary>
        /// 缓存更新操作包生成器
        /// </summary>
        /// <typeparam name="TEntity">实体类型</typeparam>
        /// <typeparam name="TInput">缓存输入</typeparam>
        /// <typeparam name="TOutput">缓存输出</typeparam>
        /// <param name="cs">缓存策略</param>
        /// <param name="keyExpression">缓存键选择器</param>
        public static CacheRefreshWrapper Create<TEntity, TInput, TOutput>(CacheRefresh<TInput, TOutput> cs, System.Linq.Expressions.Expression<Func<TEntity, TInput>> keyExpression)
        {
            CacheRefreshWrapper c = new CacheRefreshWrapper();
            c.Cached = cs.Cached;
            // Compiled once here and shared by every GetValue call, so the expression is not
            // compiled again on each use.
            var getValueFunc = keyExpression.Compile();
            c.GetValue = entity => getValueFunc((TEntity)entity);
            c.GetUnique = input => cs.Cached.GetUnique((TInput)input);
            c.CacheInsert = input => cs.OnCacheInsert((TInput)input);
            // The output argument is cast to TOutput, so for a secondary key it must be the
            // entity's id, not the entity.
            c.CacheUpdate = (input, output, unique) => cs.OnCacheUpdate((TInput)input, (TOutput)output, unique);
            c.CacheDelete = input => cs.OnCacheDelete((TInput)input);
            c.CacheRefresh = input => cs.OnCacheRefresh((TInput)input);
            c.CommitCompleted = () => cs.OnCommitCompleted();
            c.CommitException = () => cs.OnCommitException();

            return c;
        }
    }
}
