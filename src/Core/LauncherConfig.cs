using System;
using System.Configuration;
using System.IO;
using System.Reflection;

namespace FenraRa.Launcher.Core
{
    /// <summary>
    /// Folders and server addresses. The addresses are settings in the launcher's config file
    /// (App.config, appSettings).
    /// </summary>
    public static class LauncherConfig
    {
        public static string ExePath { get; } = Assembly.GetExecutingAssembly().Location;

        public static Version Version { get; } = Assembly.GetExecutingAssembly().GetName().Version;

        public static string CurrentVersionText { get; } = Version.ToString(3);

        /// <summary>O jogo fica instalado ao lado do launcher.</summary>
        public static string GameDir { get; } = Path.GetDirectoryName(ExePath);

        public static string UserDataDir { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenraRa Launcher");

        public static string LogDir { get; } = Path.Combine(UserDataDir, "logs");

        public static string ApiUrl { get; } = ConfigurationManager.AppSettings["ApiUrl"];

        public static string ManifestUrl { get; } = ConfigurationManager.AppSettings["ManifestUrl"];
    }
}
