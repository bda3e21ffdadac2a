/*
 * Base for a typed cache that maps an input to an output under string keys of the form
 * prefix:input, leaving storage to subclasses through the abstract Cached members. Get is
 * read-through: on a miss it calls the supplied loader and stores the result. A stored CachedValue
 * whose HasValue is false is returned as default without calling the loader again. The prefix
 * starts as the output type's full name, and SetRegion may replace it, so SetRegion must run
 * before any entry is written or read.
 */
using Raldatro.Framework.Configuration;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Web;

namespace Raldatro.Framework.Caching
{
    /// <summary>
    /// 缓存抽象默认实现
    /// </summary>
    [SuppressMessage("StyleCop.CSharp.NamingRules", "SA1313:ParameterNamesMustBeginWithLowerCaseLetter", Justification = "Reviewed. Suppression is OK here.")]
    public abstract class AbstractCached<TInput, TOutput> : ICached<TInput, TOutput>
    {
        /// <summary>
        /// Prefix shared by every key this instance builds; two instances with the same prefix and
        /// the same input value address the same entry.
        /// </summary>
        private string KeyPreName { get; set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        protected AbstractCached()
        {
            KeyPreName = typeof(TOutput).FullName;
        }

        /// <summary>
        /// 缓存读取
        /// </summary>
        protected abstract CachedValue CachedGet(string key);

        /// <summary>
        /// 缓存读取
        /// </summary>
        protected abstract ulong CachedGetUnique(string key);

        /// <summary>
        /// 缓存移除
        /// </summary>
        protected abstract void CachedRemove(string key);

        /// <summary>
        /// 缓存设置，带条件
        /// </summary>
        protected abstract void CachedSet(TInput input, CachedValue value, ulong unique);

        /// <summary>
        /// 缓存设置
        /// </summary>
        protected abstract void CachedAdd(string key, CachedValue value);

        /// <summary>
        /// 创建缓存值
        /// </summary>
        protected virtual CachedValue CreateCachedValue(TOutput output)
        {
            // HasValue is false for a null output, which is how a missing row is remembered so
            // that later Get calls skip the loader.
            return new CachedValue
            {
                HasValue = output != null,
                Value = output,
            };
        }

        /// <summary>
        /// 缓存键生成
        /// </summary>
        protected virtual string CreateKey(object input)
        {
            // For prefix Sample.User and input 42 the key is Sample.User:42; the input is
            // formatted with ToString, and a null input gives Sample.User: with nothing after the
            // colon.
            return string.Format("{0}:{1}", KeyPreName, input);
        }

        /// <summary>
        /// 设置区域
        /// </summary>
        public ICached<TInput, TOutput> SetRegion<TEntity>(System.Linq.Expressions.Expression<Func<TEntity, TInput>> expression)
        {
            if (expression != null)
            {
                PropertyInfo p = Util.ExpressionHelper.GetProperty(expression);
                // The prefix becomes the declaring type plus the property name, for example
                // Sample.User.Email, so caches for different properties of one entity keep
                // separate keys even when their input and output types match.
                KeyPreName = string.Format("{0}.{1}", p.DeclaringType.FullName, p.Name);
            }

            return this;
        }

        /// <summary>
        /// 加载缓存
        /// </summary>
        public virtual TOutput Get(TInput input, Func<TInput, TOutput> getDataFunc)
        {
            TOutput result = default(TOutput);
            var cachedValue = this.CachedGet(this.CreateKey(input));
            // Null means there is no entry at all; a non-null CachedValue counts as a hit, even
            // when HasValue is false.
            if (cachedValue == null)
            {
                //如果缓存值为NULL，则从数据提供程序读取
                result = getDataFunc(input);
                this.CachedAdd(this.CreateKey(input), this.CreateCachedValue(result));
            }
            else
            {
                if (cachedValue.HasValue)
                {
                    //缓存值明确表示有数据,注意:NULL也是一种可能的数据
                    result = (TOutput)cachedValue.Value;
                }
            }

            return result;
        }

        /// <summary>
        /// 加载缓存数组
        /// </summary>
        public virtual TOutput[] Get(TInput[] inputs, Func<TInput, TOutput> getDataFunc)
        {
            TOutput[] result = new TOutput[inputs.Length];
            // Each input goes through the single-item Get, so each miss calls the loader
            // separately; results keep the order of inputs, and a null array throws.
            for (int i = 0; i < inputs.Length; i++)
            {
                result[i] = Get(inputs[i], getDataFunc);
            }

            return result;
        }

        /// <summary>
        /// 获得唯一值
        /// </summary>
        public ulong GetUnique(TInput input)
        {
            return CachedGetUnique(CreateKey(input));
        }

        /// <summary>
        /// 移除缓存
        /// </summary>
        public void Remove(TInput input)
        {
            this.CachedRemove(this.CreateKey(input));
        }

        /// <summary>
        /// 设置缓存
        /// </summary>
        public void Set(TInput input, TOutput output, ulong unique)
        {
            // Unlike Add, this passes the input itself rather than a built key, so the subclass
            // derives its own key for this conditional write.
            this.CachedSet(input, this.CreateCachedValue(output), unique);
        }

        /// <summary>
        /// 把指定的数据设置为空
        /// </summary>
        public void SetNull(TInput input)
        {
            var cachedValue = this.CreateCachedValue(default(TOutput));
            // HasValue is forced false so the entry reads back as a remembered empty result; it is
            // written with unique 0.
            cachedValue.HasValue = false;
            this.CachedSet(input, cachedValue, 0);
        }

        /// <summary>
        /// 添加缓存
        /// </summary>
        public void Add(TInput input, TOutput output)
        {
            this.CachedAdd(this.CreateKey(input), this.CreateCachedValue(output));
        }
    }
}
