/*
 * Implements the AbstractCached storage hooks on a memcached client chosen by the output type,
 * storing each value as a JSON string and using an empty string to mean "cached, but no value". A
 * read returns null for a miss, an empty CachedValue for the empty-string marker, and otherwise
 * the deserialized value. A write is a check-and-set with the token that CachedGetUnique read
 * earlier, and the key is deleted when the store is not confirmed.
 */
extern alias Signed;
using System;
using System.Web;
using Raldatro.Framework.Caching.Library;
using System.Web.Caching;
using Raldatro.Framework.Caching.Library.BeITMemCached;

namespace Raldatro.Framework.Caching
{
    /// <summary>
    /// BeITMemCached 的摘要说明
    /// </summary>
    public class BeITMemCached<TInput, TOutput> : AbstractCached<TInput, TOutput>
    {
        private MemcachedClientWrap MC { get; set; }

        public BeITMemCached()
            : base()
        {
            // The client is shared per TOutput full name through BeITMemCachedProvider, so every
            // cache of the same output type talks to the same servers.
            MC = new MemcachedClientWrap(BeITMemCachedProvider.GetMemcached(typeof(TOutput)));
        }

        protected override CachedValue CachedGet(string key)
        {
            // A stored value that is not a string also comes back as null here and is treated as a
            // miss.
            string result = MC.Get(key) as string;
            if (result == null)
                return null;

            if (result == string.Empty)
                return new CachedValue() { HasValue = false };

            var value = new CachedValue();
            value.HasValue = true;

            try
            {
                value.Value = Signed.ServiceStack.Text.JsonSerializer.DeserializeFromString<TOutput>(result);
            }
            catch (FormatException) { return null; }

            return value;
        }

        protected override ulong CachedGetUnique(string key)
        {
            ulong unique;
            MC.Gets(key, out unique);
            return unique;
        }

        protected override void CachedRemove(string key)
        {
            MC.Delete(key);
        }

        private string GetContent(CachedValue value)
        {
            if (!value.HasValue)
                return string.Empty;

            return Signed.ServiceStack.Text.JsonSerializer.SerializeToString<object>(value.Value);
        }

        protected override void CachedSet(TInput input, CachedValue value, ulong unique)
        {
            var key = CreateKey(input);
            // Any result other than Stored removes the key, so the next read misses and reloads
            // instead of keeping a value written against an old token.
            if (MC.CheckAndSet(key, GetContent(value), unique) != MemcachedClient.CasResult.Stored)
            {
                MC.Delete(key);
            }
        }

        protected override void CachedAdd(string key, CachedValue value)
        {
            MC.Add(key, GetContent(value));
        }
    }
}
