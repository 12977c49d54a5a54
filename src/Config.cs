/*
 * Reads the API URL, manifest URL and game folder from appSettings when the class is first used;
 * the fields stay writable.
 */
using System.Configuration;

namespace ElvaNix.Launcher
{
    /// <summary>Настройки из App.config (appSettings).</summary>
    internal static class Config
    {
        public static string ApiUrl = ConfigurationManager.AppSettings["ApiUrl"];
        public static string ManifestUrl = ConfigurationManager.AppSettings["ManifestUrl"];
        public static string GameDir = ConfigurationManager.AppSettings["GameDir"];
    }
}
