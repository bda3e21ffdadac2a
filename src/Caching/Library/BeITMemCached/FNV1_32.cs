/*
 * Computes the 32-bit FNV-1 hash through the HashAlgorithm pipeline: the constructor sets the hash
 * size and resets the state, HashCore folds each byte into hash, and HashFinal returns the result
 * as four bytes.
 */
using System;
using System.Security.Cryptography;

namespace Raldatro.Framework.Caching.Library.BeITMemCached
{
    /// <summary>
    /// 32 位 FNV-1 哈希
    /// </summary>
    public class FNV1_32 : HashAlgorithm
    {
        /// <summary>
        /// The standard 32-bit FNV offset basis and FNV prime.
        /// </summary>
        private const uint OffsetBasis = 2166136261;
        private const uint Prime = 16777619;

        /// <summary>
        /// 当前哈希值
        /// </summary>
        protected uint hash;

        /// <summary>
        /// 初始化
        /// </summary>
        public FNV1_32()
        {
            this.HashSizeValue = 32;
            this.Initialize();
        }

        /// <summary>
        /// 重置哈希值
        /// </summary>
        public override void Initialize()
        {
            this.hash = OffsetBasis;
        }

        /// <summary>
        /// 每个字节先乘以素数，再异或该字节
        /// </summary>
        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            for (int i = ibStart; i < ibStart + cbSize; i++)
            {
                // unchecked keeps the multiply wrapping modulo 2^32 even when the project compiles
                // with overflow checking.
                this.hash = unchecked(this.hash * Prime) ^ array[i];
            }
        }

        /// <summary>
        /// 返回哈希值
        /// </summary>
        protected override byte[] HashFinal()
        {
            // BitConverter writes the bytes in machine order, so BitConverter.ToUInt32 on the same
            // machine reads the same value back.
            return BitConverter.GetBytes(this.hash);
        }
    }
}
