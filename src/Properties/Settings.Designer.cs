namespace Main.Properties
{
    /// <summary>
    /// 程序设置（App.config）
    /// </summary>
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool DevMode
        {
            get { return (bool)this["DevMode"]; }
            set { this["DevMode"] = value; }
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("http://127.0.0.1:8080")]
        public string GarmetiaServiceUrl
        {
            get { return (string)this["GarmetiaServiceUrl"]; }
            set { this["GarmetiaServiceUrl"] = value; }
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("http://127.0.0.1:8080")]
        public string GarmetiaServiceUrlLocal
        {
            get { return (string)this["GarmetiaServiceUrlLocal"]; }
            set { this["GarmetiaServiceUrlLocal"] = value; }
        }

        /// <summary>
        /// Kafka brokers, comma separated
        /// </summary>
        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("127.0.0.1:9092")]
        public string KafkaBrokers
        {
            get { return (string)this["KafkaBrokers"]; }
            set { this["KafkaBrokers"] = value; }
        }
    }
}
