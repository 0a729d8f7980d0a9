/*
 * Reconciles the game's mods folder with the previous profile mark and the locked list of extras,
 * and returns the file names and hashes to record in the new mark. Modid reads the old mark
 * through LoeMark and keeps only the entries that MargiModNimi accepts, so that the mod's file
 * names can be checked against it. It then pins a single am jar, deletes old extras that are no
 * longer listed, and works through each entry of s.TaeisLisad: it removes encoded duplicates and
 * other versions, and decides by Hoia and the profile whether to keep, skip or drop the file.
 * Finally it downloads what is still missing and reports one combined progress value. PakiJarid
 * lets jars already inside modpack folders count as present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Jaldarel.Core
{
    public sealed partial class Paigaldus
    {
        static bool NimiSama(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Returns the percent-decoded name, so "a%20b.jar" becomes "a b.jar"; if unescaping
        /// throws, the name is returned unchanged and compared as it is.
        /// </summary>
        static string Dekodeeri(string nimi)
        {
            try { return Uri.UnescapeDataString(nimi); }
            catch (Exception) { return nimi; }
        }

        // Margi mods-kataloogi faili nimi, kui kirje on kontrollitav; muidu null.
        // Tühi nimi, alamkataloog, punktiga algav nimi, kooloniga tee ja muu kui .jar ei sobi.
        public static string MargiModNimi(string tee)
        {
            // The prefix is matched ordinally and case-sensitively, so "Mods/x.jar" and backslash
            // paths are rejected.
            if (tee == null || !tee.StartsWith("mods/", StringComparison.Ordinal)) return null;
            // Strips the five-character "mods/" prefix: "mods/a.jar" gives "a.jar", while
            // "mods/sub/a.jar" gives "sub/a.jar", which the next check rejects.
            string nimi = tee.Substring(5);
            if (nimi.Length == 0 || nimi.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 || nimi.StartsWith(".")) return null;
            if (nimi.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;
            // GetFileName must return the same string, which rejects anything the platform would
            // read as having a directory part.
            if (!string.Equals(Path.GetFileName(nimi), nimi, StringComparison.Ordinal)) return null;
            // The extension is compared case-insensitively, so "X.JAR" is accepted.
            if (!nimi.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)) return null;
            return nimi;
        }

        /// <summary>
        /// Collects bare file names of *.jar files from each subfolder's mods folder under
        /// automodpack/modpacks. Names can repeat across packs. A read error is logged and whatever
        /// was gathered up to that point (possibly nothing) is returned.
        /// </summary>
        List<string> PakiJarid()
        {
            var nimed = new List<string>();
            string modipakid = Path.Combine(ManguKaust, "automodpack", "modpacks");
            try
            {
                if (Directory.Exists(modipakid))
                    foreach (string dir in Directory.GetDirectories(modipakid))
                    {
                        string mods = Path.Combine(dir, "mods");
                        if (Directory.Exists(mods)) nimed.AddRange(Directory.GetFiles(mods, "*.jar").Select(Path.GetFileName));
                    }
            }
            catch (Exception e) { logi.Hoiatus("Modipakkide kausta ei saanud lugeda: " + e.Message); }
            return nimed;
        }

        /// <summary>
        /// Logs the reason before deleting; an exception from File.Delete propagates to the caller,
        /// and Tee wraps it with the current step.
        /// </summary>
        void Kustuta(string mods, string nimi, string miks) { logi.Info(miks + ": " + nimi); File.Delete(Path.Combine(mods, nimi)); }

        // Tagastab paigaldatud failid ja nende räsid profiili märgi jaoks.
        public List<KeyValuePair<string, string>> Modid(string profiil, CancellationToken ct)
        {
            string mods = Path.Combine(ManguKaust, "mods");
            Directory.CreateDirectory(mods);
            var failid = new List<KeyValuePair<string, string>>();
            // Keys are case-insensitive, so mark entries that differ only in case collapse into
            // one, and the last one wins.
            var vanad = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var mark = LoeMark();
            if (mark != null) foreach (var kv in mark.Failid)
                {
                    string nimi = MargiModNimi(kv.Key);
                    if (nimi != null) vanad[nimi] = kv.Value;
                    else logi.Hoiatus("profiil.json: jätan vahele kirje " + kv.Key);
                }

            // Re-lists the folder on every call, because the deletions in earlier steps change
            // what is there.
            Func<List<string>> jarid = () => Directory.GetFiles(mods, "*.jar").Select(Path.GetFileName).ToList();
            // True only when the name was in the old mark and the file on disk still matches the
            // recorded hash, meaning a copy this installer wrote that has not been replaced since.
            Func<string, bool> onJaldarelFail = n => vanad.TryGetValue(n, out string s) && Failid.Sha1Klapib(Path.Combine(mods, n), s);
            LukusFail am = s.AutoModpack;
            // Every jar whose name starts with "automodpack" other than am.Fail is deleted without
            // a hash check, so only one copy is left.
            foreach (string p in jarid())
                if (p.StartsWith("automodpack", StringComparison.OrdinalIgnoreCase) && !NimiSama(p, am.Fail))
                    Kustuta(mods, p, "Eemaldan teise AutoModpacki");
            string pohi = Path.Combine(mods, am.Fail);
            // A missing or differing jar is restored from the bundled resource and checked again;
            // a second mismatch aborts the step.
            if (!Failid.Sha1Klapib(pohi, am.Sha1))
            {
                using (var voog = vara.Ava("automodpack.jar")) Failid.KopeeriVoog(voog, pohi);
                if (!Failid.Sha1Klapib(pohi, am.Sha1)) throw new PaigaldusViga("modid", "AutoModpacki räsi ei klapi", null);
            }
            // am is always the first entry of the returned list.
            failid.Add(new KeyValuePair<string, string>("mods/" + am.Fail, am.Sha1));

            bool taeis = profiil == Profiil.Taeis;

            // vanad Sarmeti lisad, mida enam ei tohi olla
            foreach (var kv in vanad)
            {
                // Old entries are skipped when they are am or match any extra's stem. All others
                // are deleted only while their hash is unchanged, so a user-modified file of the
                // same name stays.
                if (NimiSama(kv.Key, am.Fail)) continue;
                if (s.TaeisLisad.Any(x => x.TyviKlapib(kv.Key))) continue;
                if (Failid.Sha1Klapib(Path.Combine(mods, kv.Key), kv.Value)) Kustuta(mods, kv.Key, "Eemaldan vana lisa");
            }

            var vajalikud = new List<LukusFail>();
            foreach (LukusFail lf in s.TaeisLisad)
            {
                // Removes a URL-encoded copy, a name that differs from lf.Fail but decodes to it
                // and has the locked hash; for example "my%20mod.jar" next to "my mod.jar".
                foreach (string n in jarid())
                    if (!NimiSama(n, lf.Fail) && NimiSama(Dekodeeri(n), lf.Fail) && Failid.Sha1Klapib(Path.Combine(mods, n), lf.Sha1))
                        Kustuta(mods, n, "Eemaldan URL-kodeeritud koopia");
                // Other versions: jars matching lf's stem, excluding the locked name and its
                // encoded form.
                var teised = jarid().Where(n => lf.TyviKlapib(n) && !NimiSama(n, lf.Fail) && !NimiSama(Dekodeeri(n), lf.Fail)).ToList();
                // For Hoia entries, copies inside modpack folders also count as another version;
                // these are only reported here, never deleted by the code below, which joins them
                // to mods.
                if (lf.Hoia) teised.AddRange(PakiJarid().Where(n => lf.TyviKlapib(n) && !NimiSama(n, lf.Fail) && !NimiSama(Dekodeeri(n), lf.Fail)));
                bool oma = onJaldarelFail(lf.Fail);
                // True when any old mark entry matches the stem; this gates deleting other
                // versions when the profile is not full.
                bool teises = vanad.Keys.Any(n => lf.TyviKlapib(n));

                // Hoia path: if any other copy exists, only this installer's own copy is removed
                // and nothing is recorded. Otherwise a non-full profile keeps an existing own copy
                // in the mark without downloading, while a full profile falls through to the
                // download queue.
                if (lf.Hoia)
                {
                    // Kui käsitsi lisatud Sodium on olemas, jätame selle puutumata
                    // ja eemaldame üksnes oma koopia.
                    if (teised.Count > 0)
                    {
                        if (oma) Kustuta(mods, lf.Fail, "Eemaldan oma Sodiumi, sest olemas on " + teised[0]);
                        else logi.Info("Sodium on juba olemas (" + teised[0] + "), oma koopiat ei lisa");
                        continue;
                    }
                    if (!taeis)
                    {
                        // vanad[lf.Fail] cannot throw here, because oma is only true when that key
                        // exists.
                        if (oma) failid.Add(new KeyValuePair<string, string>("mods/" + lf.Fail, vanad[lf.Fail]));
                        continue;
                    }
                }
                // muud profiili lisad: kui profiil pole täis, eemaldame
                else if (!taeis)
                {
                    // In a non-full profile the own copy is removed, and other versions are
                    // removed only if the old mark had an entry with this stem.
                    if (oma) Kustuta(mods, lf.Fail, "Eemaldan profiili lisa");
                    if (teises) foreach (string n in teised) Kustuta(mods, n, "Eemaldan profiili lisa teise versiooni");
                    continue;
                }
                // Full-profile path: other versions are always deleted and the locked file is
                // queued.
                foreach (string n in teised) Kustuta(mods, n, "Eemaldan teise versiooni (lukus " + lf.Fail + ")");
                vajalikud.Add(lf);
            }

            // allalaetav maht edenemise jaoks
            long kokku = 0;
            // Sums Suurus only for files that do not already match, e.g. two missing files of 10
            // and 30 give kokku = 40.
            foreach (LukusFail lf in vajalikud)
                if (!Failid.Sha1Klapib(Path.Combine(mods, lf.Fail), lf.Sha1)) kokku += lf.Suurus;
            long tehtud = 0;
            foreach (LukusFail lf in vajalikud)
            {
                ct.ThrowIfCancellationRequested();
                string pohi2 = Path.Combine(mods, lf.Fail);
                if (!Failid.Sha1Klapib(pohi2, lf.Sha1))
                {
                    long tehtudEnne = tehtud;
                    // tehtudEnne is captured per file so that progress is overall. With kokku 40,
                    // tehtudEnne 10 and a callback value of 15, it reports 25/40 = 0.625; when
                    // kokku is 0 it reports 1.
                    dl.Lae(new[] { lf.Url }, pohi2, "sha1", lf.Sha1, lf.Suurus, (a, b) => Teata(Samm.Modid, kokku > 0 ? (double)(tehtudEnne + a) / kokku : 1), ct);
                    // Advances by the declared size rather than by bytes actually received.
                    tehtud += lf.Suurus;
                }
                // Every required file is recorded with its locked hash, whether it was downloaded
                // or already present.
                failid.Add(new KeyValuePair<string, string>("mods/" + lf.Fail, lf.Sha1));
            }
            return failid;
        }
    }
}
