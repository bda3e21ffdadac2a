/*
 * Tests WebItemCached, which keeps values per web request and can sit in front of a second-level
 * cache. Each test sets its own HttpContext.Current to stand for a request. Values kept in one
 * request are gone in the next unless a second level holds them.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Raldatro.Framework.Caching;
using Xunit;

namespace Raldatro.Framework.Tests
{
    public class WebItemCachedTests
    {
        private readonly string Id = Guid.NewGuid().ToString();

        /// <summary>
        /// Replaces the current context with a new one, so anything stored for the previous request
        /// can no longer be seen.
        /// </summary>
        private static void NewRequest()
        {
            // The application's paths, which an ASP.NET host sets: without them Mono's web
            // configuration, which HttpRuntime.Cache reads while this made-up request is current,
            // fails.
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            HttpContext.Current = new HttpContext(new HttpRequest(string.Empty, "http://localhost/", string.Empty), new HttpResponse(new StringWriter()));
        }

        [Fact]
        public void GetLoadsOncePerRequestThenFromSecondLevel()
        {
            var cache = new WebItemCached<string, string>(new InProcessCached<string, string>());
            var calls = 0;
            Func<string, string> load = x => { calls++; return "value"; };
            NewRequest();
            cache.Get(this.Id, load);
            Assert.Equal("value", cache.Get(this.Id, load));

            NewRequest();
            // The new request starts empty, yet the loader is not called again: the value comes
            // from the InProcessCached behind it.
            Assert.Equal("value", cache.Get(this.Id, load));
            Assert.Equal(1, calls);
        }

        [Fact]
        public void SetAfterGetReplacesAndRemoveDrops()
        {
            var cache = new WebItemCached<string, string>();
            NewRequest();
            cache.Get(this.Id, x => "old");
            cache.Set(this.Id, "new", 0);
            Assert.Equal("new", cache.Get(this.Id, x => "loaded"));

            cache.Remove(this.Id);
            Assert.Equal("loaded", cache.Get(this.Id, x => "loaded"));

            NewRequest();
            // With the default constructor nothing carried over, so this request runs the loader.
            Assert.Equal("again", cache.Get(this.Id, x => "again"));
        }

        [Fact]
        public void OverlappingGetsOnOneInstanceEachRunTheirOwnFunction()
        {
            var cache = new WebItemCached<string, string>();
            // Both tasks wait at the barrier so that their Gets overlap. LongRunning gives each
            // task its own thread, on which it sets up its own request.
            var start = new Barrier(2);
            var wrong = 0;
            Task.WaitAll(Enumerable.Range(0, 2).Select(t => Task.Factory.StartNew(() =>
            {
                NewRequest();
                start.SignalAndWait();
                for (int i = 0; i < 10000; i++)
                {
                    // Keys differ per task and per step, so any value other than the task's own
                    // number means a Get returned another caller's result.
                    if (cache.Get(this.Id + t + ":" + i, x => t.ToString()) != t.ToString())
                        Interlocked.Increment(ref wrong);
                }
            }, TaskCreationOptions.LongRunning)).ToArray());
            Assert.Equal(0, wrong);
        }
    }
}
