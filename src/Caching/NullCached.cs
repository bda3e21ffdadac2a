/*
 * Supplies a cache that keeps nothing: every lookup returns null, every version lookup returns
 * zero, and removing, setting and adding do nothing. Each type pair shares one instance, which
 * WebItemCached uses as its default second level.
 */
namespace Raldatro.Framework.Caching
{
    /// <summary>
    /// 空缓存
    /// </summary>
    class NullCached<TInput, TOutput> : AbstractCached<TInput, TOutput>
    {
        /// <summary>
        /// 空缓存-私有构造避免实例化
        /// </summary>
        private NullCached() {}
        /// <summary>
        /// 默认单例
        /// </summary>
        public readonly static NullCached<TInput, TOutput> Instance = new NullCached<TInput, TOutput>();

        /// <summary>
        /// Null means no value is held, for any key.
        /// </summary>
        protected override CachedValue CachedGet(string key)
        {
            return null;
        }

        protected override ulong CachedGetUnique(string key)
        {
            return 0;
        }

        /// <summary>
        /// Removing, setting and adding all discard their arguments.
        /// </summary>
        protected override void CachedRemove(string key)
        {
        }

        protected override void CachedSet(TInput input, CachedValue value, ulong unique)
        {
        }

        protected override void CachedAdd(string key, CachedValue value)
        {
        }
    }
}
