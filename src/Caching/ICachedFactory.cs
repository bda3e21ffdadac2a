/*
 * Declares a factory that hands out caches, typed by input and output.
 */
namespace Raldatro.Framework.Caching
{
    /// <summary>
    /// 提供数据缓存对象
    /// </summary>
    public interface ICachedFactory
    {
        ICached<TInput, TOutput> Create<TInput, TOutput>();
    }
}
