using System.Collections.Concurrent;

namespace Raldatro.Framework.Data
{
    /// <summary>
    /// 按变更种类排队的变更列表
    /// </summary>
    /// <typeparam name="T">变更项类型</typeparam>
    public class ChangeList<T>
    {
        /// <summary>
        /// 初始化
        /// </summary>
        public ChangeList()
        {
            this.Addeds = new ConcurrentQueue<T>();
            this.Updateds = new ConcurrentQueue<T>();
            this.Deleteds = new ConcurrentQueue<T>();
            this.Refreshs = new ConcurrentQueue<T>();
        }

        /// <summary>
        /// 新增项
        /// </summary>
        public ConcurrentQueue<T> Addeds { get; private set; }

        /// <summary>
        /// 修改项
        /// </summary>
        public ConcurrentQueue<T> Updateds { get; private set; }

        /// <summary>
        /// 删除项
        /// </summary>
        public ConcurrentQueue<T> Deleteds { get; private set; }

        /// <summary>
        /// 刷新项
        /// </summary>
        public ConcurrentQueue<T> Refreshs { get; private set; }
    }
}
