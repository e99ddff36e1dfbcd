/*
 * Entry point: hooks every unhandled-exception path into the log (with an error dialog for fatal
 * ones), logs startup and exit, runs the self-update startup step, then allows only one launcher
 * per game folder before running MainForm.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using FenraRa.Launcher.Core;

namespace FenraRa.Launcher
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // Nunca deixa o launcher morrer em silencio: salva o erro no log e avisa na tela.
            Application.ThreadException += (s, e) => Fatal(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Fatal(e.ExceptionObject as Exception);
            // Unobserved task errors, such as those from tasks started without being awaited, are
            // only logged and marked observed.
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                Logger.Error("Tarefa com erro nao observado", e.Exception);
                e.SetObserved();
            };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Logger.Info("Processo encerrado (codigo " + Environment.ExitCode + ")");

            // CatchException sends UI-thread exceptions to the ThreadException handler instead of
            // ending the process.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Logger.Info("==== FenraRa Launcher " + LauncherConfig.CurrentVersionText + " | " + Environment.OSVersion + " | pasta: " + LauncherConfig.GameDir);

            // substitui o exe anterior quando veio de uma atualizacao do launcher
            SelfUpdater.OnStartup(args);

            // segunda instancia: avisa que o launcher ja esta aberto
            string mutexName = "MineRex_" + BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(LauncherConfig.GameDir.ToLowerInvariant()))).Replace("-", "");
            // The mutex name hashes the lower-cased game folder, so launchers for different
            // folders can run together, while the same folder collides regardless of case. A
            // process started with "--updated" runs even if the mutex is already held.
            using (var mutex = new Mutex(true, mutexName, out bool createdNew))
            {
                if (!createdNew && Array.IndexOf(args, "--updated") < 0)
                {
                    MessageBox.Show("O Launcher ja esta aberto.", "FenraRa Launcher", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
        }

        private static void Fatal(Exception ex)
        {
            // ex is null when the unhandled object is not an Exception, and the dialog then shows
            // "desconhecido".
            Logger.Error("Erro inesperado", ex);
            MessageBox.Show("Ocorreu um erro inesperado no Launcher:\n" + (ex?.Message ?? "desconhecido") +
                "\n\nO registro foi salvo em:\n" + Logger.CurrentFile + "\n\nEnvie esse arquivo ao suporte.",
                "FenraRa Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
