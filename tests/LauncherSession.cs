/*
 * Test harness that runs the built launcher under mono in a fresh temp folder and, when asked, a
 * Python server over a copied release folder. It talks to the launcher through standard input and
 * output, in the line format the WebView2 stub defines. The process's async reader queues output
 * lines, and WaitFor consumes them: it returns the first unconsumed match and keeps the lines it
 * skipped for later waits. The usual order is construct, optionally StartServer, then Start or
 * StartReady, then Cmd or Send with Phase or Type waits; Dispose kills both processes and removes
 * the folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit.Sdk;

namespace FenraRa.Launcher.Tests
{
    /// <summary>
    /// The built launcher copied into a fresh game folder and started as the README starts it, with
    /// its own user data folder and, when asked, the server stand-in on a free port.
    /// </summary>
    public sealed class LauncherSession : IDisposable
    {
        /// <summary>
        /// Assumes the test binaries sit four folders below the repository root that holds stubs/.
        /// </summary>
        private static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        /// <summary>
        /// Unique per session, so no two sessions share a game, data or release folder.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "fenrara-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Filled from the output event thread; WaitFor takes from it with a timeout.
        /// </summary>
        private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
        /// <summary>
        /// Lines already taken from the queue but not yet matched; later WaitFor calls search these
        /// first.
        /// </summary>
        private readonly List<string> _unread = new List<string>();
        /// <summary>
        /// Every line taken from the queue, kept for the failure message.
        /// </summary>
        private readonly StringBuilder _seen = new StringBuilder();
        private Process _server;
        public Process Launcher { get; private set; }
        public string Port { get; private set; } = "1";   // nothing listens there

        public string GameDir => Path.Combine(_root, "game");
        public string DataDir => Path.Combine(_root, "data");
        public string Release => Path.Combine(_root, "release");
        /// <summary>
        /// Under DataDir because Start points XDG_DATA_HOME there; this throws if no log file
        /// exists yet.
        /// </summary>
        public string LogFile => Directory.GetFiles(Path.Combine(DataDir, "FenraRa Launcher", "logs"))[0];

        public LauncherSession()
        {
            // Only the launcher's own files: a run from the build folder leaves game files there.
            string build = AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "bin"), Path.Combine("src", "bin"));
            // The * after .exe also copies FenraRa.Launcher.exe.config, which Start edits.
            Copy(build, GameDir, "FenraRa.Launcher.exe*", SearchOption.TopDirectoryOnly);
            Copy(build, GameDir, "*.dll", SearchOption.TopDirectoryOnly);
            Copy(Path.Combine(Repo, "stubs", "release"), Release, "*", SearchOption.AllDirectories);
        }

        /// <summary>Starts the server stand-in on the release folder (bytesPerSecond 0: no limit).</summary>
        public void StartServer(int bytesPerSecond = 0)
        {
            // The 0 argument lets the server choose a free port, which it prints as its first
            // output line.
            _server = Process.Start(new ProcessStartInfo("python3", "\"" + Repo + "/stubs/server.py\" 0 \"" + Release + "\" " + bytesPerSecond)
                { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until that line arrives; Start must come after this, since it writes Port
            // into the config.
            Port = _server.StandardOutput.ReadLine();
        }

        public void StopServer()
        {
            // Waiting for the exit ensures later requests find no server, as the offline test
            // needs.
            _server.Kill();
            _server.WaitForExit();
        }

        /// <summary>release.json with the given launcher entry.</summary>
        public void ReleaseLauncher(string entry)
        {
            // Overwrites release.json on each call; the launcher sees the change on its next
            // check.
            File.WriteAllText(Path.Combine(Release, "release.json"), "{\"version\":\"2.4.0\",\"gameExe\":\"Main.exe\",\"launcher\":" + entry + "}");
        }

        public void Start()
        {
            string config = Path.Combine(GameDir, "FenraRa.Launcher.exe.config");
            // Rewrites the configured server address to this session's port; without a server, the
            // default port 1 makes every request fail to connect.
            File.WriteAllText(config, File.ReadAllText(config).Replace("127.0.0.1:8765", "127.0.0.1:" + Port));
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(GameDir, "FenraRa.Launcher.exe") + "\"")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = GameDir
            };
            // Keeps the launcher's user data inside this session's folder.
            psi.EnvironmentVariables["XDG_DATA_HOME"] = DataDir;
            // stubs/bin comes first on PATH, so programs the launcher starts by name, such as
            // explorer, resolve there.
            psi.EnvironmentVariables["PATH"] = Repo + "/stubs/bin:" + Environment.GetEnvironmentVariable("PATH");
            Launcher = new Process { StartInfo = psi };
            // e.Data is null once the stream closes, so no null line is queued.
            Launcher.OutputDataReceived += (s, e) => { if (e.Data != null) { _lines.Add(e.Data); } };
            Launcher.Start();
            Launcher.BeginOutputReadLine();
            // The stub prints this after navigating to the page, and only then starts reading
            // standard input.
            WaitFor("pagina carregada:");
        }

        /// <summary>Starts the launcher, sends ready and waits for the given phase.</summary>
        public string StartReady(string phase = "pronto")
        {
            Start();
            Cmd("ready");
            return Phase(phase);
        }

        public void Send(string line)
        {
            Launcher.StandardInput.WriteLine(line);
            Launcher.StandardInput.Flush();
        }

        /// <summary>
        /// No escaping is done, so cmd must not contain quotes.
        /// </summary>
        public void Cmd(string cmd) => Send("{\"cmd\":\"" + cmd + "\"}");

        public string Phase(string phase) => WaitFor("\"phase\":\"" + phase + "\"");

        public string Type(string type) => WaitFor("\"type\":\"" + type + "\"");

        /// <summary>The first output line not yet returned that holds text.</summary>
        public string WaitFor(string text)
        {
            // Earlier skipped lines are checked first, so a line that arrived before this wait is
            // not missed; the match is removed so each line is returned only once.
            string line = _unread.FirstOrDefault(l => l.Contains(text));
            if (line != null) { _unread.Remove(line); return line; }
            // The 40 s timeout restarts with every line taken, so steady unrelated output can
            // stretch the wait.
            while (_lines.TryTake(out line, TimeSpan.FromSeconds(40)))
            {
                _seen.AppendLine(line);
                if (line.Contains(text)) { return line; }
                _unread.Add(line);
            }
            // Fails with all the output seen so far.
            throw new XunitException("Sem '" + text + "' na saida do launcher:\n" + _seen);
        }

        /// <summary>The text of a file that another process writes, once it holds text count times.</summary>
        public static string WaitForFile(string path, string text, int count = 1)
        {
            string content = "";
            // 100 tries, 200 ms apart, about 20 s in all; an IOException, such as a missing or
            // locked file, counts as no text yet.
            for (int i = 0; i < 100; i++)
            {
                try { content = File.ReadAllText(path); } catch (IOException) { }
                // Counts literal, non-overlapping occurrences.
                if (Regex.Matches(content, Regex.Escape(text)).Count >= count) { return content; }
                Thread.Sleep(200);
            }
            throw new XunitException("Sem '" + text + "' (" + count + "x) em " + path + ":\n" + content);
        }

        public string GameFile(string path) => Path.Combine(GameDir, path);

        public void Dispose()
        {
            // Either process may be null if it was never started; an InvalidOperationException
            // from one that was not started or already exited is ignored.
            foreach (Process p in new[] { Launcher, _server })
            {
                try { if (p != null && !p.HasExited) { p.Kill(); p.WaitForExit(); } } catch (InvalidOperationException) { }
            }
            // A folder that is still locked is left in temp.
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        private static void Copy(string from, string to, string pattern, SearchOption depth)
        {
            foreach (string file in Directory.GetFiles(from, pattern, depth))
            {
                // Keeps the path relative to from, so subfolders are recreated; TrimStart('/')
                // assumes '/' separators.
                string target = Path.Combine(to, file.Substring(from.Length).TrimStart('/'));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }
    }
}
