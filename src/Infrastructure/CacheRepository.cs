/*
 * Wraps a repository so that reads by id or by a registered property go through caches, and writes
 * keep those caches in step with the unit of work. Insert, Update and Delete first call the
 * repository, then queue cache changes in the CacheStrategy. Nothing in the cache changes until
 * the unit of work raises its commit-completed event, which applies the queued changes, or its
 * commit-exception event, which removes the affected keys. A lookup by a secondary property first
 * resolves that property to an id through its own cache, then loads the entity through the id
 * cache.
 */
using Raldatro.Framework.Caching;
using Raldatro.Framework.Util;
using System;
using System.Linq;
using System.Linq.Expressions;

namespace Raldatro.Framework.Infrastructure
{
    /// <summary>
    /// 缓存仓储
    /// </summary>
    /// <typeparam name="TEntity">实体类型</typeparam>
    /// <typeparam name="TMember">成员类型</typeparam>
    public class CacheRepository<TEntity, TMember> : ICachedRepository<TEntity, TMember>
        where TEntity : class
    {
        private IRepository<TEntity, TMember> Repository { get; set; }

        private CacheStrategy<TMember, TEntity> CacheStrategy { get; set; }

        /// <summary>
        /// 缓存仓储
        /// </summary>
        /// <param name="repository">需被缓存的仓储</param>
        /// <param name="idExpression">ID选取器指定一个当前仓储能匹配缓存的键</param>
        public CacheRepository(IRepository<TEntity, TMember> repository, UnitOfWorkManage repositoryUow, ICachedFactory cachedFactory, Expression<Func<TEntity, TMember>> idExpression)
        {
            if (repository == null)
                throw new ArgumentNullException(nameof(repository));
            if (repositoryUow == null)
                throw new ArgumentNullException(nameof(repositoryUow));
            if (cachedFactory == null)
                throw new ArgumentNullException(nameof(cachedFactory));
            if (idExpression == null)
                throw new ArgumentNullException(nameof(idExpression));

            // This constructor always uses the Eraser strategy, so committed changes remove cache
            // entries instead of rewriting them.
            CacheStrategy = new CacheStrategy<TMember, TEntity>(cachedFactory, CacheRefreshStrategy.Eraser, idExpression);
            this.Repository = repository;
            // These subscriptions tie this repository's cache flushes to that unit of work;
            // without them nothing here would drain the queued changes.
            repositoryUow.OnCommitCompleted += OnCommitCompleted;
            repositoryUow.OnCommitException += OnCommitException;
        }

        /// <summary>
        /// 缓存仓储
        /// </summary>
        /// <param name="repository">需被缓存的仓储</param>
        /// <param name="refreshStrategy">更新缓存策略</param>
        /// <param name="idExpression">ID选取器指定一个当前仓储能匹配缓存的键</param>
        public CacheRepository(IRepository<TEntity, TMember> repository, UnitOfWorkManage repositoryUow, ICachedFactory cachedFactory, CacheRefreshStrategy refreshStrategy, Expression<Func<TEntity, TMember>> idExpression)
        {
            if (repository == null)
                throw new ArgumentNullException(nameof(repository));
            if (repositoryUow == null)
                throw new ArgumentNullException(nameof(repositoryUow));
            if (cachedFactory == null)
                throw new ArgumentNullException(nameof(cachedFactory));
            if (idExpression == null)
                throw new ArgumentNullException(nameof(idExpression));

            CacheStrategy = new CacheStrategy<TMember, TEntity>(cachedFactory, refreshStrategy, idExpression);
            this.Repository = repository;
            repositoryUow.OnCommitCompleted += OnCommitCompleted;
            repositoryUow.OnCommitException += OnCommitException;
        }

        /// <summary>
        /// 提交异常事件
        /// </summary>
        protected virtual void OnCommitException()
        {
            CacheStrategy.OnCommitException();
        }

        /// <summary>
        /// 提交完成事件
        /// </summary>
        protected virtual void OnCommitCompleted()
        {
            CacheStrategy.OnCommitCompleted();
        }

        /// <summary>
        /// 刷新指定键值相关的缓存
        /// </summary>
        protected void Refresh(TEntity entity)
        {
            CacheStrategy.OnRefresh(entity);
        }

        /// <summary>
        /// 查询对象
        /// </summary>
        public IQueryable<TEntity> Query()
        {
            return Repository.Query();
        }

        /// <summary>
        /// 插入指定实体
        /// </summary>
        public void Insert(TEntity entity)
        {
            Repository.Insert(entity);
            // The cache change is only queued here; it takes effect when the unit of work commits.
            CacheStrategy.OnInsert(entity);
        }

        /// <summary>
        /// 更新指定实体
        /// </summary>
        public void Update(TEntity entity)
        {
            // Unique values are read before the repository update, while they still describe the
            // entries as cached, and are handed to OnUpdate so that a CacheHolder can make its
            // conditional Set against them. The array holds one value per added key, with the id's
            // value last.
            var uniques = CacheStrategy.OnGetUnique(entity);
            Repository.Update(entity);
            CacheStrategy.OnUpdate(entity, uniques);
        }

        /// <summary>
        /// 删除指定实体
        /// </summary>
        public void Delete(TEntity entity)
        {
            Repository.Delete(entity);
            CacheStrategy.OnDelete(entity);
        }

        /// <summary>
        /// 添加一个附加缓存
        /// </summary>
        /// <typeparam name="TInput">输入类型</typeparam>
        /// <param name="inputExpression">选取属性的表达式</param>
        public CacheRepository<TEntity, TMember> AddKey<TInput>(Expression<Func<TEntity, TInput>> inputExpression)
        {
            this.CacheStrategy.AddKey(inputExpression);
            return this;
        }

        /// <summary>
        /// Builds the predicate e =&gt; e.Property == value so that it can be passed to the
        /// queryable repository; for example, value 42 on property Id gives e =&gt; e.Id == 42. The
        /// constant takes the runtime type of value, so that type must match the property's type
        /// for Expression.Equal.
        /// </summary>
        private Expression<Func<TEntity, bool>> CreateConditionExpression(object value, System.Reflection.PropertyInfo propertyInfo)
        {
            var param = Expression.Parameter(typeof(TEntity));
            var property = Expression.Property(param, propertyInfo);

            var right = Expression.Constant(value);

            var bodyExpression = Expression.Equal(property, right);
            return Expression.Lambda<Func<TEntity, bool>>(bodyExpression, param);
        }

        /// <summary>
        /// 根据ID加载数据
        /// </summary>
        /// <remarks>将把ID转换到系统预先定义好的缓存ID中查询，如果没有定义缓存ID＝＝传入的ID，那么将会报错</remarks>
        public TEntity Load(TMember id)
        {
            // The loader runs only on a cache miss and queries for the first entity whose id
            // property equals the id. A null result is cached as an empty entry, so repeated loads
            // of a missing id do not query again.
            return this.CacheStrategy.IdCacheStrategy.Cached.Get(id
                , value =>
                {
                    var condition = CreateConditionExpression(value, ExpressionHelper.GetProperty(this.CacheStrategy.IdExpression));
                    return this.Query().FirstOrDefault(condition);
                });
        }

        /// <summary>
        /// 根据ID加载数据
        /// </summary>
        /// <remarks>将把ID转换到系统预先定义好的缓存ID中查询，如果没有定义缓存ID＝＝传入的ID，那么将会报错</remarks>
        public TEntity[] Load(TMember[] ids)
        {
            // Each id is looked up on its own through the single-item Get, so n misses mean n
            // separate queries; results come back in the order of ids.
            return this.CacheStrategy.IdCacheStrategy.Cached.Get(ids
                , value =>
                {
                    var condition = CreateConditionExpression(value, ExpressionHelper.GetProperty(this.CacheStrategy.IdExpression));
                    return this.Query().FirstOrDefault(condition);
                });
        }

        /// <summary>
        /// 使用指定的键搜索定义好的缓存，如果有就返回否则返回NULL
        /// </summary>
        /// <typeparam name="TInput">缓存键类型</typeparam>
        /// <param name="inputExpression">匹配规则</param>
        /// <param name="value">匹配值</param>
        public TEntity Load<TInput>(Expression<Func<TEntity, TInput>> inputExpression, TInput value)
        {
            // GetCacheRefresh throws for a property never passed to AddKey. The secondary cache
            // maps a property value to an id, which is why it is cast to ICached<TInput, TMember>.
            var c = this.CacheStrategy.GetCacheRefresh(inputExpression).Cached as ICached<TInput, TMember>;
            TMember id = c.Get(
                value,
                key =>
                {
                    var condition = CreateConditionExpression(key, ExpressionHelper.GetProperty(inputExpression));
                    // Only the id is projected and cached here, so the entity itself is cached
                    // once, under its id, however many keys point to it.
                    return this.Query().Where(condition).Select(this.CacheStrategy.IdExpression).FirstOrDefault();
                }
            );

            // Both a null id and the type's default count as not found, so for an int id an entity
            // whose id is 0 is never loaded this way.
            if (id == null || id.Equals(default(TMember)))
                return default(TEntity);

            return this.Load(id);
        }
    }
}
