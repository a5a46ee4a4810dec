/*
 * Checks the shell's helpers that reach past the trading link. These are JSON and plain-text web
 * requests through Intraday.HttpWebRequestState, Remarks2's parsing of order-book remark tags, and
 * the Redis wrapper's get, key listing and publish/subscribe. WebService answers a single request
 * on a local port and records what it received. Reply starts a request away from any
 * SynchronizationContext and waits for its callback.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using StackExchange.Redis;
using TALRANIA.Net.Data;
using TALRANIA.Net.Wpf;
using Xunit;

namespace TALRANIA.Tests
{
    public class ShellTests
    {
        /// <summary>
        /// A web service on 127.0.0.1 that answers one request with a fixed reply and keeps what
        /// it received.
        /// </summary>
        sealed class WebService : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            public readonly string Url;
            public string Method, Path, Key, Body;

            public WebService(string reply)
            {
                // Takes a free port from TradingServerLink, so listeners started by different
                // tests do not collide.
                Url = "http://127.0.0.1:" + TradingServerLink.FreePort() + "/";
                listener.Prefixes.Add(Url);
                listener.Start();
                // Serves exactly one request on a pool thread. The fields are set before the
                // response is written, so they hold their values by the time the client's callback
                // runs.
                Task.Run(() =>
                {
                    HttpListenerContext context = listener.GetContext();
                    Method = context.Request.HttpMethod;
                    Path = context.Request.Url.AbsolutePath;
                    Key = context.Request.Headers["S21Key"];
                    Body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    byte[] bytes = Encoding.UTF8.GetBytes(reply);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                });
            }

            public void Dispose()
            {
                listener.Close();
            }
        }

        /// <summary>Starts a request on a thread with no SynchronizationContext and waits for its callback.</summary>
        internal static T Reply<T>(Action<Intraday.HttpWebRequestState<T>, Intraday.HttpWebRequestState<T>.CallbackResult> start)
        {
            var reply = new TaskCompletionSource<T>();
            // Task.Run starts the request on a pool thread with no context. SetResult is passed as
            // the callback, so the first reply completes the task.
            Task.Run(() => start(new Intraday.HttpWebRequestState<T>(), reply.SetResult));
            // Fails with this message if no callback comes within 10 seconds.
            Assert.True(reply.Task.Wait(10000), "no callback");
            return reply.Task.Result;
        }

        [Fact]
        public void BannerIsFetchedWithGet()
        {
            using (var web = new WebService("{\"Version\":3,\"Data\":[{\"Id\":7,\"Img\":\"http://127.0.0.1/7.png\",\"Title\":\"Offer\",\"Link\":\"https://127.0.0.1/\"}]}"))
            {
                // A body of {} is passed with GET, yet the service records an empty body.
                var banner = Reply<Intraday.Banner>((s, cb) => s.StartRequestJson(web.Url + "banner.json", cb, "GET", "{}", "application/json", "", ""));
                Assert.Equal(("GET", ""), (web.Method, web.Body));
                Assert.Equal(3, banner.Version);
                Assert.Equal((7, "Offer", "https://127.0.0.1/"), (banner.Data[0].Id, banner.Data[0].Title, banner.Data[0].Link));
            }
        }

        [Fact]
        public void TerminalAddressLookupGivesPlainText()
        {
            using (var web = new WebService("127.0.0.1"))
            {
                // Plain text comes back exactly as the service sent it.
                Assert.Equal("127.0.0.1", Reply<string>((s, cb) => s.StartRequestPlain(web.Url, cb, "GET", "", "text/plain")));
            }
        }

        [Fact]
        public void RemarksGiveTheOrderBookTags()
        {
            string remarks = "IDX=LQ45|ABX:MRG=1:PRE=0:NK=BQ";
            // Without a leading colon, GetIndex still returns text that contains ABX.
            Assert.Contains("ABX", Remarks2.GetIndex(remarks));
            // With a leading colon, each getter returns its own tag's value: IDX gives LQ45|ABX,
            // MRG gives 1, PRE gives 0 and NK gives BQ.
            Assert.Equal(("LQ45|ABX", "1", "0", "BQ"), (Remarks2.GetIndex(":" + remarks), Remarks2.GetMarginFlag(":" + remarks), Remarks2.GetPreOpFlag(":" + remarks), Remarks2.GetNotasiKhusus(":" + remarks)));
            // The NK code BQ maps to its remark text, followed by a one-letter suffix after a bar.
            Assert.Equal("Bankruptcy petition|Q", Remarks2.GetNotasiKhususRemark("BQ"));
        }

        /// <summary>Needs redis-server on 127.0.0.1:6379 (.ci/run starts it).</summary>
        [Fact]
        public void EtfBookIsReadAndFollowedInRedis()
        {
            // The StackExchange.Redis connection seeds keys and publishes messages. What is
            // checked is the program's Redis wrapper.
            using (var server = ConnectionMultiplexer.Connect("127.0.0.1:6379"))
            using (var rd = new Redis("127.0.0.1", 6379))
            {
                server.GetDatabase().StringSet("ETFBID|XETF", "0:1000|1:995");
                server.GetDatabase().StringSet("ETFOFFER|XETF", "0:1000|1:1005");
                bool ok = false;
                string err = "";
                // The wrapper reports success and error text through the ref ok and err arguments.
                rd.Ping("ShellTests", ref ok, ref err);
                Assert.True(ok, err);
                var keys = rd.Keys("ETFBID|*", ref ok, ref err);
                Assert.True(ok, err);
                Assert.Contains("ETFBID|XETF", keys);
                Assert.Equal("0:1000|1:1005", rd.Get("ETFOFFER|XETF", ref ok, ref err));
                // A missing key gives an empty string.
                Assert.Equal("", rd.Get("ETFOFFER|NONE", ref ok, ref err));

                var got = new BlockingCollection<string>();
                // Channels are named in one space-separated string, and the callback receives
                // channel and message.
                rd.Subscribe("ETFBID|XETF ETFOFFER|XETF", ref ok, ref err, (k, v) => got.Add(k + "=" + v));
                Assert.True(ok, err);
                server.GetSubscriber().Publish(RedisChannel.Literal("ETFOFFER|XETF"), "0:1001|1:1010");
                Assert.True(got.TryTake(out string message, 10000));
                Assert.Equal("ETFOFFER|XETF=0:1001|1:1010", message);
                rd.Unsubscribe(ref ok, ref err);
                // Publish returns the number of receivers, so 0 shows the unsubscribe took effect.
                Assert.Equal(0, server.GetSubscriber().Publish(RedisChannel.Literal("ETFBID|XETF"), "x"));
                // Not left for the ETF screens to list.
                server.GetDatabase().KeyDelete(new RedisKey[] { "ETFBID|XETF", "ETFOFFER|XETF" });
            }
        }
    }
}
