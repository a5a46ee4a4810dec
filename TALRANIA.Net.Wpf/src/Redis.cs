using System;
using System.Collections.Generic;
using System.Linq;
using StackExchange.Redis;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// Market data from the broker's Redis: string keys such as "PRICE|code", and a pub/sub
    /// channel of the same name per key carrying its new value. Each call reports success in
    /// result and the failure's text in errMsg. Until the server answers, calls wait for it and
    /// then fail; the callers ping until one succeeds.
    /// </summary>
    public class Redis : IDisposable
    {
        readonly ConnectionMultiplexer connection;

        public Redis(string host, int port)
        {
            ConfigurationOptions options = new ConfigurationOptions { AbortOnConnectFail = false };
            options.EndPoints.Add(host, port);
            connection = ConnectionMultiplexer.Connect(options);
        }

        /// <summary>PING with a message naming the caller, which the server echoes.</summary>
        public void Ping(string message, ref bool result, ref string errMsg)
        {
            Run(() => (string)connection.GetDatabase().Execute("PING", message), ref result, ref errMsg);
        }

        public List<string> Keys(string pattern, ref bool result, ref string errMsg)
        {
            return Run(() => connection.GetServer(connection.GetEndPoints()[0]).Keys(pattern: pattern).Select(k => (string)k).ToList(), ref result, ref errMsg);
        }

        /// <summary>The key's value, or "" when the key does not exist or the call fails.</summary>
        public string Get(string key, ref bool result, ref string errMsg)
        {
            return Run(() => (string)connection.GetDatabase().StringGet(key), ref result, ref errMsg) ?? "";
        }

        /// <summary>
        /// Subscribes to the space-separated channels. The callback gets (channel, message) on
        /// the library's thread.
        /// </summary>
        public void Subscribe(string channels, ref bool result, ref string errMsg, Action<string, string> callback)
        {
            Run(() =>
            {
                foreach (string channel in channels.Split(' '))
                {
                    connection.GetSubscriber().Subscribe(RedisChannel.Literal(channel), (c, v) => callback(c, v));
                }
                return true;
            }, ref result, ref errMsg);
        }

        public void Unsubscribe(ref bool result, ref string errMsg)
        {
            Run(() =>
            {
                connection.GetSubscriber().UnsubscribeAll();
                return true;
            }, ref result, ref errMsg);
        }

        public void Dispose()
        {
            connection.Dispose();
        }

        static T Run<T>(Func<T> call, ref bool result, ref string errMsg)
        {
            try
            {
                T value = call();
                result = true;
                return value;
            }
            catch (Exception ex)
            {
                result = false;
                errMsg = ex.Message;
                return default(T);
            }
        }
    }
}
