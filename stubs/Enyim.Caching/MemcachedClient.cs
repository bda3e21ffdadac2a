// Stand-in for the EnyimMemcached client (not served here): only the members that Raldatro.Framework calls,
// written from memcached's binary protocol (protocol_binary.h). Values are strings, kept as UTF-8.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Enyim.Caching.Configuration;
using Enyim.Caching.Memcached;

namespace Enyim.Caching
{
    /// <summary>
    /// memcached 二进制协议客户端
    /// </summary>
    public class MemcachedClient : IMemcachedClient
    {
        private const byte OpGet = 0x00;
        private const byte OpSet = 0x01;
        private const byte OpAdd = 0x02;
        private const byte OpDelete = 0x04;
        private const byte OpSaslAuth = 0x21;
        private const int StatusSuccess = 0x00;
        private const int StatusKeyNotFound = 0x01;
        private const int StatusKeyExists = 0x02;
        private const int StatusNotStored = 0x05;

        /// <summary>
        /// 初始化
        /// </summary>
        public MemcachedClient(MemcachedClientConfiguration configuration)
        {
            this.Configuration = configuration;
            this.IdleStreams = new ConcurrentQueue<Stream>[configuration.Servers.Count];
            for (int i = 0; i < this.IdleStreams.Length; i++)
            {
                this.IdleStreams[i] = new ConcurrentQueue<Stream>();
            }
        }

        private MemcachedClientConfiguration Configuration { get; set; }

        private ConcurrentQueue<Stream>[] IdleStreams { get; set; }

        /// <summary>
        /// 读取值，不存在时返回 default
        /// </summary>
        public T Get<T>(string key)
        {
            return this.GetWithCas<T>(key).Result;
        }

        /// <summary>
        /// 读取值及其 cas 版本
        /// </summary>
        public CasResult<T> GetWithCas<T>(string key)
        {
            var response = this.Execute(OpGet, key, null, 0);
            if (response.Status == StatusKeyNotFound)
            {
                return new CasResult<T>();
            }

            // This stub can only read back strings, and any other T throws InvalidCastException,
            // whereas Enyim's transcoder rebuilds the stored type from the item's flags.
            return new CasResult<T> { Result = (T)(object)Encoding.UTF8.GetString(response.Value), Cas = response.Cas };
        }

        /// <summary>
        /// 删除值，返回是否删除了已有的值
        /// </summary>
        public bool Remove(string key)
        {
            return this.Execute(OpDelete, key, null, 0).Status == StatusSuccess;
        }

        /// <summary>
        /// 版本仍为 cas 时保存值；cas 为 0 时不作检查
        /// </summary>
        public CasResult<bool> Cas(StoreMode mode, string key, object value, ulong cas)
        {
            // The value must be a string here, since other types throw InvalidCastException, and
            // it is always stored with flags 0. Enyim instead serializes any object through its
            // transcoder.
            var response = this.Execute(mode == StoreMode.Add ? OpAdd : OpSet, key, Encoding.UTF8.GetBytes((string)value), cas);
            return new CasResult<bool> { Result = response.Status == StatusSuccess, Cas = response.Cas };
        }

        /// <summary>
        /// 保存值，返回是否已保存
        /// </summary>
        public bool Store(StoreMode mode, string key, object value)
        {
            return this.Cas(mode, key, value, 0).Result;
        }

        /// <summary>
        /// 在键所属服务器的一条池中连接上执行一个请求；value 不为 null 时为保存请求
        /// </summary>
        private Response Execute(byte opcode, string key, byte[] value, ulong cas)
        {
            var keyBytes = Encoding.UTF8.GetBytes(key);
            uint hash = 2166136261;
            foreach (var b in keyBytes)
            {
                hash = unchecked((hash ^ b) * 16777619);
            }

            int server = (int)(hash % (uint)this.IdleStreams.Length);
            var idle = this.IdleStreams[server];
            Stream stream;
            if (!idle.TryDequeue(out stream))
            {
                stream = this.Connect(server);
            }

            Response response;
            try
            {
                // 保存请求的附加字段为 flags 与过期时间，均为 0
                response = Send(stream, opcode, keyBytes, value == null ? null : new byte[8], value, cas);
            }
            catch
            {
                stream.Dispose();
                throw;
            }

            idle.Enqueue(stream);
            switch (response.Status)
            {
                case StatusSuccess:
                case StatusKeyNotFound:
                case StatusKeyExists:
                case StatusNotStored:
                    return response;
                default:
                    throw new InvalidOperationException(string.Format("memcached status 0x{0:x2}", response.Status));
            }
        }

        private Stream Connect(int server)
        {
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true, ReceiveTimeout = 10000, SendTimeout = 10000 };
            socket.Connect(this.Configuration.Servers[server]);
            Stream stream = new NetworkStream(socket, true);
            if (this.Configuration.Authentication.Type == typeof(PlainTextAuthenticator))
            {
                var parameters = this.Configuration.Authentication.Parameters;
                var token = Encoding.UTF8.GetBytes(string.Format("\0{0}\0{1}", parameters["userName"], parameters["password"]));
                if (Send(stream, OpSaslAuth, Encoding.ASCII.GetBytes("PLAIN"), null, token, 0).Status != StatusSuccess)
                {
                    stream.Dispose();
                    throw new InvalidOperationException("memcached authentication failed");
                }
            }

            return stream;
        }

        /// <summary>
        /// 写一个请求包并读回应答包；包头 24 字节，多字节数按网络字节序
        /// </summary>
        private static Response Send(Stream stream, byte opcode, byte[] key, byte[] extras, byte[] value, ulong cas)
        {
            extras = extras ?? new byte[0];
            value = value ?? new byte[0];
            var packet = new byte[24 + extras.Length + key.Length + value.Length];
            packet[0] = 0x80;
            packet[1] = opcode;
            Put(packet, 2, (ulong)key.Length, 2);
            packet[4] = (byte)extras.Length;
            Put(packet, 8, (ulong)(packet.Length - 24), 4);
            Put(packet, 16, cas, 8);
            extras.CopyTo(packet, 24);
            key.CopyTo(packet, 24 + extras.Length);
            value.CopyTo(packet, 24 + extras.Length + key.Length);
            stream.Write(packet, 0, packet.Length);

            var header = Read(stream, 24);
            var body = Read(stream, (int)Take(header, 8, 4));
            var skip = header[4] + (int)Take(header, 2, 2);
            var response = new Response { Status = (int)Take(header, 6, 2), Cas = Take(header, 16, 8), Value = new byte[body.Length - skip] };
            Array.Copy(body, skip, response.Value, 0, response.Value.Length);
            return response;
        }

        private static byte[] Read(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                n = stream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    throw new IOException("memcached closed the connection");
                }
            }

            return buffer;
        }

        private static void Put(byte[] buffer, int offset, ulong value, int size)
        {
            for (int i = 0; i < size; i++)
            {
                buffer[offset + i] = (byte)(value >> (8 * (size - 1 - i)));
            }
        }

        private static ulong Take(byte[] buffer, int offset, int size)
        {
            ulong value = 0;
            for (int i = 0; i < size; i++)
            {
                value = (value << 8) | buffer[offset + i];
            }

            return value;
        }

        private class Response
        {
            public int Status { get; set; }

            public ulong Cas { get; set; }

            public byte[] Value { get; set; }
        }
    }
}
