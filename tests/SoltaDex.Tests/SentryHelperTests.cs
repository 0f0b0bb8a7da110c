/*
 * Checks SentryHelper.ExecuteInSpan with sync and async bodies: it returns what the body returns
 * and lets the body's exception through. With the SDK set up, it also opens a span under the
 * current one and keeps a status the body already set, while a span the body left open ends as Ok.
 */
using Sentry;
using System;
using System.Threading.Tasks;
using Xunit;

namespace SoltaDex.Tests
{
    public class SentryHelperTests
    {
        [Fact]
        public async Task ExecuteInSpan_ReturnsWhatTheBodyReturns()
        {
            Assert.Equal(42, SentryHelper.ExecuteInSpan("test.sync", "test", span => 42));
            Assert.Equal("news", await SentryHelper.ExecuteInSpan("test.async", "test", async span =>
            {
                // Yield makes the body really finish asynchronously, so the awaited Task path is
                // what gets tested.
                await Task.Yield();
                return "news";
            }));
        }

        [Fact]
        public async Task ExecuteInSpan_LetsTheBodysExceptionThrough()
        {
            // A throwing lambda fits both the Action and Func overloads, so the typed variable
            // picks the void one.
            Action<ISpan> fail = span => throw new InvalidOperationException();
            Assert.Throws<InvalidOperationException>(() => SentryHelper.ExecuteInSpan("test.sync", "test", fail));
            await Assert.ThrowsAsync<InvalidOperationException>(() =>
                SentryHelper.ExecuteInSpan("test.async", "test", async span =>
                {
                    await Task.Yield();
                    throw new InvalidOperationException();
                }));
        }

        [Fact]
        public void ExecuteInSpan_NestsInTheCurrentSpanAndKeepsAStatusTheBodySet()
        {
            // Транзакции собираются, но не отправляются
            using (SentrySdk.Init(options =>
            {
                options.Dsn = "http://key@127.0.0.1/1";
                options.TracesSampleRate = 1.0;
                // Returning null drops each transaction, so nothing is sent to the loopback DSN.
                options.SetBeforeSendTransaction(transaction => null);
            }))
            {
                ISpan outer = null;
                ISpan inner = null;
                SentryHelper.ExecuteInSpan("launcher.load_settings", "http.request", span =>
                {
                    outer = span;
                    SentryHelper.ExecuteInSpan("launcher.load_news", "http.request", child =>
                    {
                        inner = child;
                        child.Finish(SpanStatus.NotFound);
                    });
                });

                Assert.Equal(outer.SpanId, inner.ParentSpanId);
                Assert.Equal(SpanStatus.NotFound, inner.Status);
                Assert.Equal(SpanStatus.Ok, outer.Status);
            }
        }
    }
}
