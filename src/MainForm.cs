/*
 * Hosts a borderless window whose whole interface is a local HTML page shown in WebView2,
 * extracted from embedded resources and served under a virtual host name. The page and the native
 * side exchange JSON: OnWebMessage dispatches the page's commands, and Send posts {type, data}
 * objects back, marshalling onto the UI thread when needed. When the page reports "ready", the
 * form loads monitors and settings, polls the status API every minute and starts the update flow:
 * manifest, optional launcher self-update, scan, download and rescan. The _busy flag and the
 * _phase string are shared by that flow and Play, which refuses to launch unless no run is active
 * and the phase is "pronto". Closing the window cancels any running update.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using FenraRa.Launcher.Core;

namespace FenraRa.Launcher
{
    public class MainForm : Form
    {
        private const string UiHost = "launcher.fenrara";
        private readonly WebView2 _web = new WebView2();
        /// <summary>
        /// Raises the serializer's length limit to 16 * 1024 * 1024 characters, so large payloads
        /// going through Send, DeserializeObject and SaveSettings stay under it.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
        private readonly Updater _updater = new Updater();
        /// <summary>
        /// Replaced at the start of every update run; cancelling it, from "pause" or from closing
        /// the form, makes the run end in the "pausado" phase.
        /// </summary>
        private CancellationTokenSource _cts;
        private GameSettings _settings;
        private List<MonitorInfo> _monitors = new List<MonitorInfo>();
        /// <summary>
        /// True while RunUpdateAsync is running; it keeps a second run from starting and blocks
        /// Play. It is volatile because worker-thread callbacks and UI handlers both touch the
        /// related state.
        /// </summary>
        private volatile bool _busy;
        /// <summary>
        /// Last phase sent to the page. It starts as "iniciando", so Play is refused until an
        /// update run has reached "pronto".
        /// </summary>
        private volatile string _phase = "iniciando";
        /// <summary>
        /// Created in OnUiReady to refresh the API data every 60 seconds, and stopped when the form
        /// closes.
        /// </summary>
        private System.Windows.Forms.Timer _statusTimer;

        // Identifica o fechamento iniciado pelo botao X da interface: qualquer outra origem
        // (Alt+F4, programa externo, shutdown do Windows) aparece no log como ORIGEM EXTERNA.
        private bool _closingFromUi;

        /// <summary>
        /// The 1152x648 client size is only the base. FitToDpi rescales it on Load, and InitAsync
        /// runs after it, once the window handle exists.
        /// </summary>
        public MainForm()
        {
            Text = "FenraRa Launcher";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1152, 648);
            BackColor = Color.FromArgb(12, 9, 8);
            MaximizeBox = false;
            // If the icon cannot be read from the executable, the window keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            _web.Dock = DockStyle.Fill;
            _web.DefaultBackgroundColor = Color.FromArgb(12, 9, 8);
            Controls.Add(_web);
            Load += async (s, e) => { FitToDpi(); await InitAsync(); };
        }

        /// <summary>
        /// Origem do fechamento: fica salva no log com qual motivo a janela foi encerrada.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // The "close" command sets _closingFromUi before calling Close, so this log line can
            // tell the X button apart from any other sender.
            if (m.Msg == 0x0010)      // WM_CLOSE
            {
                Logger.Info("Windows enviou WM_CLOSE para a janela" +
                    (_closingFromUi ? " (pelo botao X)" : " (origem externa: outro programa ou o sistema)"));
            }
            else if (m.Msg == 0x0112 && ((int)m.WParam & 0xFFF0) == 0xF060)   // SC_CLOSE
            {
                // Windows uses the low four bits of wParam internally, so the command is masked
                // with 0xFFF0 before it is compared with SC_CLOSE.
                Logger.Info("Fechar pelo menu do sistema/Alt+F4");
            }
            else if (m.Msg == 0x0011)  // WM_QUERYENDSESSION
            {
                Logger.Info("Windows encerrando a sessao (logoff/desligamento)");
            }
            // The messages above are only logged. Every message still reaches the base handler
            // unchanged.
            base.WndProc(ref m);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            Logger.Info("Janela fechando (motivo: " + e.CloseReason + ", fase: " + _phase + ", ocupado: " + _busy + ")");
            // Cancelling the token lets the worker steps of an active update stop. The catch for
            // cancellation in RunUpdateAsync then sets the "pausado" phase.
            _cts?.Cancel();
            _statusTimer?.Stop();
            base.OnFormClosing(e);
        }

        // ---------- Borderless window (the UI is a single chromeless window) ----------
        protected override CreateParams CreateParams
        {
            get
            {
                const int CS_DROPSHADOW = 0x00020000;   // shadow on a frameless window
                const int WS_MINIMIZEBOX = 0x00020000;  // enables minimize/restore on a borderless window
                // Both constants equal 0x00020000 but go into different fields, the class style
                // and the window style, so they do not collide.
                var cp = base.CreateParams;
                cp.ClassStyle |= CS_DROPSHADOW;
                cp.Style |= WS_MINIMIZEBOX;
                return cp;
            }
        }

        // ---------- DPI: keep everything proportional ----------
        private void FitToDpi()
        {
            try
            {
                float scale;
                // The scale is relative to 96 DPI, and values below 1 are raised to 1. For
                // example, at 144 DPI the scale is 1.5 and the base size becomes 1728x972. On a
                // 1920x1040 work area, fit = min(1, 0.92*1920/1728 = 1.02, 0.92*1040/972 = 0.984)
                // = 0.984, which gives 1700x956. The window never grows beyond the scaled size and
                // never takes more than 92% of the work area.
                using (Graphics g = CreateGraphics()) { scale = g.DpiX / 96f; }   // 1.0 = 100% DPI
                if (scale < 1f) { scale = 1f; }
                var screen = Screen.FromControl(this).WorkingArea;
                int w = (int)(1152 * scale), h = (int)(648 * scale);
                float fit = Math.Min(1f, Math.Min(screen.Width * 0.92f / w, screen.Height * 0.92f / h));
                w = (int)(w * fit); h = (int)(h * fit);
                ClientSize = new Size(w, h);
                // Centers the outer window size in the working area of the screen the form is on.
                Location = new Point(screen.Left + (screen.Width - Width) / 2, screen.Top + (screen.Height - Height) / 2);
            }
            catch (Exception ex) { Logger.Warn("Ajuste de DPI: " + ex.Message); }
        }

        // ---------- WebView2 bootstrap ----------
        private async Task InitAsync()
        {
            try
            {
                // The files are written to disk before the environment is created. WebView2 keeps
                // its own profile data in a WebView2 folder under the user data directory.
                string uiDir = ExtractUi();
                var env = await CoreWebView2Environment.CreateAsync(null,
                    Path.Combine(LauncherConfig.UserDataDir, "WebView2"));
                await _web.EnsureCoreWebView2Async(env);
                var core = _web.CoreWebView2;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.IsZoomControlEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.AreBrowserAcceleratorKeysEnabled = false;
                core.Settings.IsGeneralAutofillEnabled = false;
                core.Settings.IsPasswordAutosaveEnabled = false;
                // Deny keeps pages of other origins from loading files from this mapped folder.
                core.SetVirtualHostNameToFolderMapping(UiHost, uiDir, CoreWebView2HostResourceAccessKind.Deny);

                // Only allow the local UI; open everything else in the real browser.
                core.NavigationStarting += (s, e) =>
                {
                    // The trailing slash in the prefix matters: a host such as
                    // "launcher.fenrara.example" does not match. Rejected URLs are cancelled here
                    // and handed to OpenExternal, which only opens https.
                    if (!e.Uri.StartsWith("https://" + UiHost + "/", StringComparison.OrdinalIgnoreCase))
                    {
                        e.Cancel = true;
                        OpenExternal(e.Uri);
                    }
                };
                // Pop-ups never open inside the launcher; they go through the same https-only
                // external path.
                core.NewWindowRequested += (s, e) => { e.Handled = true; OpenExternal(e.Uri); };
                core.WebMessageReceived += OnWebMessage;
                // Navigation starts only after the handlers above are attached, so the first page
                // load already passes through the filter.
                core.Navigate("https://" + UiHost + "/index.html");
            }
            catch (WebView2RuntimeNotFoundException)
            {
                // Without the runtime the interface cannot exist, so the form offers the download
                // page and then closes.
                Logger.Error("WebView2 Runtime nao encontrado.");
                var r = MessageBox.Show("Para abrir o Launcher e' necessario o Microsoft Edge WebView2 Runtime (gratuito, da Microsoft).\n\n" +
                    "Deseja abrir a pagina oficial de download agora?", "FenraRa Launcher",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (r == DialogResult.Yes) { OpenExternal("https://developer.microsoft.com/microsoft-edge/webview2/"); }
                Close();
            }
            catch (Exception ex)
            {
                Logger.Error("Falha ao iniciar a interface", ex);
                MessageBox.Show("Falha ao iniciar o Launcher: " + ex.Message + "\n\nLog: " + Logger.CurrentFile,
                    "FenraRa Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }

        /// <summary>
        /// Extracts the embedded UI into the user data folder (real files, so WebView2 can reference
        /// the background images), one folder per launcher version.
        /// </summary>
        private static string ExtractUi()
        {
            var asm = Assembly.GetExecutingAssembly();
            string dir = Path.Combine(LauncherConfig.UserDataDir, "ui", LauncherConfig.CurrentVersionText);
            // Only resources whose names begin with "ui/" are extracted. For example,
            // "ui/img/bg.jpg" loses its 3-character prefix and is written to dir\img\bg.jpg.
            // File.Create overwrites existing files, so the folder for the current version is
            // refreshed on every start.
            foreach (var name in asm.GetManifestResourceNames().Where(n => n.StartsWith("ui/")))
            {
                string rel = name.Substring(3).Replace('/', Path.DirectorySeparatorChar);
                string target = Path.Combine(dir, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                using (var input = asm.GetManifestResourceStream(name))
                using (var output = File.Create(target)) { input.CopyTo(output); }
            }
            return dir;
        }

        // ============================================================================
        //  html -> native messages
        // ============================================================================
        private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Dictionary<string, object> msg;
            // A message that is not valid JSON for a dictionary is dropped silently.
            try { msg = _json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson); }
            catch { return; }
            // cmd is null when the key is missing or is not a string, and then no case matches, so
            // the message is ignored.
            string cmd = msg.ContainsKey("cmd") ? msg["cmd"] as string : null;
            try
            {
                switch (cmd)
                {
                    case "ready": OnUiReady(); break;
                    case "play": Play(); break;
                    // "verify" and "resume" are ignored while a run is active. The returned task
                    // is not awaited; RunUpdateAsync reports its own errors through SetPhase.
                    case "verify": if (!_busy) { RunUpdateAsync(fullVerify: true); } break;
                    // "pause" only cancels. The run ends in the "pausado" phase, and "resume"
                    // later starts a new run that does not force full verification.
                    case "pause": _cts?.Cancel(); break;
                    case "resume": if (!_busy) { RunUpdateAsync(fullVerify: false); } break;
                    case "saveSettings": SaveSettings(msg); break;
                    case "open": OpenExternal(msg.ContainsKey("url") ? msg["url"] as string : null); break;
                    case "openLogs": OpenLogs(); break;
                    case "minimize": WindowState = FormWindowState.Minimized; break;
                    case "close":
                        Logger.Info("Fechar solicitado pelo botao X da interface.");
                        _closingFromUi = true;
                        Close();
                        break;
                    case "drag":
                        // Releases the mouse capture and sends WM_NCLBUTTONDOWN with hit-test 2,
                        // the caption, so Windows moves the chromeless window as if its title bar
                        // were being dragged.
                        ReleaseCapture();
                        SendMessage(Handle, 0xA1, new IntPtr(2), IntPtr.Zero);   // WM_NCLBUTTONDOWN, caption
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any command that throws is logged and reported to the page as an "error"
                // message, with the exception text.
                Logger.Error("Comando '" + cmd + "' falhou", ex);
                Send("error", new { message = ex.Message });
            }
        }

        private void OnUiReady()
        {
            // Monitors and settings are loaded before "init" is sent, because that message carries
            // both. The API fetch and the update run then start without being awaited.
            _monitors = Displays.GetMonitors();
            _settings = GameSettings.Load();
            Send("init", new
            {
                launcherVersion = LauncherConfig.CurrentVersionText,
                gameDir = LauncherConfig.GameDir,
                monitors = _monitors,
                settings = _settings,
                logFile = Logger.CurrentFile
            });
            LoadApiAsync();
            RunUpdateAsync(fullVerify: false);
            _statusTimer = new System.Windows.Forms.Timer { Interval = 60000 };
            _statusTimer.Tick += (s, e) => LoadApiAsync();
            _statusTimer.Start();
        }

        private async Task LoadApiAsync()
        {
            try
            {
                // Network work runs on the thread pool. The JSON is parsed untyped and passed to
                // the page unchanged.
                byte[] bytes = await Task.Run(() => Http.GetBytes(LauncherConfig.ApiUrl, 1 << 20));
                object data = _json.DeserializeObject(Encoding.UTF8.GetString(bytes));
                Send("api", data);
            }
            catch (Exception ex)
            {
                Logger.Warn("API indisponivel: " + ex.Message);
                // On any failure, a fallback object is sent instead: server offline, empty news
                // and banners, and offline set to true.
                Send("api", new { server = new { online = false }, news = new object[0], banners = new object[0], offline = true });
            }
        }

        // ============================================================================
        //  Update flow: self-update -> scan -> download -> verify
        // ============================================================================
        private async Task RunUpdateAsync(bool fullVerify)
        {
            // Callers reach this from the UI thread, so the check and the set happen before the
            // first await. Cancellation ends in "pausado", security errors and any other failure
            // end in "erro", and _busy is cleared in every case.
            if (_busy) { return; }
            _busy = true;
            _cts = new CancellationTokenSource();
            CancellationToken ct = _cts.Token;
            try
            {
                SetPhase("conectando", "Conectando ao servidor de atualizacao...");
                // Passing ct to Task.Run only keeps the step from starting if cancellation already
                // happened. LoadManifest itself does not receive the token.
                Manifest m = await Task.Run(() => _updater.LoadManifest(), ct);
                Send("version", new { game = m.version, launcher = LauncherConfig.CurrentVersionText, offline = _updater.Offline, notes = m.notes });

                // Self-update is tried only when the manifest came from the server. The progress
                // percent is 100*d/t, so 3 MB of 12 MB gives 25.0, and 0 when the total is
                // unknown.
                if (!_updater.Offline && SelfUpdater.IsUpdateAvailable(m))
                {
                    SetPhase("launcher", "Atualizando o Launcher para a versao " + m.launcher.version + "...");
                    if (await Task.Run(() => SelfUpdater.DownloadAndApply(m, (d, t) => Progress(new UpdateProgress
                    {
                        Phase = "launcher", Message = "Atualizando o Launcher...",
                        Percent = t > 0 ? 100.0 * d / t : 0, DoneBytes = d, TotalBytes = t
                    }), ct)))
                    {
                        // When DownloadAndApply returns true, the form clears _busy itself and
                        // closes, ending this run before any scan.
                        BeginInvoke(new Action(() => { _busy = false; Close(); }));
                        return;
                    }
                }
                else if (SelfUpdater.IsMandatory(m))
                {
                    // This branch is reached only when offline or when no update is available. The
                    // message becomes the "erro" phase through the security catch.
                    throw new SecurityException("Esta versao do Launcher nao e' mais suportada. Baixe o Launcher novamente no site.");
                }

                await Task.Run(() => _updater.CleanupLeftovers(), ct);

                // Scan returns the files that still need work, and fullVerify is passed through.
                // An empty result skips straight to "pronto".
                var pending = await Task.Run(() => _updater.Scan(fullVerify, Progress, ct), ct);
                if (pending.Count > 0)
                {
                    // Files are pending but the server cannot be reached, so the run fails instead
                    // of downloading.
                    if (_updater.Offline)
                    {
                        throw new IOException("Existem " + pending.Count + " arquivo(s) desatualizados ou corrompidos e o servidor de atualizacao esta indisponivel. Tente novamente em instantes.");
                    }
                    // Arquivos travados pelo jogo em execucao impedem a atualizacao por
                    // completo: oferece fecha-lo em vez de so repetir o mesmo erro em loop.
                    EnsureGameClosed();
                    // After the download, a quick rescan runs without progress reporting. Any file
                    // still left fails the run instead of reporting success.
                    await Task.Run(() => _updater.Download(Progress, ct), ct);
                    var still = await Task.Run(() => _updater.Scan(false, null, ct), ct);
                    if (still.Count > 0) { throw new IOException(still.Count + " arquivo(s) continuam diferentes da versao oficial."); }
                }

                // Picks one of three "pronto" messages: offline, full verification, or a normal
                // update.
                SetPhase("pronto", _updater.Offline
                    ? ("Arquivos verificados (modo offline). Versao " + m.version + ".")
                    : (fullVerify ? "Verificacao concluida: todos os arquivos estao integros." : ("Jogo atualizado. Versao " + m.version + ".")));
            }
            catch (OperationCanceledException) { SetPhase("pausado", "Atualizacao pausada. Clique em continuar para retomar."); }
            catch (SecurityException ex) { Logger.Error("Seguranca: " + ex.Message); SetPhase("erro", ex.Message); }
            catch (Exception ex) { Logger.Error("Atualizacao falhou", ex); SetPhase("erro", ex.Message); }
            finally { _busy = false; }
        }

        /// <summary>
        /// Garante que o jogo nao esta em execucao (ele trava os arquivos da pasta dele).
        /// Pergunta antes de fechar - o jogador pode estar no meio de uma partida.
        /// </summary>
        private void EnsureGameClosed()
        {
            // When no game process is found, the method returns immediately. Otherwise every
            // Process in the list is disposed in the finally block, whatever the outcome.
            List<Process> running = _updater.FindRunningGame();
            if (running.Count == 0) { return; }
            try
            {
                var r = MessageBox.Show(this,
                    "O jogo ainda esta aberto (ou travado em segundo plano) e precisa ser fechado para concluir a atualizacao.\n\n" +
                    "Fechar o jogo agora e continuar?",
                    "FenraRa - Atualizacao", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                // Declining throws, so the update run ends in "erro" with this message.
                if (r != DialogResult.Yes)
                {
                    throw new IOException("Feche o jogo para concluir a atualizacao e clique em Tentar novamente.");
                }
                foreach (Process p in running)
                {
                    try
                    {
                        if (!p.HasExited)
                        {
                            Logger.Info("Fechando o jogo (pid " + p.Id + ") para atualizar.");
                            p.Kill();
                            // Each process is killed and waited on for up to 8000 ms. A failure is
                            // only logged here because the check below decides the result.
                            p.WaitForExit(8000);
                        }
                    }
                    catch (Exception ex) { Logger.Warn("Nao foi possivel fechar o processo " + p.Id + ": " + ex.Message); }
                }
                if (_updater.FindRunningGame().Count > 0)
                {
                    throw new IOException("Nao foi possivel fechar o jogo. Feche-o pelo Gerenciador de Tarefas e clique em Tentar novamente.");
                }
                Thread.Sleep(500);   // deixa o SO soltar o handle do .exe
            }
            finally
            {
                foreach (Process p in running) { p.Dispose(); }
            }
        }

        private void Progress(UpdateProgress p)
        {
            // Called from worker threads during Scan and Download; Send marshals to the UI thread.
            // Recording the phase keeps Play blocked until SetPhase("pronto").
            _phase = p.Phase;
            Send("progress", new
            {
                phase = p.Phase, message = p.Message, percent = Math.Round(p.Percent, 1),
                done = p.DoneBytes, total = p.TotalBytes, doneFiles = p.DoneFiles,
                totalFiles = p.TotalFiles, speed = p.BytesPerSecond, eta = p.EtaSeconds,
                file = p.CurrentFile
            });
        }

        private void SetPhase(string phase, string message)
        {
            _phase = phase;
            // Only "pronto" sends a percent of 100; every other phase serializes the percent as
            // null.
            Send("progress", new { phase = phase, message = message, percent = phase == "pronto" ? (double?)100 : null });
        }

        // ============================================================================
        //  Play
        // ============================================================================
        private void Play()
        {
            // Launching is allowed only after a finished, successful run, which is the same rule
            // that blocks launching during a download.
            if (_busy || _phase != "pronto")
            {
                Send("error", new { message = "Aguarde a verificacao/atualizacao terminar antes de jogar." });
                return;
            }
            // The executable name comes from the loaded manifest, and "Main.exe" is used when
            // there is no manifest or no gameExe.
            string exe = Path.Combine(LauncherConfig.GameDir, _updater.Current?.gameExe ?? "Main.exe");
            if (!File.Exists(exe))
            {
                Send("error", new { message = "Main.exe nao encontrado. Use 'Verificar arquivos'." });
                return;
            }
            // Antes de executar, confirma que o Main.exe e' EXATAMENTE o oficial do
            // manifesto.
            ManifestFile mainManifest = _updater.Current == null ? null
                : _updater.Current.files.FirstOrDefault(f => string.Equals(f.path, _updater.Current.gameExe, StringComparison.OrdinalIgnoreCase));
            // The SHA-256 comparison ignores case. It is skipped when no manifest is loaded or the
            // manifest does not list the executable.
            if (mainManifest != null && !string.Equals(Updater.Sha256File(exe), mainManifest.sha256, StringComparison.OrdinalIgnoreCase))
            {
                Send("error", new { message = "O executavel do jogo foi alterado. Clique em 'Verificar arquivos' para reparar." });
                Logger.Warn("Main.exe com hash diferente do oficial; inicio bloqueado.");
                return;
            }
            // Settings are written, together with the monitor list, before the game starts.
            _settings?.Save(_monitors);
            Logger.Info("Iniciando o jogo: " + exe);
            Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = LauncherConfig.GameDir, UseShellExecute = true });
            Send("launched", new { });
            // The launcher closes itself 1.5 s after starting the game. The timer stops first, so
            // Tick runs only once.
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 1500 };
            t.Tick += (s, e) => { t.Stop(); Close(); };
            t.Start();
        }

        private void SaveSettings(Dictionary<string, object> msg)
        {
            // The untyped "settings" object is re-serialized and read back as GameSettings. A
            // missing key gives "{}" and default values; a null result also falls back to a new
            // GameSettings.
            string json = msg.ContainsKey("settings") ? _json.Serialize(msg["settings"]) : "{}";
            _settings = _json.Deserialize<GameSettings>(json) ?? new GameSettings();
            _settings.Save(_monitors);
            Send("settingsSaved", new { settings = _settings });
        }

        private void OpenExternal(string url)
        {
            // só abre https de verdade - impede o WebView de invocar file:// ou processos locais
            Uri u;
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out u) || u.Scheme != Uri.UriSchemeHttps)
            {
                Logger.Warn("Link bloqueado (somente https): " + url);
                return;
            }
            Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true });
        }

        private void OpenLogs()
        {
            // The folder is created first so Explorer opens an existing path, and the path is
            // quoted in case it contains spaces.
            Directory.CreateDirectory(LauncherConfig.LogDir);
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + LauncherConfig.LogDir + "\"") { UseShellExecute = true });
        }

        private void Send(string type, object data)
        {
            // Messages are dropped when the form is disposed or WebView2 is not initialized yet.
            // Calls from other threads are posted to the UI thread, and disposal races while
            // closing are swallowed.
            string payload = _json.Serialize(new { type, data });
            if (IsDisposed) { return; }
            try
            {
                if (InvokeRequired) { BeginInvoke(new Action(() => { if (_web.CoreWebView2 != null) { _web.CoreWebView2.PostWebMessageAsJson(payload); } })); }
                else if (_web.CoreWebView2 != null) { _web.CoreWebView2.PostWebMessageAsJson(payload); }
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Native calls used by the "drag" command.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    }
}
