/*
 * Keeps one id cache that maps id to entity, plus any number of secondary caches, each keyed by
 * one entity property and mapping that property's value to the id. Every repository event fans out
 * the same way: first to each secondary cache in the dictionary's enumeration order, then to the
 * id cache last. All caches share one refresh strategy, chosen at construction, which decides
 * whether committed changes remove entries or rewrite them.
 */
using Raldatro.Framework.Caching;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Linq;
using System.Reflection;
using Raldatro.Framework.Util;

namespace Raldatro.Framework.Infrastructure
{
    /// <summary>
    /// 缓存更新策略组
    /// </summary>
    internal class CacheStrategy<TMember, TEntity>
    {
        /// <summary>
        /// ID缓存策略
        /// </summary>
        internal CacheRefresh<TMember, TEntity> IdCacheStrategy { get; set; }

        /// <summary>
        /// ID选取表达式
        /// </summary>
        internal Expression<Func<TEntity, TMember>> IdExpression { get; set; }

        private Func<TEntity, TMember> IdExpressionMethod { get; set; }

        /// <summary>
        /// Keyed by PropertyInfo, so one property can have at most one secondary cache.
        /// </summary>
        private Dictionary<PropertyInfo, CacheRefreshWrapper> CacheStrategies { get; set; }

        private ICachedFactory CachedFactory { get; set; }

        private CacheRefreshStrategy RefreshStrategy { get; set; }

        /// <summary>
        /// 缓存更新策略组
        /// </summary>
        public CacheStrategy(ICachedFactory cachedFactory, CacheRefreshStrategy refreshStrategy, Expression<Func<TEntity, TMember>> idExpression)
        {
            this.CacheStrategies = new Dictionary<PropertyInfo, CacheRefreshWrapper>();
            this.CachedFactory = cachedFactory;
            // This must be assigned before the next line, because CreateStrategy reads it to
            // choose between eraser and holder.
            this.RefreshStrategy = refreshStrategy;
            this.IdCacheStrategy = CreateStrategy(CachedFactory.Create<TMember, TEntity>());
            this.IdExpression = idExpression;
            this.IdExpressionMethod = idExpression.Compile();
        }

        /// <summary>
        /// Returns one unique per secondary cache in enumeration order, then the id cache's unique
        /// last; with two added keys the array has length 3 and index 2 belongs to the id. OnUpdate
        /// reads the array by the same positions, so no key may be added between the two calls.
        /// </summary>
        internal ulong[] OnGetUnique(object entity)
        {
            List<ulong> res = new List<ulong>();

            foreach (var cs in this.CacheStrategies.Values)
            {
                res.Add(cs.OnGetUnique(cs.OnGetValue(entity)));
            }

            res.Add(IdCacheStrategy.Cached.GetUnique(IdExpressionMethod((TEntity)entity)));

            return res.ToArray();
        }

        internal void OnInsert(object entity)
        {
            foreach (var cs in this.CacheStrategies.Values)
            {
                cs.OnCacheInsert(cs.OnGetValue(entity));
            }

            IdCacheStrategy.OnCacheInsert(IdExpressionMethod((TEntity)entity));
        }

        internal void OnUpdate(object entity, ulong[] uniques)
        {
            TEntity ent = (TEntity)entity;
            var ds = this.CacheStrategies.Values.ToList();
            for (int i = 0; i < ds.Count; i++)
            {
                // Secondary caches store the id as their value, so the update passes the entity's
                // id, not the entity.
                ds[i].OnCacheUpdate(ds[i].OnGetValue(entity), IdExpressionMethod(ent), uniques[i]);
            }

            // The id cache's unique is always the last element of the array.
            IdCacheStrategy.OnCacheUpdate(IdExpressionMethod(ent), ent, uniques[uniques.Length - 1]);
        }

        internal void OnDelete(object entity)
        {
            foreach (var cs in this.CacheStrategies.Values)
            {
                cs.OnCacheDelete(cs.OnGetValue(entity));
            }

            IdCacheStrategy.OnCacheDelete(IdExpressionMethod((TEntity)entity));
        }

        internal void OnRefresh(object entity)
        {
            foreach (var cs in this.CacheStrategies.Values)
            {
                cs.OnCacheRefresh(cs.OnGetValue(entity));
            }

            IdCacheStrategy.OnCacheRefresh(IdExpressionMethod((TEntity)entity));
        }

        internal void OnCommitCompleted()
        {
            foreach (var cs in this.CacheStrategies.Values)
            {
                cs.OnCommitCompleted();
            }

            IdCacheStrategy.OnCommitCompleted();
        }

        internal void OnCommitException()
        {
            foreach (var cs in this.CacheStrategies.Values)
            {
                cs.OnCommitException();
            }

            IdCacheStrategy.OnCommitException();
        }

        /// <summary>
        /// Any refresh strategy value other than Eraser yields a CacheHolder.
        /// </summary>
        private CacheRefresh<TInput, TOutput> CreateStrategy<TInput, TOutput>(ICached<TInput, TOutput> cached)
        {
            if (RefreshStrategy == CacheRefreshStrategy.Eraser)
            {
                return new CacheEraser<TInput, TOutput>(cached);
            }
            else
            {
                return new CacheHolder<TInput, TOutput>(cached);
            }
        }

        /// <summary>
        /// 添加一个缓存键
        /// </summary>
        /// <typeparam name="TInput">输入类型</typeparam>
        /// <param name="keyExpression">选取属性的表达式</param>
        public CacheStrategy<TMember, TEntity> AddKey<TInput>(Expression<Func<TEntity, TInput>> keyExpression)
        {
            PropertyInfo pi = ExpressionHelper.GetProperty(keyExpression);
            // A second AddKey for the same property throws rather than replacing the existing
            // cache and its queued changes.
            if (this.CacheStrategies.ContainsKey(pi))
            {
                throw new FrameworkException(string.Format("已经存在缓存键 {0}", keyExpression.ToString()));
            }

            // SetRegion gives this cache a key prefix made of the declaring type and property
            // name, so two keys with the same input type still keep separate entries.
            var cs = CreateStrategy(CachedFactory.Create<TInput, TMember>().SetRegion(keyExpression));
            this.CacheStrategies.Add(pi, CacheRefreshWrapper.Create<TEntity, TInput, TMember>(cs, keyExpression));

            return this;
        }

        /// <summary>
        /// 获取一个缓存刷新策略
        /// </summary>
        /// <typeparam name="TInput">输入类型</typeparam>
        /// <param name="keyExpression">选取属性的表达式</param>
        public CacheRefreshWrapper GetCacheRefresh<TInput>(Expression<Func<TEntity, TInput>> keyExpression)
        {
            PropertyInfo p = ExpressionHelper.GetProperty(keyExpression);
            // Throws for a property that was never registered with AddKey, instead of returning
            // null.
            if (!this.CacheStrategies.ContainsKey(p))
            {
                throw new FrameworkException(string.Format("没定义缓存键 {0}", keyExpression.ToString()));
            }

            return this.CacheStrategies[p];
        }
    }
}
