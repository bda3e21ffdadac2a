/*
 * Opens a raw TCP connection to the first memcached server in the configuration, sends text
 * commands and returns the whole reply. Tests use it to read or overwrite items without going
 * through a cache.
 */
using System.IO;
using System.Net.Sockets;
using System.Text;
using Raldatro.Framework.Configuration;

namespace Raldatro.Framework.Tests
{
    /// <summary>
    /// Talks to the tests' memcached server directly, in its text protocol, to see what a cache
    /// stored there.
    /// </summary>
    internal static class MemcachedServer
    {
        public static string Send(string command)
        {
            var server = Config.GetConnectionString(ConnectionStringCategory.Memcached, typeof(MemcachedServer), 11211).DataSource[0];
            using (var client = new TcpClient(server.Host, server.Port))
            {
                // The trailing quit makes the server close the connection, which lets ReadToEnd
                // return.
                var request = Encoding.UTF8.GetBytes(command + "\r\nquit\r\n");
                client.GetStream().Write(request, 0, request.Length);
                return new StreamReader(client.GetStream()).ReadToEnd();
            }
        }

        public static string Set(string key, ushort flags, string value)
        {
            // Uses exptime 0 and the value's length in UTF-8 bytes; Send adds the closing CRLF
            // after the data.
            return Send(string.Format("set {0} {1} 0 {2}\r\n{3}", key, flags, Encoding.UTF8.GetByteCount(value), value));
        }
    }

    public class Order
    {
        public int Id { get; set; }

        public string Name { get; set; }
    }
}
