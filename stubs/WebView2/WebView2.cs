// Stand-in for the WebView2 control (Microsoft.Web.WebView2), used when building off Windows,
// where no Edge runtime exists. It renders no page: each line on standard input is what the page
// would do, and each message posted to the page is written as one line to standard output.
//   {"cmd":...}     a message from the page (WebMessageReceived, on the UI thread)
//   navigate <url>  the page follows a link (NavigationStarting, then the load)
//   newwindow <url> the page opens a new window (NewWindowRequested)
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// The environment argument is ignored and the returned task is already complete, unlike
        /// WebView2, which creates the browser asynchronously.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public class WebView2RuntimeNotFoundException : Exception { }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Never throws WebView2RuntimeNotFoundException, unlike WebView2 when no runtime is
        /// installed, and browserExecutableFolder is ignored.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; set; }
    }

    public class CoreWebView2
    {
        private readonly Control _host;
        private readonly Dictionary<string, string> _folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Thread _input;

        internal CoreWebView2(Control host) { _host = host; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            // accessKind is ignored in this stub.
            _folders[hostName] = folderPath;
        }

        public void Navigate(string uri)
        {
            var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            // NavigationStarting is raised synchronously inside Navigate, whereas WebView2 raises
            // it after Navigate has returned.
            NavigationStarting?.Invoke(this, e);
            if (e.Cancel) { Console.WriteLine("navegacao cancelada: " + uri); return; }
            Uri u = new Uri(uri);
            if (!_folders.TryGetValue(u.Host, out string folder)) { Console.WriteLine("sem pagina local: " + uri); return; }
            string file = Path.Combine(folder, Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/'));
            Console.WriteLine((File.Exists(file) ? "pagina carregada: " : "pagina nao encontrada: ") + file);
            // The loaded page starts talking: from now on standard input is read.
            if (_input == null)
            {
                _input = new Thread(ReadInput) { IsBackground = true };
                _input.Start();
            }
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Console.WriteLine(webMessageAsJson);
        }

        private void ReadInput()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                string text = line.Trim();
                try { _host.BeginInvoke(new Action(() => Dispatch(text))); }
                catch (InvalidOperationException) { return; }   // window gone
            }
        }

        private void Dispatch(string line)
        {
            if (line.StartsWith("{"))
            {
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = line });
            }
            else if (line.StartsWith("navigate "))
            {
                Navigate(line.Substring(9).Trim());
            }
            else if (line.StartsWith("newwindow "))
            {
                NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = line.Substring(10).Trim() });
            }
        }
    }
}
