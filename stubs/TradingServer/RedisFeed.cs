// The stand-in's part of the broker's market-data feed, which cannot be had either: the quotes and
// books of its stocks written into Redis, where the client's Redis screens (OrderBookRedis,
// OrderBookEtfLayout) read them, and each value an order changes published on the channel of its
// key's name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using StackExchange.Redis;

namespace TALRANIA.Stubs
{
    public partial class TradingServer
    {
        IDatabase _redis;
        readonly Dictionary<string, string> _written = new Dictionary<string, string>();

        /// <summary>
        /// Writes the keys of all stocks into the Redis at <paramref name="hostPort"/> and publishes
        /// those that an order changes until the returned connection is disposed. With no Redis
        /// answering there it writes nothing and returns null.
        /// </summary>
        public IDisposable FeedRedis(string hostPort)
        {
            ConfigurationOptions options = ConfigurationOptions.Parse(hostPort);
            options.AbortOnConnectFail = false;
            ConnectionMultiplexer connection = ConnectionMultiplexer.Connect(options);
            if (!connection.IsConnected)
            {
                Console.WriteLine("No Redis answers at " + hostPort + "; the books are not written there.");
                connection.Dispose();
                return null;
            }
            lock (_orders)
            {
                _redis = connection.GetDatabase();
                foreach (KeyValuePair<string, string> key in _stocks.SelectMany(Keys))
                    _written[key.Key] = key.Value;
                _redis.StringSet(_written.Select(k => new KeyValuePair<RedisKey, RedisValue>(k.Key, k.Value)).ToArray());
            }
            Console.WriteLine("The books are written into Redis at " + hostPort + ".");
            return connection;
        }

        /// <summary>
        /// Writes the keys of the stock <paramref name="code"/> (if any) whose values have changed
        /// and publishes their new values.
        /// </summary>
        void Publish(string code)
        {
            XElement s = Stock(code);
            if (s == null || _redis == null || !_redis.Multiplexer.IsConnected)
                return;
            foreach (KeyValuePair<string, string> key in Keys(s).Where(k => _written[k.Key] != k.Value))
            {
                _written[key.Key] = key.Value;
                _redis.StringSet(key.Key, key.Value, flags: CommandFlags.FireAndForget);
                _redis.Publish(RedisChannel.Literal(key.Key), key.Value, CommandFlags.FireAndForget);
            }
        }

        /// <summary>
        /// A stock's keys and their values as the screens parse them: PRICE|code last|open|high|low|close,
        /// BID|code and OFFER|code the levels of its book best first as price;lots;orders joined by "|",
        /// MCAP|code last|value|volume; an ETF (a stock with an iNAV) adds ETFBID|code and ETFOFFER|code.
        /// A right (a code holding "-R") is read on board TN, with "TN" after its code in its keys.
        /// </summary>
        IEnumerable<KeyValuePair<string, string>> Keys(XElement s)
        {
            string id = A(s, "id"), code = id.Contains("-R") ? id + "TN" : id;
            List<Tuple<string, double, double, double>> levels = Levels(id);
            yield return new KeyValuePair<string, string>("PRICE|" + code, string.Join("|", new[] { "last", "open", "high", "low", "close" }.Select(p => S(Price(s, p)))));
            yield return new KeyValuePair<string, string>("BID|" + code, string.Join("|", levels.Where(l => l.Item1 == "B").Select(l => S(l.Item2) + ";" + S(l.Item4) + ";" + S(l.Item3))));
            yield return new KeyValuePair<string, string>("OFFER|" + code, string.Join("|", levels.Where(l => l.Item1 == "S").Select(l => S(l.Item2) + ";" + S(l.Item4) + ";" + S(l.Item3))));
            yield return new KeyValuePair<string, string>("MCAP|" + code, S(Price(s, "last")) + "|" + S(N(s, "value")) + "|" + S(N(s, "volume")));
            if (s.Attribute("inav") == null)
                yield break;
            yield return new KeyValuePair<string, string>("ETFBID|" + code, Baskets(s, levels.Where(l => l.Item1 == "B")));
            yield return new KeyValuePair<string, string>("ETFOFFER|" + code, Baskets(s, levels.Where(l => l.Item1 == "S")));
        }

        /// <summary>
        /// An ETF's side as "0:iNAV" and, for 1 to 5 baskets of 1000 units, "n:price": the price an
        /// order for n baskets reaches on that side; joined by "|".
        /// </summary>
        static string Baskets(XElement s, IEnumerable<Tuple<string, double, double, double>> side)
        {
            var baskets = new List<string> { "0:" + A(s, "inav") };
            double units = 0;
            foreach (Tuple<string, double, double, double> level in side)
            {
                units += level.Item4 * N(s, "lot");
                while (baskets.Count <= 5 && units >= baskets.Count * 1000)
                    baskets.Add(baskets.Count + ":" + S(level.Item2));
            }
            return string.Join("|", baskets);
        }
    }
}
