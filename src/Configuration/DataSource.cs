/*
 * Holds host-and-port endpoints and parses the comma-separated Data Source text of a connection
 * string into a list of them. GetStrings turns that list back into "host:port" strings.
 */
using System.Collections.Generic;
using System.Linq;

namespace Raldatro.Framework.Configuration
{
    /// <summary>
    /// 一个数据源：主机与端口
    /// </summary>
    public class DataSource
    {
        /// <summary>
        /// 主机
        /// </summary>
        public string Host { get; set; }

        /// <summary>
        /// 端口
        /// </summary>
        public int Port { get; set; }
    }

    /// <summary>
    /// 连接字符串中以逗号分隔的数据源
    /// </summary>
    public class DataSourceCollection : List<DataSource>
    {
        /// <summary>
        /// 解析“主机[:端口],主机[:端口]”
        /// </summary>
        /// <param name="dataSource">数据源文本，可为空</param>
        /// <param name="defaultPort">未写端口时使用的端口</param>
        public DataSourceCollection(string dataSource, int defaultPort)
        {
            // Null or empty text gives an empty list. RemoveEmptyEntries drops empty items, such
            // as the one after a trailing comma.
            foreach (var item in (dataSource ?? string.Empty).Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = item.Trim().Split(':');
                // With default port 11211, "a:1, b" gives (a, 1) and (b, 11211). A non-numeric
                // port makes int.Parse throw FormatException, and any text after a second colon is
                // ignored.
                this.Add(new DataSource { Host = parts[0], Port = parts.Length > 1 ? int.Parse(parts[1]) : defaultPort });
            }
        }

        /// <summary>
        /// 以“主机:端口”形式返回全部数据源
        /// </summary>
        public string[] GetStrings()
        {
            return this.Select(ds => string.Format("{0}:{1}", ds.Host, ds.Port)).ToArray();
        }
    }
}
