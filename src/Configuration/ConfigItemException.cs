using System;

namespace Raldatro.Framework.Configuration
{
    /// <summary>
    /// 配置项不存在时引发的异常
    /// </summary>
    public class ConfigItemException : Exception
    {
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="message">异常信息</param>
        public ConfigItemException(string message)
            : base(message)
        {
        }
    }
}
