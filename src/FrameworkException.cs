using System;

namespace Raldatro.Framework
{
    /// <summary>
    /// 框架使用错误
    /// </summary>
    public class FrameworkException : Exception
    {
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="message">异常信息</param>
        public FrameworkException(string message)
            : base(message)
        {
        }
    }
}
