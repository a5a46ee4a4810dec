/*
 * Each property reads and writes this[name], using its own name as the key, and casts the value to
 * the declared type. User-scoped values can be set and are saved per user by the base class.
 * Application-scoped ones have only getters here. Default is the single synchronized instance the
 * program reads.
 */
using System.Configuration;

namespace TALRANIA.Net.Wpf.Properties
{
    /// <summary>
    /// The program's settings. The server hosts and ports (ServerPos 1 Live, 2 DRC, 3 Development),
    /// the web-service base addresses (ending with "/"), Redis and the fees come from app.config;
    /// the user's choices are saved per user.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so it can be read and written from more than one thread.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Each DefaultSettingValue is a string that the settings system converts to the property's
        /// type, such as "True" to bool and "12" to double.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("1")]
        public string ServerPos { get => (string)this["ServerPos"]; set => this["ServerPos"] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string UserID { get => (string)this["UserID"]; set => this["UserID"] = value; }

        [UserScopedSetting, DefaultSettingValue("1")]
        public int LastWS { get => (int)this["LastWS"]; set => this["LastWS"] = value; }

        [UserScopedSetting, DefaultSettingValue("1")]
        public int DefaultThemes { get => (int)this["DefaultThemes"]; set => this["DefaultThemes"] = value; }

        /// <summary>
        /// Kept under its own key and independent of IsConfirmOrder, though both default to True.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool ConfirmOrder { get => (bool)this["ConfirmOrder"]; set => this["ConfirmOrder"] = value; }

        [UserScopedSetting, DefaultSettingValue("5")]
        public int IdleTime { get => (int)this["IdleTime"]; set => this["IdleTime"] = value; }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool IsMessageOrder { get => (bool)this["IsMessageOrder"]; set => this["IsMessageOrder"] = value; }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool IsSoundOrder { get => (bool)this["IsSoundOrder"]; set => this["IsSoundOrder"] = value; }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool IsConfirmOrder { get => (bool)this["IsConfirmOrder"]; set => this["IsConfirmOrder"] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool IsMenuType { get => (bool)this["IsMenuType"]; set => this["IsMenuType"] = value; }

        [UserScopedSetting, DefaultSettingValue("Microsoft Sans Serif")]
        public string DefaultFont { get => (string)this["DefaultFont"]; set => this["DefaultFont"] = value; }

        [UserScopedSetting, DefaultSettingValue("12")]
        public double DefaultFontSize { get => (double)this["DefaultFontSize"]; set => this["DefaultFontSize"] = value; }

        [ApplicationScopedSetting, DefaultSettingValue("127.0.0.1")]
        public string LiveHost { get => (string)this["LiveHost"]; }

        [ApplicationScopedSetting, DefaultSettingValue("10000")]
        public int LivePort { get => (int)this["LivePort"]; }

        [ApplicationScopedSetting, DefaultSettingValue("127.0.0.1")]
        public string DrcHost { get => (string)this["DrcHost"]; }

        [ApplicationScopedSetting, DefaultSettingValue("10000")]
        public int DrcPort { get => (int)this["DrcPort"]; }

        [ApplicationScopedSetting, DefaultSettingValue("127.0.0.1")]
        public string DevHost { get => (string)this["DevHost"]; }

        [ApplicationScopedSetting, DefaultSettingValue("10000")]
        public int DevPort { get => (int)this["DevPort"]; }

        [ApplicationScopedSetting, DefaultSettingValue("http://127.0.0.1:8080/")]
        public string ServerUrl { get => (string)this["ServerUrl"]; }

        [ApplicationScopedSetting, DefaultSettingValue("http://127.0.0.1:8080/")]
        public string ServerWebReporting { get => (string)this["ServerWebReporting"]; }

        [ApplicationScopedSetting, DefaultSettingValue("http://127.0.0.1:8080")]
        public string IntradayUrl { get => (string)this["IntradayUrl"]; }

        [ApplicationScopedSetting, DefaultSettingValue("http://127.0.0.1:8080/")]
        public string ServerIntraday { get => (string)this["ServerIntraday"]; }

        [ApplicationScopedSetting, DefaultSettingValue("http://127.0.0.1:8080/")]
        public string ServerWebConsole { get => (string)this["ServerWebConsole"]; }

        [ApplicationScopedSetting, DefaultSettingValue("127.0.0.1")]
        public string RedisIp { get => (string)this["RedisIp"]; }

        [ApplicationScopedSetting, DefaultSettingValue("6379")]
        public int RedisPort { get => (int)this["RedisPort"]; }

        /// <summary>
        /// Both defaults are fractions: 0.0015 is 0.15% and 0.0025 is 0.25%.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("0.0015")]
        public double BuyCommission { get => (double)this["BuyCommission"]; }

        [ApplicationScopedSetting, DefaultSettingValue("0.0025")]
        public double SellCommission { get => (double)this["SellCommission"]; }
    }
}
