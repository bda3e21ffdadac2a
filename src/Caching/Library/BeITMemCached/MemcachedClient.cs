/*
 * Speaks memcached's text protocol through named instances: Setup registers a server list under a
 * name and GetInstance returns it. Every operation goes through Serve, which picks a server from
 * the key's hash, borrows an idle connection from that server's queue or opens new ones, runs the
 * request and returns the connection to the queue. Gets sends a gets command and parses the VALUE
 * line. Add and CheckAndSet serialize the value through Store and map the server's reply word to a
 * result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;

namespace Raldatro.Framework.Caching.Library.BeITMemCached
{
    /// <summary>
    /// memcached 文本协议客户端；按名称配置实例，键的哈希决定使用哪台服务器
    /// </summary>
    public class MemcachedClient
    {
        /// <summary>
        /// 超过此长度的值压缩后保存
        /// </summary>
        private const uint CompressionThreshold = 128 * 1024;

        /// <summary>
        /// Setup throws ArgumentException for a name already present, and GetInstance throws
        /// KeyNotFoundException for an unknown one.
        /// </summary>
        private static Dictionary<string, MemcachedClient> Instances { get; } = new Dictionary<string, MemcachedClient>();

        private string[] Servers { get; set; }

        private ConcurrentQueue<PooledSocket>[] IdleSockets { get; set; }

        private MemcachedClient(string[] servers)
        {
            this.Servers = servers;
            this.IdleSockets = new ConcurrentQueue<PooledSocket>[servers.Length];
            for (int i = 0; i < servers.Length; i++)
            {
                this.IdleSockets[i] = new ConcurrentQueue<PooledSocket>();
            }

            // Defaults: a 2-second timeout, one connection opened per empty pool, and at most ten
            // idle connections kept per server.
            this.SendReceiveTimeout = 2000;
            this.MinPoolSize = 1;
            this.MaxPoolSize = 10;
        }

        /// <summary>
        /// CheckAndSet 的结果
        /// </summary>
        public enum CasResult
        {
            /// <summary>
            /// 已保存
            /// </summary>
            Stored,

            /// <summary>
            /// 未保存
            /// </summary>
            NotStored,

            /// <summary>
            /// 值在读取后已被修改
            /// </summary>
            Exists,

            /// <summary>
            /// 键不存在
            /// </summary>
            NotFound
        }

        /// <summary>
        /// 收发超时（毫秒）
        /// </summary>
        public int SendReceiveTimeout { get; set; }

        /// <summary>
        /// 连接池耗尽时每台服务器一次打开的连接数
        /// </summary>
        public int MinPoolSize { get; set; }

        /// <summary>
        /// 每台服务器最多保留的空闲连接数
        /// </summary>
        public int MaxPoolSize { get; set; }

        /// <summary>
        /// 指定名称的实例是否已配置
        /// </summary>
        public static bool Exists(string name)
        {
            return Instances.ContainsKey(name);
        }

        /// <summary>
        /// 配置一个实例
        /// </summary>
        /// <param name="name">实例名称</param>
        /// <param name="servers">服务器，形如“主机:端口”</param>
        public static void Setup(string name, string[] servers)
        {
            Instances.Add(name, new MemcachedClient(servers));
        }

        /// <summary>
        /// 获取已配置的实例
        /// </summary>
        public static MemcachedClient GetInstance(string name)
        {
            return Instances[name];
        }

        /// <summary>
        /// 读取值，不存在时返回 null
        /// </summary>
        public object Get(string key)
        {
            ulong unique;
            // The cas version that Gets returns is discarded here.
            return this.Gets(key, out unique);
        }

        /// <summary>
        /// 读取值及其 cas 版本；不存在时返回 null，版本为 0
        /// </summary>
        public object Gets(string key, out ulong unique)
        {
            // Stays 0 when the reply has no VALUE line, which is how a missing key reports version
            // 0.
            ulong cas = 0;
            var value = this.Serve(key, socket =>
            {
                object result = null;
                socket.Write("gets " + key);
                string line;
                // Each VALUE line overwrites result and cas, so if more than one arrived, the last
                // would win.
                while ((line = socket.ReadResponse()) != "END")
                {
                    // VALUE <key> <flags> <bytes> <cas unique>
                    var parts = line.Split(' ');
                    // For "VALUE k 3 5 42", parts[2] is flags 3, parts[3] is 5 bytes and parts[4]
                    // is cas 42. ReadBlock also consumes the block's trailing CRLF, leaving the
                    // stream at the next reply line.
                    var data = socket.ReadBlock(int.Parse(parts[3]));
                    result = Serializer.DeSerialize(data, (SerializedType)ushort.Parse(parts[2]));
                    cas = ulong.Parse(parts[4]);
                }

                return result;
            });
            // Copied out after Serve because a lambda cannot assign to an out parameter.
            unique = cas;
            return value;
        }

        /// <summary>
        /// 删除值，返回是否删除了已有的值
        /// </summary>
        public bool Delete(string key)
        {
            return this.Serve(key, socket =>
            {
                socket.Write("delete " + key);
                // Any other reply, such as NOT_FOUND for a missing key, yields false.
                return socket.ReadResponse() == "DELETED";
            });
        }

        /// <summary>
        /// 键不存在时保存值，返回是否已保存
        /// </summary>
        public bool Add(string key, object value)
        {
            // An empty casUnique leaves the command without a cas field. The NOT_STORED reply,
            // sent when the key already exists, gives false.
            return this.Store("add", key, value, string.Empty) == "STORED";
        }

        /// <summary>
        /// 值的版本仍为 unique 时替换它
        /// </summary>
        public CasResult CheckAndSet(string key, object value, ulong unique)
        {
            // The leading space lets Store append the version straight after the byte count, as in
            // "cas k <flags> 0 5 42".
            switch (this.Store("cas", key, value, " " + unique))
            {
                case "STORED":
                    return CasResult.Stored;
                case "EXISTS":
                    return CasResult.Exists;
                case "NOT_FOUND":
                    return CasResult.NotFound;
                default:
                    // Both NOT_STORED and any unrecognized reply word end up here.
                    return CasResult.NotStored;
            }
        }

        private string Store(string command, string key, object value, string casUnique)
        {
            SerializedType type;
            var data = Serializer.Serialize(value, out type, CompressionThreshold);
            // The command always sends exptime 0, which memcached treats as no expiry. It sends
            // the SerializedType as flags so that Gets can deserialize with it.
            return this.Serve(key, socket =>
            {
                // <command> <key> <flags> <exptime> <bytes> [<cas unique>]
                socket.Write(string.Format("{0} {1} {2} 0 {3}{4}", command, key, (ushort)type, data.Length, casUnique), data);
                return socket.ReadResponse();
            });
        }

        /// <summary>
        /// 在键所属服务器的一条池中连接上执行操作；出错的连接被关闭而不放回池中
        /// </summary>
        private T Serve<T>(string key, UseSocket<T> use)
        {
            int server = 0;
            // With a single server the hash is skipped and index 0 is used.
            if (this.Servers.Length > 1)
            {
                var hash = new ModifiedFNV1_32().ComputeHash(Encoding.UTF8.GetBytes(key));
                // The first four hash bytes are read as a uint and reduced modulo the server
                // count; for example, a value of 10 with 3 servers picks index 1.
                server = (int)(BitConverter.ToUInt32(hash, 0) % (uint)this.Servers.Length);
            }

            var idle = this.IdleSockets[server];
            PooledSocket socket;
            // When the queue is empty, one connection is opened for this call and MinPoolSize - 1
            // more are queued. With MinPoolSize 3, that is this connection plus 2 idle ones; with
            // 1, only this one.
            if (!idle.TryDequeue(out socket))
            {
                socket = this.Connect(server);
                while (idle.Count < this.MinPoolSize - 1)
                {
                    idle.Enqueue(this.Connect(server));
                }
            }

            T result;
            try
            {
                result = use(socket);
            }
            catch
            {
                // A failed connection may be left partway through a reply, so it is closed rather
                // than reused, and the original exception propagates.
                socket.Dispose();
                throw;
            }

            if (idle.Count < this.MaxPoolSize)
            {
                idle.Enqueue(socket);
            }
            else
            {
                socket.Dispose();
            }

            return result;
        }

        private PooledSocket Connect(int server)
        {
            // Expects "host:port". A missing port makes parts[1] throw IndexOutOfRangeException,
            // and a non-numeric port makes int.Parse throw FormatException.
            var parts = this.Servers[server].Split(':');
            return new PooledSocket(parts[0], int.Parse(parts[1]), this.SendReceiveTimeout);
        }
    }
}
