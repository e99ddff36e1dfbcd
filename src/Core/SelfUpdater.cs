using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Threading;

namespace FenraRa.Launcher.Core
{
    /// <summary>
    /// Replaces the launcher exe with the one the manifest names. Windows lets a running exe be
    /// renamed but not overwritten, so the old one becomes ".old" and the new one takes its name;
    /// the new launcher removes the ".old" when it starts with --updated.
    /// </summary>
    public static class SelfUpdater
    {
        private static readonly string OldExe = LauncherConfig.ExePath + ".old";

        public static void OnStartup(string[] args)
        {
            if (Array.IndexOf(args, "--updated") < 0) { return; }
            // The previous launcher may still be closing; it holds its exe until it exits.
            for (int i = 0; i < 20 && File.Exists(OldExe); i++)
            {
                try { File.Delete(OldExe); }
                catch (Exception) { Thread.Sleep(250); }
            }
            if (File.Exists(OldExe)) { Logger.Warn("Nao foi possivel remover o launcher anterior: " + OldExe); }
            else { Logger.Info("Launcher atualizado para a versao " + LauncherConfig.CurrentVersionText + "."); }
        }

        public static bool IsUpdateAvailable(Manifest m)
        {
            return IsNewer(m) && !string.IsNullOrEmpty(m.launcher.url);
        }

        public static bool IsMandatory(Manifest m)
        {
            return IsNewer(m) && m.launcher.mandatory;
        }

        public static bool DownloadAndApply(Manifest m, Action<long, long> progress, CancellationToken ct)
        {
            if (!IsUpdateAvailable(m)) { return false; }
            string exe = LauncherConfig.ExePath, part = exe + ".new";
            if (!Updater.DownloadChecked(m.launcher.url, part, m.launcher.sha256, progress, ct))
            {
                throw new SecurityException("O Launcher baixado nao confere com a versao oficial (SHA-256). A atualizacao foi cancelada.");
            }
            if (File.Exists(OldExe)) { File.Delete(OldExe); }
            File.Move(exe, OldExe);
            File.Move(part, exe);
            Logger.Info("Launcher " + m.launcher.version + " instalado; reiniciando.");
            Process.Start(new ProcessStartInfo(exe, "--updated") { WorkingDirectory = LauncherConfig.GameDir, UseShellExecute = true });
            return true;
        }

        private static bool IsNewer(Manifest m)
        {
            Version v;
            return m.launcher != null && Version.TryParse(m.launcher.version, out v) && v > LauncherConfig.Version;
        }
    }
}
