using System;
using System.Security.Cryptography;
using System.Text;
using Raldatro.Framework.Caching.Library.BeITMemCached;

namespace Raldatro.Framework.Caching.Library
{
    /// <summary>
    /// Memcached客户端类
    /// </summary>
    internal class MemcachedClientWrap
    {
        /// <summary>
        /// 客户端公开类
        /// </summary>
        MemcachedClient Core;

        /// <summary>
        /// 初始化新类实例
        /// </summary>
        /// <param name="mc">源类实例</param>
        public MemcachedClientWrap(MemcachedClient mc)
        {
            Core = mc;
        }

        /// <summary>
        /// 将源字符串由sha256加密生成Key
        /// </summary>
        /// <param name="source">源字符串</param>
        /// <returns>加密后的Key</returns>
        private string CreateHashString(string source)
        {
            //SHA256加密
            using (SHA256CryptoServiceProvider sha256 = new SHA256CryptoServiceProvider())
            {
                // Hex of the 32-byte SHA-256 digest gives a fixed 64-character key of 0-9 and A-F,
                // well under the 250-byte limit and without spaces.
                byte[] KeyBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(source));
                return BitConverter.ToString(KeyBytes).Replace("-", "");
            }
        }

        /// <summary>
        /// 修补Key
        /// </summary>
        /// <param name="key">源Key</param>
        /// <returns>不超长或不包含非法字符的key</returns>
        private string FixKey(string key)
        {
            //Key小于250字节
            //key不能使用空格和控制字符（ASCII码小于32）
            if (Encoding.UTF8.GetByteCount(key) > 250)
            {
                //如果key的长度超过限制，将key加密成新字符
                return CreateHashString(key);
            }
            else
            {
                //查找源Key是否包含非法字符
                foreach (char c in key)
                {
                    //如果key中包含空格或控制字符，用SHA256加密。
                    if (c <= ' ')
                    {
                        // Any character at or below space forces hashing; the source key is then
                        // not readable on the server.
                        return CreateHashString(key);
                    }
                }
                // Reached only when the key is at most 250 UTF-8 bytes; 100 Chinese characters
                // take 300 bytes and would already have been hashed.
                return key;
            }
        }

        /// <summary>
        /// 通过key获取缓存对象
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public object Get(string key)
        {
            // Every operation passes the key through FixKey, so reads, writes and deletes of the
            // same source key reach the same server key.
            return Core.Get(FixKey(key));
        }

        /// <summary>
        /// 通过key获取缓存对象和唯一标示
        /// </summary>
        /// <param name="key"></param>
        /// <param name="unique"></param>
        /// <returns></returns>
        public object Gets(string key, out UInt64 unique)
        {
            return Core.Gets(FixKey(key), out unique);
        }

        /// <summary>
        /// 删除缓存对象
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public bool Delete(string key)
        {
            return Core.Delete(FixKey(key));
        }
        /// <summary>
        /// 根据Key值检查数据库中对象的改变并保存
        /// </summary>
        /// <param name="key">保存对象的Key</param>
        /// <param name="value">保存的对象</param>
        /// <param name="unique">原先对象的唯一标识</param>
        /// <returns>执行结果</returns>
        public MemcachedClient.CasResult CheckAndSet(string key, object value, UInt64 unique)
        {
            // Stores only if the entry's unique value still equals unique; the CasResult tells
            // whether it was stored.
            return Core.CheckAndSet(FixKey(key), value, unique);
        }
        /// <summary>
        /// 保存对象
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool Add(string key, object value)
        {
            // Add stores only when the key is absent, so it never overwrites an existing entry.
            return Core.Add(FixKey(key), value);
        }
    }
}
