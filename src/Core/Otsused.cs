using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Jaldarel.Core
{
    /// <summary>
    /// Masinaotsuste reeglid: profiili soovitus, mälu jaotus, draiveriprobleemid
    /// ja vajalik kettaruum.
    /// </summary>
    public static class Otsused
    {
        public const long GB = 1024L;

        /// <summary>Loeb punktidega versiooni kuni neljaks osaks; puuduvad osad
        /// jäävad nulliks. Vähem kui kaks osa või mittearv annab <c>null</c>.</summary>
        public static int[] Versioon4(string s)
        {
            // osad starts all zero, so missing third and fourth parts read as 0: "7.3" gives
            // [7,3,0,0].
            int[] osad = new int[4];
            if (string.IsNullOrEmpty(s)) return null;
            string[] tykid = s.Trim().Split('.');
            // A single number such as "7" is not accepted as a version.
            if (tykid.Length < 2) return null;
            // Parts beyond the fourth are not parsed: "1.2.3.4.x" still gives [1,2,3,4].
            for (int i = 0; i < 4 && i < tykid.Length; i++)
            {
                if (!int.TryParse(tykid[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out osad[i]))
                    return null;
            }
            return osad;
        }

        /// <summary>Kas graafikakaart on eraldiseisev (NVIDIA, Radeon RX/Pro W, Intel Arc).</summary>
        public static bool OnDiskreetne(Graafika g)
        {
            string nimi = g.Nimi ?? "";
            // NVIDIA needs both a family word and the vendor name; a null name never matches.
            if (Regex.IsMatch(nimi, @"\b(GeForce|RTX|GTX|Quadro|TITAN)\b", RegexOptions.IgnoreCase)
                && nimi.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            // Radeon names without RX or Pro W count as not discrete.
            if (Regex.IsMatch(nimi, @"Radeon\s*(\(TM\)\s*)?(RX|Pro\s+W)", RegexOptions.IgnoreCase))
                return true;
            if (Regex.IsMatch(nimi, @"Intel.*\bArc\b", RegexOptions.IgnoreCase))
                return true;
            return false;
        }

        /// <summary>Täisprofiil vaid vähemalt 16&nbsp;GB mälu ja ligikaudu 4&nbsp;GB
        /// videomäluga eraldiseisva kaardi korral.</summary>
        public static string SoovitaProfiil(long maluMB, IEnumerable<Graafika> kaardid)
        {
            // Below 16384 MB the light profile is chosen whatever the cards are.
            if (maluMB < 16384L) return Profiil.Kerge;
            foreach (Graafika k in kaardid ?? new Graafika[0])
            {
                // 3968 MB lets a card reporting slightly under 4096 MB still qualify.
                if (OnDiskreetne(k) && k.VramMB >= 3968L) return Profiil.Taeis;
            }
            return Profiil.Kerge;
        }

        /// <summary>Teadaolevalt alla 8&nbsp;GB mäluga masin.</summary>
        public static bool OnNork(long maluMB) =>
            maluMB > 0L && maluMB < 8192L;

        /// <summary>Mängule antav mälu: profiili väärtus, mida piirab masina mälu
        /// miinus 3&nbsp;GB, kuid mitte alla 4&nbsp;GB. Tundmatu mälu korral
        /// profiili väärtus.</summary>
        public static int MaluMB(string profiil, long maluMB, Seadistus s)
        {
            int profiiliMalu = profiil == Profiil.Taeis ? s.MaluTaeis : s.MaluKerge;
            // Zero or negative memory means unknown, not weak.
            if (maluMB <= 0L) return profiiliMalu;
            if (OnNork(maluMB)) return 4096;
            long vaba = maluMB - 3072L;
            // Example: a profile of 8192 MB on a 10240 MB machine gives min(8192, 7168) = 7168; on
            // an 8192 MB machine it gives max(4096, 5120) = 5120.
            return (int)Math.Max(4096L, Math.Min(profiiliMalu, vaba));
        }

        /// <summary>Vanad Inteli ja NVIDIA OpenGL-draiverid.</summary>
        public static List<Probleem> DraiveriProbleemid(IEnumerable<Graafika> kaardid)
        {
            List<Probleem> probleemid = new List<Probleem>();
            foreach (Graafika k in kaardid ?? new Graafika[0])
            {
                int[] v = Versioon4(k.DraiveriVersioon);
                // Versions with fewer than two numeric parts are skipped; a missing third part
                // reads as 0 and matches neither check.
                if (v == null) continue;
                string draiverid = k.Draiverid ?? "";

                // Each problem is added once, however many cards match.
                if (Regex.IsMatch(draiverid, @"ig7icd(32|64)\.dll", RegexOptions.IgnoreCase)
                    && v[2] == 10 && v[3] < 5161
                    && !probleemid.Contains(Probleem.DraiverIntelVana))
                    probleemid.Add(Probleem.DraiverIntelVana);

                // NVIDIA is recognised by the card name or by its OpenGL DLL in the driver list.
                bool nvidia = (k.Nimi ?? "").IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0
                           || Regex.IsMatch(draiverid, @"nvoglv(32|64)\.dll", RegexOptions.IgnoreCase);
                if (nvidia && v[2] == 15 && v[3] >= 2647 && v[3] < 3623
                    && !probleemid.Contains(Probleem.DraiverNvidiaVana))
                    probleemid.Add(Probleem.DraiverNvidiaVana);
            }
            return probleemid;
        }

        /// <summary>RTSS sobib alates versioonist 7.3.4.</summary>
        public static bool RtssSobib(string failiVersioon)
        {
            int[] v = Versioon4(failiVersioon);
            if (v == null) return false;
            // Parts compare as numbers: "7.10.0" passes, "7.3.3" does not, and unparsable text
            // never does.
            return v[0] > 7
                || (v[0] == 7 && (v[1] > 3 || (v[1] == 3 && v[2] >= 4)));
        }

        /// <summary>Paigalduseks vajalik vaba ruum.</summary>
        public static long VajalikRuumMB(string profiil) =>
            profiil == Profiil.Taeis ? 3072L : 2048L;
    }
}
