/*
 * Downloads a file from a list of mirror URLs, retrying each mirror up to three times, and streams
 * the body into a side file while hashing it; the target is replaced only once the hash and the
 * expected size agree. Lae drives the mirrors and retries, and LaeUks makes one attempt. Every
 * blocking step inside an attempt goes through Oota, which waits at most Seisak, so a stalled
 * connection becomes a retriable error. Cancellation through the caller's token is rethrown
 * unchanged rather than retried. The HttpClient is shared by all downloads of the instance and is
 * released by Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Jaldarel.Core
{
    /// <summary>
    /// Thrown when every mirror and attempt has failed, with the last underlying error kept as the
    /// inner exception, and also inside attempts for a hash mismatch, a size mismatch or a stall.
    /// </summary>
    public sealed class AllalaadimiseViga : Exception
    {
        public AllalaadimiseViga(string msg, Exception inner = null) : base(msg, inner) { }
    }

    /// <summary>
    /// Laeb faile peeglite loendist korduskatsetega ja kontrollib räsi. <see cref="Seisak"/> on
    /// ooteaeg iga sammu jaoks, mitte kogu faili ajalimiit.
    /// </summary>
    public sealed class Allalaadija : IDisposable
    {
        private readonly HttpClient http;
        private readonly Logi logi;

        /// <summary>Ooteaeg iga sammu jaoks (idle timeout), mitte kogu faili ajalimiit.</summary>
        public TimeSpan Seisak = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Base pause in milliseconds between attempts on the same mirror, growing linearly with
        /// the attempt number, so with 1500 the waits after the first and second failure are 1500
        /// and 3000 ms.
        /// </summary>
        public int KordusePaus = 1500;

        /// <summary>
        /// Builds one HttpClient reused for every download; it follows redirects and carries a
        /// client-wide timeout of 15 minutes alongside the per-step Seisak limit.
        /// </summary>
        public Allalaadija(Logi logi, string versioon)
        {
            this.logi = logi;
            var h = new HttpClientHandler { AllowAutoRedirect = true };
            http = new HttpClient(h) { Timeout = TimeSpan.FromMinutes(15) };
            // The User-Agent includes the version string passed in by the caller.
            http.DefaultRequestHeaders.UserAgent.ParseAdd("Jaldarel-paigaldaja/" + versioon + " (+https://installer.example)");
        }

        /// <summary>
        /// If the target already exists with the right hash, the progress callback is told the full
        /// size is done and no request is made. Otherwise mirrors are tried in list order with
        /// three attempts each, so two mirrors give at most six attempts before AllalaadimiseViga
        /// is thrown; an empty list throws at once with a null inner exception.
        /// </summary>
        public void Lae(IList<string> urlid, string siht, string algo, string rasi, long suurus,
                        Action<long, long> edenemine, CancellationToken ct)
        {
            if (File.Exists(siht) && RasiKlapib(siht, algo, rasi))
            {
                if (edenemine != null) edenemine(suurus, suurus);
                return;
            }
            Exception viga = null;
            foreach (var url in urlid)
            {
                for (int katse = 1; katse <= 3; katse++)
                {
                    // Checked before each attempt so a cancelled token stops the loop between
                    // retries as well.
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        LaeUks(url, siht, algo, rasi, suurus, edenemine, ct);
                        return;
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        // Only cancellation caused by the caller's token passes through; an
                        // OperationCanceledException while the token is not cancelled is treated
                        // as an ordinary failure and retried.
                        throw;
                    }
                    catch (Exception e)
                    {
                        viga = e;
                        if (logi != null) logi.Hoiatus("Allalaadimine ebaõnnestus (" + katse + "/3): " + url + ": " + e.Message);
                        // No pause after the third attempt, so the next mirror is tried
                        // immediately.
                        if (katse < 3) Thread.Sleep(KordusePaus * katse);
                    }
                }
            }
            throw new AllalaadimiseViga("Ei saanud alla laadida: " + Path.GetFileName(siht), viga);
        }

        /// <summary>
        /// Marks a step that did not finish within Seisak; LaeUks turns it into AllalaadimiseViga
        /// so Lae retries it.
        /// </summary>
        private sealed class SeisakViga : Exception
        {
            public SeisakViga(string mis) : base("ühendus jäi seisma (" + mis + ")") { }
        }

        /// <summary>
        /// Blocks the calling thread on the task for at most Seisak and returns its result or
        /// rethrows its exception. On timeout, pending requests on the client are cancelled and
        /// SeisakViga is thrown. A task that ended as cancelled while the caller's token is not
        /// cancelled also counts as a stall, which covers the linked header token in LaeUks firing.
        /// If the caller's token fires during the wait, the OperationCanceledException from WaitAny
        /// is passed on.
        /// </summary>
        private T Oota<T>(Task<T> t, CancellationToken ct, string mis)
        {
            int indeks;
            try
            {
                // The millisecond count is clamped to int.MaxValue because WaitAny takes an int;
                // WaitAny returns -1 when the time runs out.
                indeks = Task.WaitAny(new Task[] { t }, (int)Math.Min(int.MaxValue, Seisak.TotalMilliseconds), ct);
            }
            catch (OperationCanceledException)
            {
                // The abandoned task may still fault later, so its exception is observed before
                // leaving.
                Vaatle(t);
                throw;
            }
            if (indeks < 0)
            {
                // CancelPendingRequests cancels every pending request on this shared client, not
                // only the one being waited for.
                try { http.CancelPendingRequests(); } catch (Exception) { }
                Vaatle(t);
                throw new SeisakViga(mis);
            }
            if (t.IsCanceled && !ct.IsCancellationRequested)
                throw new SeisakViga(mis);
            // GetAwaiter().GetResult() rethrows the task's original exception instead of wrapping
            // it in an AggregateException.
            return t.GetAwaiter().GetResult();
        }

        // Vaatleb tausttaski vea, et see ei jääks vaatlemata.
        private static void Vaatle(Task t)
        {
            // Reading Exception marks a faulted task's error as observed; the continuation runs
            // only when the task faults.
            t.ContinueWith(x => { var _ = x.Exception; },
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        /// <summary>
        /// One attempt against one URL. Bytes are written to siht plus ".jaldarel-osa" and hashed
        /// on the way, with SHA-256 when algo is "sha256" and SHA-1 for any other value. Only when
        /// the digest matches, and the byte count matches a positive suurus, is the side file moved
        /// onto siht. After a stall or a cancellation, the stream, the response and the request are
        /// disposed on a background task, so the error is thrown without waiting for that cleanup.
        /// </summary>
        private void LaeUks(string url, string siht, string algo, string rasi, long suurus,
                            Action<long, long> edenemine, CancellationToken ct)
        {
            // The target folder is created first because File.Create fails when the directory is
            // missing.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(siht)));
            string osa = siht + ".jaldarel-osa";
            HttpRequestMessage paring = null;
            HttpResponseMessage vast = null;
            Stream stream = null;
            bool onSeisak = false;
            try
            {
                paring = new HttpRequestMessage(HttpMethod.Get, url);

                // The header request gets its own token, linked to the caller's, that fires after
                // Seisak; this adds to the wait limit in Oota. The source is disposed once the
                // headers have arrived.
                using (var yliaeg = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    yliaeg.CancelAfter(Seisak);
                    // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                    // streamed rather than buffered.
                    vast = Oota(http.SendAsync(paring, HttpCompletionOption.ResponseHeadersRead, yliaeg.Token), ct, "päised");
                }
                vast.EnsureSuccessStatusCode();

                // The progress total uses the server's Content-Length and falls back to the
                // caller's expected size when the header is absent.
                long tervikSuurus = vast.Content.Headers.ContentLength ?? suurus;

                stream = Oota(vast.Content.ReadAsStreamAsync(), ct, "vastus");
                using (var fail = File.Create(osa))
                using (var algoritm = algo == "sha256" ? (HashAlgorithm)SHA256.Create() : SHA1.Create())
                {
                    var puhver = new byte[81920];
                    long loetud = 0;
                    int n;
                    // Each read is awaited through Oota, so any 80 KB chunk that takes longer than
                    // Seisak aborts the attempt; a read of 0 bytes ends the body.
                    while ((n = Oota(stream.ReadAsync(puhver, 0, puhver.Length, ct), ct, "andmed")) > 0)
                    {
                        fail.Write(puhver, 0, n);
                        // The hash receives the same bytes in the same order as the file, so the
                        // file needs no second pass.
                        algoritm.TransformBlock(puhver, 0, n, null, 0);
                        loetud += n;
                        if (edenemine != null) edenemine(loetud, tervikSuurus);
                    }
                    algoritm.TransformFinalBlock(new byte[0], 0, 0);
                    var sum = Failid.Hex(algoritm.Hash);
                    // The hex digests are compared ignoring case, so an uppercase expected hash
                    // also matches.
                    if (!string.Equals(sum, rasi, StringComparison.OrdinalIgnoreCase))
                    {
                        // The handle is closed explicitly because the using block has not released
                        // it yet and the delete needs the file closed.
                        fail.Dispose();
                        try { File.Delete(osa); } catch (Exception) { }
                        throw new AllalaadimiseViga("vale " + algo + " (" + Path.GetFileName(siht) + ")");
                    }
                    // A suurus of 0 or less skips the length check; the hash check has already run
                    // either way.
                    if (suurus > 0 && loetud != suurus)
                    {
                        fail.Dispose();
                        try { File.Delete(osa); } catch (Exception) { }
                        throw new AllalaadimiseViga("vale suurus (" + Path.GetFileName(siht) + ")");
                    }
                }
            }
            catch (SeisakViga e)
            {
                // Switches the cleanup in finally to the background path for stalled objects.
                onSeisak = true;
                throw new AllalaadimiseViga(e.Message + ": " + Path.GetFileName(siht));
            }
            catch (OperationCanceledException)
            {
                onSeisak = true;
                throw;
            }
            finally
            {
                if (onSeisak)
                {
                    // Disposal is fire-and-forget, and each Dispose has its own try so that one
                    // failure does not skip the others.
                    Task.Run(() =>
                    {
                        try { stream?.Dispose(); } catch (Exception) { }
                        try { vast?.Dispose(); } catch (Exception) { }
                        try { paring?.Dispose(); } catch (Exception) { }
                    });
                }
                else
                {
                    stream?.Dispose();
                    vast?.Dispose();
                    paring?.Dispose();
                }
            }
            // Reached only after both checks passed; Asenda overwrites any existing target.
            Failid.Asenda(osa, siht);
            if (logi != null) logi.Info("Laaditud: " + Path.GetFileName(siht));
        }

        /// <summary>
        /// A read failure that raises IOException yields false instead of throwing, while other
        /// exceptions such as access denial propagate. Any algo other than "sha256" is checked as
        /// SHA-1.
        /// </summary>
        public static bool RasiKlapib(string path, string algo, string rasi)
        {
            try
            {
                string sum = algo == "sha256" ? Failid.Sha256(path) : Failid.Sha1(path);
                return string.Equals(sum, rasi, StringComparison.OrdinalIgnoreCase);
            }
            catch (IOException) { return false; }
        }

        public void Dispose() { http.Dispose(); }
    }
}
