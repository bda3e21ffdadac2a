namespace Raldatro.Framework.Configuration
{
    /// <summary>
    /// 连接字符串类别，配置中的连接字符串以类别名称开头
    /// </summary>
    public enum ConnectionStringCategory
    {
        /// <summary>
        /// 缓存
        /// </summary>
        Cache,

        /// <summary>
        /// Memcached 服务器
        /// </summary>
        Memcached
    }
}
