using System.Threading;

namespace Raldatro.Framework.Data
{
    /// <summary>
    /// 进程内唯一的递增编号
    /// </summary>
    public class IdGenerator
    {
        private static long _Last;

        /// <summary>
        /// 下一个编号，从 1 开始，在进程内不重复
        /// </summary>
        public long Next()
        {
            return Interlocked.Increment(ref _Last);
        }
    }
}
