// Stand-in for the EnyimMemcached client (not served here): only the members that Raldatro.Framework calls.
using System;
using System.Collections.Generic;
using System.Net;
using Enyim.Caching.Memcached;

namespace Enyim.Caching.Configuration
{
    /// <summary>
    /// 客户端配置
    /// </summary>
    public class MemcachedClientConfiguration
    {
        /// <summary>
        /// 初始化
        /// </summary>
        public MemcachedClientConfiguration()
        {
            this.Servers = new List<IPEndPoint>();
            this.Authentication = new AuthenticationConfiguration();
        }

        /// <summary>
        /// 服务器；有多台时由键的哈希选择
        /// </summary>
        public IList<IPEndPoint> Servers { get; private set; }

        /// <summary>
        /// 协议
        /// </summary>
        public MemcachedProtocol Protocol { get; set; }

        /// <summary>
        /// 认证
        /// </summary>
        public AuthenticationConfiguration Authentication { get; private set; }
    }

    /// <summary>
    /// 认证配置
    /// </summary>
    public class AuthenticationConfiguration
    {
        /// <summary>
        /// 初始化
        /// </summary>
        public AuthenticationConfiguration()
        {
            this.Parameters = new Dictionary<string, object>();
        }

        /// <summary>
        /// 认证方式，为 null 时不认证
        /// </summary>
        public Type Type { get; set; }

        /// <summary>
        /// 认证参数
        /// </summary>
        public Dictionary<string, object> Parameters { get; private set; }
    }
}
