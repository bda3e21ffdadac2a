/*
 * Parses a configured connection string with DbConnectionStringBuilder into its name, provider,
 * user, password and data sources. The Data Source value is handed to DataSourceCollection
 * together with the default port.
 */
using System.Configuration;
using System.Data.Common;

namespace Raldatro.Framework.Configuration
{
    /// <summary>
    /// 连接字符串
    /// </summary>
    public class ConnectionString
    {
        /// <summary>
        /// 解析配置中的连接字符串
        /// </summary>
        /// <param name="settings">配置项</param>
        /// <param name="defaultPort">数据源未写端口时使用的端口</param>
        public ConnectionString(ConnectionStringSettings settings, int defaultPort)
        {
            // The builder matches keys case-insensitively, so "user id" in the configuration also
            // matches "User ID".
            var builder = new DbConnectionStringBuilder { ConnectionString = settings.ConnectionString };
            this.Name = settings.Name;
            this.ProviderName = settings.ProviderName;
            this.UserID = GetValue(builder, "User ID");
            this.Password = GetValue(builder, "Password");
            // When there is no Data Source key, null is passed and the collection comes out empty.
            this.DataSource = new DataSourceCollection(GetValue(builder, "Data Source"), defaultPort);
        }

        /// <summary>
        /// 配置项名称
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// 提供程序名称
        /// </summary>
        public string ProviderName { get; private set; }

        /// <summary>
        /// 用户名
        /// </summary>
        public string UserID { get; private set; }

        /// <summary>
        /// 密码
        /// </summary>
        public string Password { get; private set; }

        /// <summary>
        /// 数据源
        /// </summary>
        public DataSourceCollection DataSource { get; private set; }

        private static string GetValue(DbConnectionStringBuilder builder, string key)
        {
            object value;
            // A missing key gives null, and so does a value that is not a string.
            return builder.TryGetValue(key, out value) ? value as string : null;
        }
    }
}
