using System;
using System.Configuration;
using System.Globalization;

namespace CommonFrontItUtils
{
    public static class AppConfig
    {
        /// <summary>
        /// The appSettings value of the key in the program's config file, as T.
        /// </summary>
        public static T GetAppSetting<T>(string key)
        {
            return (T)Convert.ChangeType(ConfigurationManager.AppSettings[key], typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
