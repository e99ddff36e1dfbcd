/*
 * Keeps the game folder in line with a JSON manifest of relative paths, sizes and SHA-256 hashes.
 * LoadManifest fetches the manifest from the server and caches each good copy; when the fetch
 * fails, it falls back to the cached copy and sets Offline. Scan compares each listed file with
 * the disk and stores the mismatches. Download fetches each mismatch into a .part file beside its
 * target, hash-checks it and only then moves it into place. The order is LoadManifest, then Scan,
 * then Download, and CleanupLeftovers clears .part files that a stopped download left behind.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace FenraRa.Launcher.Core
{
    /// <summary>
    /// Keeps the game folder equal to the server's manifest: load, scan, download.
    /// </summary>
    public class Updater
    {
        /// <summary>Suffix of a file still being downloaded, beside its target.</summary>
        private const string PartSuffix = ".part";
        /// <summary>
        /// The last manifest fetched online; it is read only when the server cannot be reached.
        /// </summary>
        private static readonly string CachedManifest = Path.Combine(LauncherConfig.UserDataDir, "manifest.json");
        /// <summary>
        /// Written by Scan and read by Download. It is empty until the first Scan, so a Download
        /// before any Scan fetches nothing.
        /// </summary>
        private List<ManifestFile> _pending = new List<ManifestFile>();

        public Manifest Current { get; private set; }
        /// <summary>
        /// True when Current came from the cached copy instead of the server.
        /// </summary>
        public bool Offline { get; private set; }

        public Manifest LoadManifest()
        {
            string json;
            try
            {
                // Capped at 16 MB; the serializer below gets the same limit in characters, so a
                // body that passes this cap is never refused for length when parsed.
                json = Encoding.UTF8.GetString(Http.GetBytes(LauncherConfig.ManifestUrl, 16 * 1024 * 1024));
                Offline = false;
            }
            catch (Exception ex)
            {
                Logger.Warn("Manifesto indisponivel: " + ex.Message);
                // With no cached copy there is nothing to work from, so a first run always needs
                // the server.
                if (!File.Exists(CachedManifest))
                {
                    throw new IOException("Nao foi possivel conectar ao servidor de atualizacao. Verifique sua conexao e tente novamente.", ex);
                }
                json = File.ReadAllText(CachedManifest);
                Offline = true;
            }
            // A body that is not valid JSON throws here, after Offline has already been set.
            Current = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 }.Deserialize<Manifest>(json);
            // Only a fresh server copy is cached, and only after it parsed, so a broken body never
            // replaces a good cached manifest.
            if (!Offline)
            {
                Directory.CreateDirectory(LauncherConfig.UserDataDir);
                File.WriteAllText(CachedManifest, json);
            }
            return Current;
        }

        /// <summary>Removes the partial downloads an interrupted run left in the game folder.</summary>
        public void CleanupLeftovers()
        {
            // Searches subfolders too; a file that cannot be deleted is logged and skipped.
            foreach (string part in Directory.EnumerateFiles(LauncherConfig.GameDir, "*" + PartSuffix, SearchOption.AllDirectories))
            {
                try { File.Delete(part); Logger.Info("Removido download incompleto: " + part); }
                catch (Exception ex) { Logger.Warn("Nao foi possivel remover " + part + ": " + ex.Message); }
            }
        }

        /// <summary>
        /// Files missing or of another size; with fullVerify also those whose SHA-256 differs.
        /// </summary>
        public List<ManifestFile> Scan(bool fullVerify, Action<UpdateProgress> progress, CancellationToken ct)
        {
            var pending = new List<ManifestFile>();
            List<ManifestFile> files = Current.files;
            for (int i = 0; i < files.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                ManifestFile f = files[i];
                // Percent counts files checked, not bytes: the third of four files reports 50%.
                // Each report comes before its file is checked, so this loop never reports 100.
                progress?.Invoke(new UpdateProgress
                {
                    Phase = "verificando", Message = "Verificando arquivos...", Percent = 100.0 * i / files.Count,
                    DoneFiles = i, TotalFiles = files.Count, CurrentFile = f.path
                });
                var local = new FileInfo(LocalPath(f));
                // The hash is computed only with fullVerify, so a damaged file of the right length
                // passes the quick scan.
                if (!local.Exists || local.Length != f.size
                    || (fullVerify && !HashMatches(local.FullName, f.sha256)))
                {
                    pending.Add(f);
                }
            }
            // Replaced, not merged, so Download always works from the latest scan.
            _pending = pending;
            return pending;
        }

        /// <summary>Downloads the files the last Scan found, each checked before it replaces its target.</summary>
        public void Download(Action<UpdateProgress> progress, CancellationToken ct)
        {
            // total sums the manifest sizes of all pending files; before grows by each finished
            // file's size, so progress runs across files.
            long total = _pending.Sum(f => f.size), before = 0;
            var clock = Stopwatch.StartNew();
            for (int i = 0; i < _pending.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                ManifestFile f = _pending[i];
                string target = LocalPath(f), part = target + PartSuffix;
                int doneFiles = i;
                // i is copied into doneFiles because a for-loop variable is shared by all
                // iterations. before is read live, which works because it only changes after this
                // file is done.
                Action<long, long> report = (d, t) =>
                {
                    long done = before + d;
                    // Average speed since Download began, with elapsed time floored at 1 ms so it
                    // never divides by zero. For example, 3,000,000 bytes after 2 s gives
                    // 1,500,000 B/s; with a total of 6,000,000 bytes, the ETA is 2 s.
                    long speed = (long)(done / Math.Max(clock.Elapsed.TotalSeconds, 0.001));
                    progress(new UpdateProgress
                    {
                        Phase = "baixando", Message = "Baixando " + f.path + "...", Percent = total > 0 ? 100.0 * done / total : 0,
                        DoneBytes = done, TotalBytes = total, DoneFiles = doneFiles, TotalFiles = _pending.Count,
                        BytesPerSecond = speed, EtaSeconds = speed > 0 ? (total - done) / speed : 0, CurrentFile = f.path
                    });
                };
                // A 0-byte report shows the new file name before any data arrives.
                report(0, f.size);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // On a hash mismatch the part has already been deleted, and the existing target is
                // left untouched.
                if (!DownloadChecked("files/" + f.path, part, f.sha256, report, ct))
                {
                    throw new IOException("O arquivo " + f.path + " chegou diferente da versao oficial. Tente novamente.");
                }
                // File.Move does not overwrite, so the old file goes first; if the move then
                // fails, only the .part remains.
                if (File.Exists(target)) { File.Delete(target); }
                File.Move(part, target);
                Logger.Info("Atualizado: " + f.path);
                // Advances by the manifest size, not by the bytes actually read.
                before += f.size;
            }
        }

        /// <summary>The running processes of the game exe in the game folder.</summary>
        public List<Process> FindRunningGame()
        {
            // Falls back to Main.exe when no manifest is loaded or the manifest names no exe.
            string exe = Path.Combine(LauncherConfig.GameDir, Current?.gameExe ?? "Main.exe");
            var found = new List<Process>();
            // A name match is not enough: the full path must be this folder's exe. Processes that
            // are not returned are disposed here, and the caller owns the returned ones.
            foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)))
            {
                bool same;
                try { same = string.Equals(p.MainModule.FileName, exe, StringComparison.OrdinalIgnoreCase); }
                catch (Exception) { same = false; }   // processo de outro usuario ou ja encerrado
                if (same) { found.Add(p); } else { p.Dispose(); }
            }
            return found;
        }

        public static string Sha256File(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
            {
                // Lower-case hex without dashes, 64 characters long.
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Downloads url (relative to the manifest's) into part; false, with part deleted, when
        /// its SHA-256 is not sha256.
        /// </summary>
        internal static bool DownloadChecked(string url, string part, string sha256, Action<long, long> progress, CancellationToken ct)
        {
            // The relative url is resolved against the manifest's URL, the way a relative link is,
            // so files/ sits in the same server folder as the manifest.
            Http.Download(new Uri(new Uri(LauncherConfig.ManifestUrl), url).AbsoluteUri, part, progress, ct);
            if (HashMatches(part, sha256)) { return true; }
            // The mismatched part is removed so no wrong bytes remain. Errors from Http.Download
            // propagate instead and may leave a partial .part for CleanupLeftovers.
            File.Delete(part);
            return false;
        }

        private static bool HashMatches(string path, string sha256)
        {
            return string.Equals(Sha256File(path), sha256, StringComparison.OrdinalIgnoreCase);
        }

        private static string LocalPath(ManifestFile f)
        {
            // Manifest paths use '/', which is converted to the local separator.
            return Path.Combine(LauncherConfig.GameDir, f.path.Replace('/', Path.DirectorySeparatorChar));
        }
    }
}
