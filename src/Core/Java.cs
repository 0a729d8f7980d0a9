/*
 * Finds a Java runtime to use and can install its own. Kandidaadid gathers java executables from a
 * fixed order of places: the installer's own JRE folder, then launcher runtime folders, then
 * JAVA_HOME, then each PATH entry. LeiaJava21 runs each candidate with -version until one reports
 * 21 or newer. LaeJre downloads a JRE zip through Allalaadija and unpacks it into the own JRE
 * folder. Folder scans swallow listing errors, so an unreadable folder simply contributes no
 * candidates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Jaldarel.Core
{
    /// <summary>
    /// Java leidmine ja oma JRE paigaldus.
    /// </summary>
    public static class Java
    {
        /// <summary>
        /// The executable name follows the platform flag of the environment.
        /// </summary>
        public static string ExeNimi(Keskkond k) { return k.Windows ? "java.exe" : "java"; }

        /// <summary>Parsib `java -version` väljundist peaversiooni (1.8 puhul 8).</summary>
        public static int ParsiVersioon(string valjund)
        {
            if (string.IsNullOrEmpty(valjund)) return -1;
            var m = Regex.Match(valjund, @"version ""(\d+)(?:\.(\d+))?");
            if (!m.Success) return -1;
            int v = int.Parse(m.Groups[1].Value);
            if (v == 1 && m.Groups[2].Success) v = int.Parse(m.Groups[2].Value);
            return v;
        }

        /// <summary>runtime/&lt;komponent&gt;/&lt;platvorm&gt;/&lt;kaust&gt;/bin/java — Mojangu runtime'id</summary>
        private static IEnumerable<string> RuntimeKaustad(string runtimeJuur, Keskkond k)
        {
            if (!Directory.Exists(runtimeJuur)) yield break;
            string[] komp;
            try { komp = Directory.GetDirectories(runtimeJuur); }
            catch (Exception) { yield break; }
            Array.Sort(komp, StringComparer.OrdinalIgnoreCase);
            Array.Reverse(komp);
            foreach (var kk in komp)
            {
                string[] plats;
                try { plats = Directory.GetDirectories(kk); }
                catch (Exception) { continue; }
                foreach (var p in plats)
                {
                    string[] sisu;
                    try { sisu = Directory.GetDirectories(p); }
                    catch (Exception) { continue; }
                    foreach (var s in sisu)
                    {
                        string exe = Path.Combine(s, "bin", ExeNimi(k));
                        if (File.Exists(exe)) yield return exe;
                    }
                }
            }
        }

        /// <summary>
        /// Otsib bin/java faili kataloogist ja selle alamkataloogidest kuni antud sügavuseni.
        /// </summary>
        public static IEnumerable<string> JreKaustast(string juur, Keskkond k, int sugavus = 3)
        {
            if (!Directory.Exists(juur)) yield break;
            string exe = Path.Combine(juur, "bin", ExeNimi(k));
            if (File.Exists(exe)) { yield return exe; yield break; }
            if (sugavus <= 0) yield break;
            string[] ala;
            try { ala = Directory.GetDirectories(juur); }
            catch (Exception) { yield break; }
            foreach (var a in ala)
                foreach (var x in JreKaustast(a, k, sugavus - 1))
                    yield return x;
        }

        /// <summary>
        /// Kõik teadaolevad Java kandidaadid prioriteedi järjekorras.
        /// </summary>
        public static List<string> Kandidaadid(Keskkond k, string kaivitajaJuur)
        {
            var res = new List<string>();
            void Lisa(IEnumerable<string> xs)
            {
                foreach (var x in xs) if (!res.Contains(x)) res.Add(x);
            }
            Lisa(JreKaustast(k.OmaJreKaust, k));                                          // 1. oma JRE (paigaldame ise)
            if (!string.IsNullOrEmpty(kaivitajaJuur))
                Lisa(RuntimeKaustad(Path.Combine(kaivitajaJuur, "runtime"), k));           // 1b. launcheri oma runtime
            Lisa(RuntimeKaustad(Path.Combine(k.AppData, ".minecraft", "runtime"), k));     // 2. vanilla runtime
            if (!string.IsNullOrEmpty(k.LocalAppData))
                Lisa(RuntimeKaustad(Path.Combine(k.LocalAppData, "Packages",
                    "Microsoft.4297127D64EC6_8wekyb3d8bbwe", "LocalCache", "Local", "runtime"), k));
                                                                                          // 3. MS Store launcheri runtime (LocalCache\Local\runtime)
            if (!string.IsNullOrEmpty(k.ProgramFilesX86))
                Lisa(RuntimeKaustad(Path.Combine(k.ProgramFilesX86, "Minecraft Launcher", "runtime"), k));
            // 3b. TLauncheri jvms
            string tjvm = Path.Combine(k.AppData, ".tlauncher", "jvms");
            // Each folder under jvms is searched two levels deep.
            if (Directory.Exists(tjvm))
                foreach (var t in SafeDirs(tjvm)) Lisa(JreKaustast(t, k, 2));
            if (!string.IsNullOrEmpty(k.JavaHome))
                Lisa(JreKaustast(k.JavaHome, k, 0));                                      // 4. JAVA_HOME
            if (!string.IsNullOrEmpty(k.PathMuutuja))
            {
                foreach (var d in k.PathMuutuja.Split(Path.PathSeparator))
                {
                    if (string.IsNullOrWhiteSpace(d)) continue;
                    string exe;
                    try { exe = Path.Combine(d.Trim().Trim('"'), ExeNimi(k)); }
                    catch (ArgumentException) { continue; }
                    if (File.Exists(exe) && !res.Contains(exe)) res.Add(exe);
                }
            }
            return res;
        }

        private static string[] SafeDirs(string d)
        {
            // Returns an empty array instead of throwing when the folder cannot be listed.
            try { return Directory.GetDirectories(d); } catch (Exception) { return new string[0]; }
        }

        /// <summary>Käivitab java -version (kuni 30 s) ja tagastab versiooni; -1 kui ei tööta</summary>
        public static int Versioon(string exe)
        {
            try
            {
                var psi = new ProcessStartInfo(exe, "-version");
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardError = true;
                psi.RedirectStandardOutput = true;
                using (var p = Process.Start(psi))
                {
                    var errT = p.StandardError.ReadToEndAsync();
                    var outT = p.StandardOutput.ReadToEndAsync();
                    if (!p.WaitForExit(30000)) { try { p.Kill(); } catch (Exception) { } return -1; }
                    return ParsiVersioon(errT.Result + "\n" + outT.Result);
                }
            }
            catch (Exception) { return -1; }
        }

        /// <summary>Esimene Java 21+ kandidaat (või null)</summary>
        public static string LeiaJava21(Keskkond k, string kaivitajaJuur, Logi logi)
        {
            foreach (var x in Kandidaadid(k, kaivitajaJuur))
            {
                int v = Versioon(x);
                if (logi != null) logi.Info("Java kandidaat: " + x + " -> " + v);
                if (v >= 21) return x;
            }
            return null;
        }

        /// <summary>Laeb JRE 21 zipi ja paigaldab oma kataloogi. Tagastab java tee.</summary>
        public static string LaeJre(Keskkond k, Seadistus s, Allalaadija dl, Action<double> edenemine,
                                    Logi logi, System.Threading.CancellationToken ct)
        {
            string zip = Path.Combine(k.JaldarelLocal, "jre21.zip");
            dl.Lae(s.JreUrlid, zip, "sha256", s.JreSha256, s.JreSuurus,
                (k2, t) => { if (edenemine != null) edenemine(t > 0 ? 0.9 * k2 / t : 0); }, ct);
            string tmp = k.OmaJreKaust + ".jaldarel-tmp";
            // A leftover temp folder is removed first because ExtractToDirectory does not
            // overwrite existing files.
            if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
            System.IO.Compression.ZipFile.ExtractToDirectory(zip, tmp);
            if (Directory.Exists(k.OmaJreKaust)) Directory.Delete(k.OmaJreKaust, true);
            Directory.Move(tmp, k.OmaJreKaust);
            try { File.Delete(zip); } catch (Exception) { }
            if (edenemine != null) edenemine(1.0);
            foreach (var x in JreKaustast(k.OmaJreKaust, k))
            {
                if (logi != null) logi.Info("Oma JRE: " + x);
                return x;
            }
            // An archive without bin/java within three folder levels ends here.
            throw new FileNotFoundException("JRE arhiivis pole bin\\" + ExeNimi(k));
        }
    }
}
