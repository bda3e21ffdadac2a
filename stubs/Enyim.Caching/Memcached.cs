// Stand-in for the EnyimMemcached client (not served here): only the members that Raldatro.Framework calls.
namespace Enyim.Caching.Memcached
{
    /// <summary>
    /// 保存方式
    /// </summary>
    public enum StoreMode
    {
        /// <summary>
        /// 键不存在时才保存
        /// </summary>
        Add,

        /// <summary>
        /// 总是保存
        /// </summary>
        Set
    }

    /// <summary>
    /// 与服务器通信的协议；本替代品只讲二进制协议
    /// </summary>
    public enum MemcachedProtocol
    {
        /// <summary>
        /// 二进制协议
        /// </summary>
        Binary
    }

    /// <summary>
    /// 操作结果及值的 cas 版本
    /// </summary>
    public struct CasResult<T>
    {
        /// <summary>
        /// 结果
        /// </summary>
        public T Result { get; set; }

        /// <summary>
        /// cas 版本，不存在时为 0
        /// </summary>
        public ulong Cas { get; set; }
    }

    /// <summary>
    /// SASL PLAIN 认证：配置为此类型时，客户端在每条新连接上先以 userName 与 password 认证
    /// </summary>
    public class PlainTextAuthenticator
    {
    }
}
