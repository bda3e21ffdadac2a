using System;
using System.Configuration;

namespace Raldatro.Framework.Configuration
{
    /// <summary>
    /// 应用程序配置
    /// </summary>
    public static class Config
    {
        /// <summary>
        /// 读取连接字符串：先找名为“类别:类型全名”的项，再找名为“类别”的项
        /// </summary>
        /// <param name="category">连接字符串类别</param>
        /// <param name="type">使用连接的类型</param>
        /// <param name="defaultPort">数据源未写端口时使用的端口</param>
        /// <exception cref="ConfigItemException">两项都不存在</exception>
        public static ConnectionString GetConnectionString(ConnectionStringCategory category, Type type, int defaultPort)
        {
            // The app's own config file is opened, not ConfigurationManager.ConnectionStrings: under
            // Mono, once System.Web starts outside a web host, that reads the web configuration,
            // which lacks the app's entries.
            var file = new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile };
            var connectionStrings = ConfigurationManager.OpenMappedExeConfiguration(file, ConfigurationUserLevel.None).ConnectionStrings.ConnectionStrings;
            var settings = connectionStrings[string.Format("{0}:{1}", category, type.FullName)] ?? connectionStrings[category.ToString()];
            if (settings == null)
            {
                throw new ConfigItemException(string.Format("没有配置连接字符串 {0}:{1} 或 {0}", category, type.FullName));
            }

            return new ConnectionString(settings, defaultPort);
        }
    }
}
