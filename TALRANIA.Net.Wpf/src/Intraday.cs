using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// Clients of the broker's web services (intraday trades, order queue, AR/AP, banners, forgot
    /// user ID/password/PIN) and the classes their JSON maps to. App sets the base addresses from
    /// its settings.
    /// </summary>
    public static class Intraday
    {
        /// <summary>Base address of the chart pages, with no trailing "/".</summary>
        public static string Url = "";
        /// <summary>Base address of the intraday data service, ending with "/".</summary>
        public static string ServerIntraday = "";
        /// <summary>Base address of the order queue service, ending with "/".</summary>
        public static string ServerWebConsole = "";

        /// <summary>
        /// Queue of the orders at one price, or of the price of one order. Synchronous; a failed
        /// request throws.
        /// </summary>
        public static OrderTrack WebConsole_GetOrderTrack(string MarketOrderID, string Stock, string Side, string Price)
        {
            HttpWebRequest request = Create(ServerWebConsole + "OrderTrack", "POST", "application/json", "", "");
            byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { MarketOrderID, Stock, Side, Price }));
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return JsonConvert.DeserializeObject<OrderTrack>(reader.ReadToEnd());
            }
        }

        static HttpWebRequest Create(string url, string method, string contentType, string headerKey, string headerValue)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.ContentType = contentType;
            if (!string.IsNullOrEmpty(headerKey))
            {
                request.Headers.Add(headerKey, headerValue);
            }
            return request;
        }

        /// <summary>
        /// One asynchronous request. The callback runs on the thread that started it when that
        /// thread has a SynchronizationContext (the UI thread), and gets null when the request or
        /// the parse fails.
        /// </summary>
        public class HttpWebRequestState<T>
        {
            public delegate void CallbackResult(T result);

            /// <summary>Passes the reply text as it is.</summary>
            public void StartRequestPlain(string url, CallbackResult callback, string method, string data, string contentType)
            {
                Start(url, callback, method, data, contentType, "", "", false);
            }

            /// <summary>Parses the reply as JSON. A header is added when headerKey is not empty.</summary>
            public void StartRequestJson(string url, CallbackResult callback, string method, string data, string contentType, string headerKey, string headerValue)
            {
                Start(url, callback, method, data, contentType, headerKey, headerValue, true);
            }

            async void Start(string url, CallbackResult callback, string method, string data, string contentType, string headerKey, string headerValue, bool json)
            {
                T result = default(T);
                try
                {
                    HttpWebRequest request = Create(url, method, contentType, headerKey, headerValue);
                    // A GET carries no body.
                    if (method != "GET")
                    {
                        byte[] body = Encoding.UTF8.GetBytes(data);
                        using (Stream stream = await request.GetRequestStreamAsync())
                        {
                            await stream.WriteAsync(body, 0, body.Length);
                        }
                    }
                    using (WebResponse response = await request.GetResponseAsync())
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        string reply = await reader.ReadToEndAsync();
                        result = json ? JsonConvert.DeserializeObject<T>(reply) : (T)(object)reply;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(url + " " + ex.Message);
                }
                callback(result);
            }
        }

        public class ReplyForgot
        {
            public bool Success { get; set; }
            public string Message { get; set; }
        }

        public class Banner
        {
            public int Version { get; set; }
            public List<DataBanner> Data { get; set; }
        }

        public class DataBanner
        {
            public int Id { get; set; }
            public string Img { get; set; }
            public string Title { get; set; }
            public string Link { get; set; }
        }

        public class Arap
        {
            public List<Result> result { get; set; }
        }

        /// <summary>One AR or AP row of a client; T1..T3 are amounts as text, for three settlement dates.</summary>
        public class Result
        {
            public string ClientID { get; set; }
            public string ARAP { get; set; }
            public string T1 { get; set; }
            public string T2 { get; set; }
            public string T3 { get; set; }
            public string T1_Date { get; set; }
            public string T2_Date { get; set; }
            public string T3_Date { get; set; }
        }

        public class OrderTrack
        {
            public double price { get; set; }
            public List<OrderTrackItem> data { get; set; }
        }

        public class OrderTrackItem
        {
            public string orderID { get; set; }
            public double volume { get; set; }
            public double outstanding { get; set; }
            public string orderTime { get; set; }
            public string investorType { get; set; }
        }

        public class TradeDataRequest
        {
            public string Stock { get; set; }
            public string Date { get; set; }
            public int Offset { get; set; }
            public int Limit { get; set; }
            public int Version { get; set; }
        }

        /// <summary>One trade; the grid shows every property. Lot, Change and ClosePrice are filled by the screen.</summary>
        public class TradeData
        {
            public string Time { get; set; }
            public double Price { get; set; }
            public double Volume { get; set; }
            public double Lot { get; set; }
            public double Change { get; set; }
            public double ClosePrice { get; set; }
        }

        public class TotalTradeAtPriceRequest
        {
            public string StockId { get; set; }
            public string DateFrom { get; set; }
            public string DateTo { get; set; }
            public int Version { get; set; }
        }

        /// <summary>Buy and sell totals at one price. The totals and ClosePrice are filled by the screen.</summary>
        public class TotalTradeAtPrice
        {
            public double Price { get; set; }
            public double BuyVolume { get; set; }
            public double BuyValue { get; set; }
            public double BuyFrequency { get; set; }
            public double SellVolume { get; set; }
            public double SellValue { get; set; }
            public double SellFrequency { get; set; }
            public double Volume { get; set; }
            public double Value { get; set; }
            public double Frequency { get; set; }
            public double ClosePrice { get; set; }
        }
    }
}
