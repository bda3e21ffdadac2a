namespace Raldatro.Framework.Infrastructure
{
    /// <summary>
    /// 缓存刷新策略
    /// </summary>
    public enum CacheRefreshStrategy
    {
        /// <summary>
        /// 删除缓存，查询数据库
        /// </summary>
        Eraser = 0,

        /// <summary>
        /// 先查询旧数据再异步刷新最新数据
        /// </summary>
        Holder = 1
    }
}
