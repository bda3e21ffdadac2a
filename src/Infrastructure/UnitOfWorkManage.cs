/*
 * Runs a save action and raises one of two events depending on the outcome: OnCommitException
 * before a failure is rethrown, or OnCommitCompleted after a successful save.
 */
using System;

namespace Raldatro.Framework.Infrastructure
{
    /// <summary>
    /// 工作单元管理：提交后通知订阅者处理缓存
    /// </summary>
    public class UnitOfWorkManage
    {
        /// <summary>
        /// 提交完成
        /// </summary>
        public event Action OnCommitCompleted;

        /// <summary>
        /// 提交异常
        /// </summary>
        public event Action OnCommitException;

        /// <summary>
        /// 执行保存操作并提交；保存失败时通知订阅者后重新抛出异常
        /// </summary>
        /// <param name="save">保存操作</param>
        public void Commit(Action save)
        {
            try
            {
                save();
            }
            catch
            {
                this.OnCommitException?.Invoke();
                // throw; keeps the original stack trace. If an OnCommitException handler itself
                // throws, that exception replaces the save failure.
                throw;
            }

            // This call sits outside the try, so an exception from a completion handler propagates
            // without raising OnCommitException.
            this.OnCommitCompleted?.Invoke();
        }
    }
}
