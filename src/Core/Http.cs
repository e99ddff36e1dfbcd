/*
 * Wraps HttpWebRequest for the launcher's GETs. GetBytes collects a capped body in memory, and
 * Download streams into a new file; both go through Fetch. Fetch copies the response in 80 KB
 * chunks, enforces the byte cap while reading and throttles progress callbacks. It turns a
 * cancellation-triggered abort into OperationCanceledException, and other web failures into
 * IOException carrying the HTTP status or the connection message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;

namespace FenraRa.Launcher.Core
{
    public static class Http
    {
        /// <summary>
        /// Used both as the response timeout and as the per-read timeout, so a 15 s stall in any
        /// single read also fails the request.
        /// </summary>
        private const int TimeoutMs = 15000;

        /// <summary>GET of a small body (API, manifest); refuses a body over maxBytes.</summary>
        public static byte[] GetBytes(string url, int maxBytes)
        {
            using (var body = new MemoryStream())
            {
                // Exceptions from Fetch reach the caller unchanged; the memory stream is disposed
                // either way.
                Fetch(url, body, maxBytes, null, CancellationToken.None);
                return body.ToArray();
            }
        }

        /// <summary>Downloads url into the file target, reporting (done, total) in bytes.</summary>
        public static void Download(string url, string target, Action<long, long> progress, CancellationToken ct)
        {
            // File.Create truncates an existing target; if Fetch fails, the partly written file is
            // left for the caller to handle.
            using (var output = File.Create(target))
            {
                Fetch(url, output, long.MaxValue, progress, ct);
            }
        }

        private static void Fetch(string url, Stream output, long maxBytes, Action<long, long> progress, CancellationToken ct)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = TimeoutMs;
            req.ReadWriteTimeout = TimeoutMs;
            try
            {
                // Registering Abort lets a cancel interrupt a blocking GetResponse or Read, not
                // only the check between chunks; the registration is removed when the block ends.
                using (ct.Register(req.Abort))
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var input = resp.GetResponseStream())
                {
                    // ContentLength is -1 when the server sends no length, and it is passed to
                    // progress as is.
                    long total = resp.ContentLength, done = 0;
                    var buffer = new byte[81920];
                    var sinceReport = Stopwatch.StartNew();
                    int n;
                    while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        done += n;
                        // The cap is checked before writing, so output never receives more than
                        // maxBytes. With maxBytes 10, a first read of 500 bytes throws with
                        // nothing written.
                        if (done > maxBytes) { throw new InvalidDataException("Resposta grande demais de " + url + "."); }
                        output.Write(buffer, 0, n);
                        // At most five reports a second, so a fast download does not flood the page.
                        if (progress != null && sinceReport.ElapsedMilliseconds >= 200) { progress(done, total); sinceReport.Restart(); }
                    }
                    // A final report always follows the loop, so the caller sees the full count
                    // even when the last 200 ms window had not elapsed.
                    progress?.Invoke(done, total);
                }
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                throw new OperationCanceledException(ct);   // the abort surfaces as a read error
            }
            catch (WebException ex)
            {
                // Only reached when not cancelled, because the filtered clause above catches any
                // exception once the token is set. A response exists for HTTP error statuses such
                // as 404, and is absent for refused, unresolved or timed-out connections.
                var resp = ex.Response as HttpWebResponse;
                throw new IOException(resp != null
                    ? "O servidor respondeu " + (int)resp.StatusCode + " (" + resp.StatusDescription + ") para " + url
                    : "Falha de conexao com " + url + ": " + ex.Message, ex);
            }
        }
    }
}
