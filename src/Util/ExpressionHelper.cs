using System.Linq.Expressions;
using System.Reflection;

namespace Raldatro.Framework.Util
{
    /// <summary>
    /// 表达式帮助类
    /// </summary>
    public static class ExpressionHelper
    {
        /// <summary>
        /// 取得形如 x => x.Property 的表达式所选取的属性
        /// </summary>
        /// <param name="expression">选取属性的表达式</param>
        public static PropertyInfo GetProperty(LambdaExpression expression)
        {
            return (PropertyInfo)((MemberExpression)expression.Body).Member;
        }
    }
}
