using System;
using System.Diagnostics;
using System.IO;

namespace Jaldarel.Core
{
    /// <summary>
    /// Masina kaustad ja teenused, mida paigaldus kasutab; testis saab need suunata ajutisse kausta.
    /// </summary>
    public sealed class Keskkond
    {
        public bool Windows;
        public string AppData, LocalAppData, ProgramFilesX86, JavaHome, PathMuutuja;
        public string JaldarelLocal, OmaJreKaust, AjutineKaust;
        /// <summary>
        /// Local time. It can be swapped so tests can fix the clock.
        /// </summary>
        public Func<DateTime> Kell = () => DateTime.Now;
        /// <summary>Tee, nagu see Javale antakse (Windowsis lühike tee).</summary>
        public Func<string, string> JavaTee = tee => tee;
        /// <summary>Kutsutakse iga käivitatud lapsprotsessiga.</summary>
        public Action<Process> LapsProtsess;

        /// <summary>
        /// JAVA_HOME and PATH stay null when unset, and callers check them before use. Only Win32NT
        /// counts as Windows.
        /// </summary>
        public static Keskkond Praegune()
        {
            var k = new Keskkond
            {
                Windows = Environment.OSVersion.Platform == PlatformID.Win32NT,
                AppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                LocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                ProgramFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                JavaHome = Environment.GetEnvironmentVariable("JAVA_HOME"),
                PathMuutuja = Environment.GetEnvironmentVariable("PATH"),
            };
            // Set after the initializer because these paths depend on LocalAppData.
            k.JaldarelLocal = Path.Combine(k.LocalAppData, "Jaldarel");
            k.OmaJreKaust = Path.Combine(k.JaldarelLocal, "jre21");
            k.AjutineKaust = Path.Combine(k.JaldarelLocal, "ajutine");
            return k;
        }
    }

    /// <summary>Käivitaja (ametlik või TLauncher) kaust ja failid.</summary>
    public sealed class KaivitajaInfo
    {
        public string Juur;
        public bool TLauncher;
        public string TLauncherProps;

        /// <summary>
        /// Recomputed from Juur on each read, so changing Juur moves all three paths.
        /// </summary>
        public string Versioonid { get { return Path.Combine(Juur, "versions"); } }
        public string Teegid { get { return Path.Combine(Juur, "libraries"); } }
        public string LauncherProfiles { get { return Path.Combine(Juur, "launcher_profiles.json"); } }

        /// <summary>Juur on .minecraft; TLauncheri seadetes antud minecraft.gamedir läheb ette.</summary>
        public static KaivitajaInfo Leia(Keskkond k)
        {
            // TLauncher is detected by its properties file alone. Juur changes only for a
            // non-blank minecraft.gamedir, which is trimmed.
            var info = new KaivitajaInfo { Juur = Path.Combine(k.AppData, ".minecraft") };
            string props = Path.Combine(k.AppData, ".tlauncher", "tlauncher-2.0.properties");
            if (File.Exists(props))
            {
                info.TLauncher = true;
                info.TLauncherProps = props;
                System.Text.Encoding enc;
                string kaust;
                if (Properties.Loe(Failid.LoeProperties(props, out enc)).TryGetValue("minecraft.gamedir", out kaust)
                    && !string.IsNullOrWhiteSpace(kaust))
                    info.Juur = kaust.Trim();
            }
            return info;
        }
    }

    /// <summary>Kasutaja valik paigalduseks.</summary>
    public sealed class PaigaldusSoov
    {
        public string Profiil;
        public int MaluMB;
        public string Ikoon;
        public System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> YhisedValikud;
        public System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> ProfiiliValikud;
        /// <summary>Kas TLauncher on kinni (seadeid tohib muuta).</summary>
        public Func<bool> TLauncherKinni;

        /// <summary>
        /// TLauncherKinni is left null here.
        /// </summary>
        public static PaigaldusSoov Loo(Seadistus s, string profiil, int maluMB)
        {
            return new PaigaldusSoov
            {
                Profiil = profiil,
                MaluMB = maluMB,
                Ikoon = s.Ikoon,
                YhisedValikud = s.ValikudYhine,
                ProfiiliValikud = s.ProfiiliValikud(profiil),
            };
        }
    }
}
