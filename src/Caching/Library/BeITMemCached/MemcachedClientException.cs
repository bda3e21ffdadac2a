/*
 * Exception for the memcached client library, carrying a message and optionally its underlying
 * cause.
 */
using System;

namespace Raldatro.Framework.Caching.Library.BeITMemCached
{
    public class MemcachedClientException : ApplicationException
    {
        public MemcachedClientException(string message) : base(message) { }
        public MemcachedClientException(string message, Exception innerException) : base(message, innerException) { }
    }
}
