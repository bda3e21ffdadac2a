/*
 * Wraps one TCP connection to a memcached server in a buffered stream. It offers the three
 * primitives the text-protocol client needs: send a command line with an optional data block, read
 * a reply line, and read a fixed-length data block. Every write is flushed at once, while reads
 * share one buffer, so ReadResponse and ReadBlock must be called in the order the server's replies
 * arrive.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Raldatro.Framework.Caching.Library.BeITMemCached
{
    /// <summary>
    /// 到一台 memcached 服务器的一条 TCP 连接，提供文本协议所需的读写
    /// </summary>
    internal class PooledSocket : IDisposable
    {
        private TcpClient Client { get; set; }

        private BufferedStream Stream { get; set; }

        /// <summary>
        /// 连接服务器
        /// </summary>
        /// <param name="host">主机</param>
        /// <param name="port">端口</param>
        /// <param name="sendReceiveTimeout">收发超时（毫秒）</param>
        public PooledSocket(string host, int port, int sendReceiveTimeout)
        {
            // NoDelay turns off Nagle's algorithm so that short command lines are sent without
            // waiting. Both timeouts take the same value in milliseconds.
            this.Client = new TcpClient { SendTimeout = sendReceiveTimeout, ReceiveTimeout = sendReceiveTimeout, NoDelay = true };
            // Connect blocks and throws SocketException when the server can't be reached, so the
            // constructor either throws or yields a connected object.
            this.Client.Connect(host, port);
            this.Stream = new BufferedStream(this.Client.GetStream());
        }

        /// <summary>
        /// 写入一行命令，并可带数据块
        /// </summary>
        public void Write(string line, byte[] data = null)
        {
            var bytes = Encoding.UTF8.GetBytes(line + "\r\n");
            this.Stream.Write(bytes, 0, bytes.Length);
            if (data != null)
            {
                this.Stream.Write(data, 0, data.Length);
                // The data block gets its own CRLF (bytes 13, 10) after the byte count announced
                // in the command line.
                this.Stream.Write(new byte[] { 13, 10 }, 0, 2);
            }

            // The command and data must leave the buffer before the caller waits for the reply.
            this.Stream.Flush();
        }

        /// <summary>
        /// 读取一行回应（不含行尾）；服务器报错时抛出 MemcachedClientException
        /// </summary>
        public string ReadResponse()
        {
            var line = new StringBuilder();
            int b;
            while ((b = this.Stream.ReadByte()) != '\n')
            {
                if (b == -1)
                {
                    throw new IOException("memcached 服务器关闭了连接");
                }

                // Each byte becomes one char, so reply lines are read as single-byte text.
                line.Append((char)b);
            }

            var response = line.ToString().TrimEnd('\r');
            // Error replies become exceptions, so callers only ever see normal reply words, and
            // Serve closes the connection.
            if (response == "ERROR" || response.StartsWith("CLIENT_ERROR") || response.StartsWith("SERVER_ERROR"))
            {
                throw new MemcachedClientException(response);
            }

            return response;
        }

        /// <summary>
        /// 读取指定长度的数据块及其行尾
        /// </summary>
        public byte[] ReadBlock(int length)
        {
            // Two extra bytes take in the trailing CRLF; for example, a 5-byte value reads 7 bytes
            // and keeps the first 5.
            var data = new byte[length + 2];
            for (int read = 0, n; read < data.Length; read += n)
            {
                // Read may return fewer bytes than requested, so the loop continues until the
                // whole block is in.
                n = this.Stream.Read(data, read, data.Length - read);
                if (n == 0)
                {
                    throw new IOException("memcached 服务器关闭了连接");
                }
            }

            Array.Resize(ref data, length);
            return data;
        }

        /// <summary>
        /// 关闭连接
        /// </summary>
        public void Dispose()
        {
            this.Client.Close();
        }
    }
}
