/*
 * Sorts processes into kinds by normalised name first, then looks at the command line only for
 * java or javaw. Name rules take priority, so a matching name wins whatever the command line says.
 * LiigitaNimeJargi reuses Liigita with no command line and falls back to the window title.
 */
using System;

namespace Jaldarel.Core
{
    /// <summary>
    /// Protsessi liigitus nime ja käsurea järgi.
    /// </summary>
    public static class Protsessid
    {
        /// <param name="nimi">Protsessi nimi <i>koos .exe sufiksiga</i>
        /// või ilma — mõlemal viisil korrektne.</param>
        /// <param name="kasurida">Täielik käsurida; võib olla <c>null</c>/tühi
        /// (substringide kontrollid on siis tühised).</param>
        /// <param name="manguKaustaNimi">Mängukausta nimi — tavaliselt
        /// <c>.jaldarel</c>.</param>
        public static ProtsessiLiik Liigita(string nimi, string kasurida,
                                            string manguKaustaNimi = ".jaldarel")
        {
            // A null name becomes empty and ends as Muu.
            nimi = (nimi ?? "").Trim();
            string n = nimi.ToLowerInvariant();
            // For example, " JavaW.EXE" becomes "javaw".
            if (n.EndsWith(".exe")) n = n.Substring(0, n.Length - 4);

            bool java = n == "java" || n == "javaw";

            if (n == "rtss") return ProtsessiLiik.Rtss;

            if (n.Contains("gputweak") || n.StartsWith("gtiii"))
                return ProtsessiLiik.GpuTweak;

            if (n == "minecraftlauncher") return ProtsessiLiik.AmetlikKaivitaja;

            if (n.StartsWith("tlauncher")) return ProtsessiLiik.TLauncher;

            if (java)
            {
                // Any one of these four markers counts the process as a game launch.
                bool mang = Sisaldab(kasurida, "--gameDir")
                         || Sisaldab(kasurida, "net.minecraft.client")
                         || Sisaldab(kasurida, "BootstrapLauncher")
                         || Sisaldab(kasurida, "--accessToken");
                // A game launch counts as Mang only when its command line also contains the folder
                // name. A game run from another folder returns Muu, even if "tlauncher" appears in
                // its command line.
                if (mang && Sisaldab(kasurida, manguKaustaNimi))
                    return ProtsessiLiik.Mang;
                // The launcher is recognised only when no game markers are present.
                if (!mang && Sisaldab(kasurida, "tlauncher"))
                    return ProtsessiLiik.TLauncher;
            }
            return ProtsessiLiik.Muu;
        }

        private static bool Sisaldab(string s, string t)
        {
            // A null string gives false, so a null command line fails every marker check.
            return s != null && s.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Liigitus, kui käsurida pole kätte saadaval: nime ja
        /// aknapealkirja järgi.</summary>
        public static ProtsessiLiik LiigitaNimeJargi(string nimi, string aknaPealkiri)
        {
            // With no command line, Liigita returns Muu for java processes, so only non-java names
            // are settled here.
            ProtsessiLiik l = Liigita(nimi, null, ".jaldarel");
            if (l != ProtsessiLiik.Muu) return l;
            string n = (nimi ?? "").Trim().ToLowerInvariant();
            if (n.EndsWith(".exe")) n = n.Substring(0, n.Length - 4);

            bool java = n == "java" || n == "javaw";
            if (java)
            {
                // Any java process whose title lacks "TLauncher", including one with a null title,
                // is assumed to be the game.
                if (!Sisaldab(aknaPealkiri, "TLauncher")) return ProtsessiLiik.Mang;
                return ProtsessiLiik.TLauncher;
            }
            return ProtsessiLiik.Muu;
        }
    }
}
