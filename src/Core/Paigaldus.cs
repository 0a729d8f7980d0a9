/*
 * Holds the state shared by all parts of the installer and runs the whole install. Tee calls
 * LeiaKaivitaja first, because Kaivitaja is needed by almost every path. It then runs six steps in
 * fixed order: Java, NeoForge, version file, mods, settings and launcher. Each step reports 0 and
 * 1 through Edenemine, and mods feeds its file list into settings. Failures other than
 * PaigaldusViga and cancellation are logged and rewrapped under the current step's name, with
 * download errors mapped to "internet". The NeoForge step is skipped when NeoForgeOnKorras
 * confirms the files, the mark and the output hashes. Otherwise the bundled installer runs as a
 * child process and the mark is written only after it succeeds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace Jaldarel.Core
{
    public sealed partial class Paigaldus
    {
        readonly Keskkond k;
        readonly Seadistus s;
        readonly IVara vara;
        readonly Logi logi;
        readonly Allalaadija dl;
        /// <summary>
        /// Cache for NeoForgeValjundid, null until the first call and never cleared in this class.
        /// </summary>
        List<string> neoValjundid;

        public event Action<Samm, double> Edenemine;
        public KaivitajaInfo Kaivitaja { get; private set; }
        public string JavaExe { get; private set; }

        public Paigaldus(Keskkond k, Seadistus s, IVara vara, Logi logi, Allalaadija dl)
        {
            // logi falls back to a new Logi when null; the other dependencies are stored as given.
            this.k = k; this.s = s; this.vara = vara; this.logi = logi ?? new Logi(); this.dl = dl;
        }

        /// <summary>
        /// Normalized to a full path, so relative or dotted settings resolve against AppData.
        /// </summary>
        public string ManguKaust { get { return Path.GetFullPath(Path.Combine(k.AppData, s.ManguKaust)); } }
        public string MarkFail { get { return Path.Combine(ManguKaust, "jaldarel-paigaldaja", "profiil.json"); } }
        public string KnownHostsFail { get { return Path.Combine(ManguKaust, "automodpack", ".private", "automodpack-known-hosts.json"); } }

        /// <summary>
        /// Clamps to 0..1, e.g. 1.3 becomes 1 and -0.2 becomes 0; does nothing without subscribers.
        /// </summary>
        void Teata(Samm samm, double osa) { if (Edenemine != null) Edenemine(samm, Math.Max(0, Math.Min(1, osa))); }

        // ----- Käivitaja -----
        public void LeiaKaivitaja()
        {
            Kaivitaja = KaivitajaInfo.Leia(k);
            logi.Info("Käivitaja kaust: " + Kaivitaja.Juur + (Kaivitaja.TLauncher ? " (TLauncher)" : ""));
            logi.Info("Mängu kaust: " + ManguKaust);
            Directory.CreateDirectory(ManguKaust);
            Directory.CreateDirectory(k.JaldarelLocal);
        }

        public ProfiiliMark LoeMark()
        {
            // A missing or unparsable mark yields null, so callers treat a corrupt mark like a
            // first install.
            try { return File.Exists(MarkFail) ? ProfiiliMark.Parse(Failid.LoeTekst(MarkFail)) : null; }
            catch (Exception) { return null; }
        }

        // ----- Kogu paigaldustöö -----
        public void Tee(PaigaldusSoov soov, CancellationToken ct)
        {
            // The profile is validated before anything touches the disk.
            if (!Profiil.OnKehtiv(soov.Profiil)) throw new ArgumentException("tundmatu profiil");
            logi.Info("Paigaldus algab: profiil " + soov.Profiil + ", mälu " + soov.MaluMB + " MB, server " + s.ServeriAadress + ", variant " + s.Variant);
            LeiaKaivitaja();
            // samm always holds the step in progress, so the catch blocks can name it.
            Samm samm = Samm.Java;
            try
            {
                // 1. Java
                Teata(samm, 0);
                JavaExe = Java.LeiaJava21(k, Kaivitaja.Juur, logi);
                if (JavaExe == null)
                {
                    logi.Info("Java 21 puudub, laen Temurin 21 JRE");
                    JavaExe = Java.LaeJre(k, s, dl, o => Teata(Samm.Java, o), logi, ct);
                    // A version below 21 aborts only on Windows; on other platforms the install
                    // continues.
                    if (Java.Versioon(JavaExe) < 21 && k.Windows)
                        throw new PaigaldusViga("java", "allalaaditud Java ei käivitu", null);
                }
                Teata(samm, 1);

                // 2. NeoForge
                samm = Samm.NeoForge;
                Teata(samm, 0);
                PaigaldaNeoForge(ct);
                Teata(samm, 1);

                // 3. versiooni fail
                samm = Samm.Versioon;
                Teata(samm, 0);
                TeeVersioon(ct);
                Teata(samm, 1);

                // 4. modid
                samm = Samm.Modid;
                Teata(samm, 0);
                var failid = Modid(soov.Profiil, ct);
                Teata(samm, 1);

                // 5. seaded
                samm = Samm.Seaded;
                Teata(samm, 0);
                Seaded(soov, failid);
                Teata(samm, 1);

                // 6. ametlik käivitaja
                samm = Samm.Kaivitaja;
                Teata(samm, 0);
                KaivitajaSeaded(soov);
                Teata(samm, 1);

                Teata(Samm.Valmis, 1);
                logi.Info("Paigaldus valmis");
            }
            catch (PaigaldusViga) { throw; }
            catch (OperationCanceledException) { throw; }
            catch (AllalaadimiseViga e) { logi.Viga(samm + ": " + e); throw new PaigaldusViga("internet", e.Message, e); }
            catch (Exception e) { logi.Viga(samm + ": " + e); throw new PaigaldusViga(samm.ToString().ToLowerInvariant(), e.Message, e); }
        }

        // ----- NeoForge -----
        public string NeoForgeJson { get { return Path.Combine(Kaivitaja.Versioonid, s.NeoForgeVersiooniId, s.NeoForgeVersiooniId + ".json"); } }
        public string NeoForgeMarkFail { get { return Path.Combine(ManguKaust, "jaldarel-paigaldaja", "neoforge-ok.json"); } }

        public List<string> NeoForgeValjundid()
        {
            // Returns the cached list after the first successful read of the installer's
            // install_profile.json.
            if (neoValjundid != null) return neoValjundid;
            using (var inst = vara.Ava("neoforge-installer.jar"))
            using (var z = new ZipArchive(inst, ZipArchiveMode.Read))
            using (var r = new StreamReader((z.GetEntry("install_profile.json") ?? throw new InvalidOperationException("install_profile.json puudub")).Open(), Failid.Utf8))
                return neoValjundid = NeoForgeProfiil.Valjundid(Json.ParseObject(r.ReadToEnd()));
        }

        string Teek(string tee) { return Path.Combine(Kaivitaja.Teegid, tee.Replace('/', Path.DirectorySeparatorChar)); }

        /// <summary>
        /// False when either side is null. Otherwise both are made full paths, trailing separators
        /// are trimmed and the comparison ignores case, so "C:\a\" and "c:\A" are equal.
        /// </summary>
        static bool SamaTee(string a, string b)
        {
            return a != null && b != null
                && string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }

        // Kas NeoForge'i kõik teegid, versioonifail ja protsessori tulemid on kohal.
        bool NeoForgeFailidKohal()
        {
            if (!File.Exists(NeoForgeJson)) return false;
            var versioon = Json.ParseObject(Failid.LoeTekst(NeoForgeJson));
            foreach (JsonNode n in versioon.GetArray("libraries") ?? new JsonArray())
            {
                // Libraries without an artifact path are not checked.
                string tee = (n as JsonObject)?.GetObject("downloads")?.GetObject("artifact")?.GetString("path");
                if (tee != null && !File.Exists(Teek(tee))) { logi.Info("NeoForge'i teek puudub: " + tee); return false; }
            }
            foreach (string t in NeoForgeValjundid())
            {
                var f = new FileInfo(Teek(t));
                // A zero-length output counts as missing.
                if (!f.Exists || f.Length == 0) { logi.Info("NeoForge'i protsessori väljund puudub: " + t); return false; }
            }
            return true;
        }

        // Failid kohal, märk võrdub ja kõik märki kirjutatud failide räsid klapivad.
        public bool NeoForgeOnKorras()
        {
            try
            {
                if (!NeoForgeFailidKohal()) return false;
                var mark = File.Exists(NeoForgeMarkFail) ? Json.ParseObject(Failid.LoeTekst(NeoForgeMarkFail)) : null;
                // The mark must name the configured s.NeoForge and the same launcher root; a
                // different version or folder forces a reinstall.
                if (mark == null || mark.GetString("neoforge") != s.NeoForge || !SamaTee(mark.GetString("juur"), Kaivitaja.Juur))
                { logi.Info("NeoForge'i märk puudub või on teise versiooni/kausta oma"); return false; }
                JsonObject failid = mark.GetObject("failid");
                foreach (string t in NeoForgeValjundid())
                {
                    string r = failid?.GetString(t);
                    // An output missing from the mark's hash list, or one with a different hash,
                    // forces a reinstall.
                    if (r == null || !Failid.Sha1Klapib(Teek(t), r)) { logi.Info("NeoForge'i väljund on muutunud: " + t); return false; }
                }
                return true;
            }
            catch (Exception e) { logi.Hoiatus("NeoForge'i kontroll: " + e.Message); return false; }
        }

        internal void KirjutaNeoForgeMark()
        {
            var mark = new JsonObject();
            mark.Set("skeem", 1L);
            mark.Set("neoforge", s.NeoForge);
            mark.Set("juur", Kaivitaja.Juur);
            var failid = new JsonObject();
            // Hashes are taken after the install, so they record what the installer actually
            // produced.
            foreach (string t in NeoForgeValjundid()) failid.Set(t, Failid.Sha1(Teek(t)));
            mark["failid"] = failid;
            Failid.KirjutaTekst(NeoForgeMarkFail, Json.Write(mark, true, true));
        }

        public void TagaLauncherProfiles()
        {
            Directory.CreateDirectory(Kaivitaja.Juur);
            // Created only when missing; an existing file is never overwritten here.
            if (!File.Exists(Kaivitaja.LauncherProfiles))
            {
                Failid.KirjutaTekst(Kaivitaja.LauncherProfiles, "{\n  \"profiles\": {}\n}\n");
                logi.Info("Loodud tühi launcher_profiles.json");
            }
        }

        void PaigaldaNeoForge(CancellationToken ct)
        {
            TagaLauncherProfiles();
            if (NeoForgeOnKorras()) { logi.Info("NeoForge " + s.NeoForge + " on juba paigaldatud"); return; }
            // The old mark is deleted before reinstalling, so an interrupted run is not taken as
            // complete next time; a failed delete is ignored.
            try { File.Delete(NeoForgeMarkFail); } catch (Exception) { }

            Directory.CreateDirectory(k.AjutineKaust);
            string inst = Path.Combine(k.AjutineKaust, s.NeoForgeInstaller.Fail);
            using (var src = vara.Ava("neoforge-installer.jar"))
                Failid.KopeeriVoog(src, inst);
            // The hash is checked on the extracted copy before it is run.
            if (!Failid.Sha1Klapib(inst, s.NeoForgeInstaller.Sha1))
                throw new PaigaldusViga("neoforge", "NeoForge'i paigaldaja räsi ei klapi", null);

            var psi = new ProcessStartInfo(JavaExe)
            {
                Arguments = "-Xmx1G -jar \"" + k.JavaTee(inst) + "\" --install-client \"" + k.JavaTee(Kaivitaja.Juur.TrimEnd('\\', '/')) + "\"",
                WorkingDirectory = k.JavaTee(k.AjutineKaust),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            logi.Info("Käivitan NeoForge'i paigaldaja: " + psi.FileName + " " + psi.Arguments);
            int read = 0;
            var viimased = new Queue<string>();
            using (var p = new Process { StartInfo = psi })
            {
                DataReceivedEventHandler kuulaja = (o, e) =>
                {
                    if (e.Data == null) return;
                    // Locked because the output and error events can arrive on different threads;
                    // only the last 40 lines are kept for the log.
                    lock (viimased) { read++; viimased.Enqueue(e.Data); while (viimased.Count > 40) viimased.Dequeue(); }
                    // Progress grows with line count and never reaches 1: 180 lines give about
                    // 0.63, 360 about 0.86.
                    Teata(Samm.NeoForge, 1 - Math.Exp(-read / 180.0));
                };
                p.OutputDataReceived += kuulaja;
                p.ErrorDataReceived += kuulaja;
                p.Start();
                // An exception from the optional k.LapsProtsess hook is only logged and does not
                // stop the installer.
                try { if (k.LapsProtsess != null) k.LapsProtsess(p); }
                catch (Exception e) { logi.Hoiatus("Lapsprotsess: " + e.Message); }
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                var algus = DateTime.UtcNow;
                // Polls every 500 ms. On cancellation or after 25 minutes the process is killed
                // with a 10 s wait, then cancellation is rethrown, or otherwise a timeout error is
                // thrown.
                while (!p.WaitForExit(500))
                {
                    if (ct.IsCancellationRequested || DateTime.UtcNow - algus > TimeSpan.FromMinutes(25))
                    {
                        try { p.Kill(); p.WaitForExit(10000); } catch (Exception) { }
                        ct.ThrowIfCancellationRequested();
                        throw new PaigaldusViga("neoforge", "NeoForge'i paigaldaja ei lõpetanud 25 minutiga", null);
                    }
                }
                // The parameterless wait lets the asynchronous output readers finish before the
                // last lines are logged.
                p.WaitForExit();
                lock (viimased) foreach (string rida in viimased) logi.Info("  neoforge: " + rida);
                logi.Info("NeoForge'i paigaldaja lõpetas koodiga " + p.ExitCode + " (" + read + " rida)");
                if (p.ExitCode != 0) throw new PaigaldusViga("neoforge", "NeoForge'i paigaldaja kood " + p.ExitCode, null);
            }
            // The temporary installer copy is removed; a failed delete is ignored.
            try { File.Delete(inst); } catch (Exception) { }
            // A zero exit code is not trusted alone: the files are checked again before the mark
            // is written.
            if (!NeoForgeFailidKohal())
                throw new PaigaldusViga("neoforge", "NeoForge'i paigaldus jäi poolikuks", null);
            KirjutaNeoForgeMark();
            logi.Info("NeoForge'i märk kirjutatud: " + NeoForgeMarkFail);
        }
    }
}
