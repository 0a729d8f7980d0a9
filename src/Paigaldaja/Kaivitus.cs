/*
 * Handles the two steps after a successful install. KopeeriJaOtsetee places a copy of the running
 * executable under JaldarelLocal and writes a Start menu shortcut to it. AvaKaivitaja tries a list
 * of launcher locations in order and starts the first one that exists. Both methods only log their
 * failures; AvaKaivitaja reports through its return value whether anything was opened.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Jaldarel.Core;

namespace Jaldarel.Paigaldaja
{
    /// <summary>
    /// Koopia Jaldarel LocalApplicationData alla enne otseteid ja käivitaja avamine.
    /// </summary>
    internal static class Kaivitus
    {
        public static void KopeeriJaOtsetee(Keskkond k, Seadistus s, Logi logi)
        {
            try
            {
                string exe = s.Variant == "test" ? "Jaldarel-paigaldaja-TEST.exe" : "Jaldarel-paigaldaja.exe";
                string koopia = Path.Combine(k.JaldarelLocal, exe);
                string algus = Application.ExecutablePath;
                // Skips the copy when the program already runs from the target path; full paths
                // are compared ignoring case, as Windows file systems do.
                if (!string.Equals(Path.GetFullPath(algus), Path.GetFullPath(koopia),
                                   StringComparison.OrdinalIgnoreCase))
                {
                    Directory.CreateDirectory(k.JaldarelLocal);
                    // Copies to a .jaldarel-tmp side file first, so an interrupted copy never
                    // writes into the target name itself, then hands both names to Failid.Asenda.
                    File.Copy(algus, koopia + ".jaldarel-tmp", true);
                    Failid.Asenda(koopia + ".jaldarel-tmp", koopia);
                }
                string otsetee = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                                              s.Variant == "test" ? "Jaldarel TEST.lnk" : "Jaldarel.lnk");
                // Shell link built through COM, saved through IPersistFile to the .lnk path, and
                // the COM object released afterwards.
                IShellLinkW link = (IShellLinkW)new ShellLink();
                link.SetPath(koopia);
                link.SetWorkingDirectory(k.JaldarelLocal);
                link.SetIconLocation(koopia, 0);
                link.SetDescription("Jaldarel");
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(otsetee, true);
                Marshal.ReleaseComObject(link);
                logi.Info("Otsetee: " + otsetee);
            }
            catch (Exception e)
            {
                // Any failure here is logged as a warning and not rethrown, so it never turns a
                // finished install into an error.
                logi.Hoiatus("Koopia/otsetee: " + e.Message);
            }
        }

        private static IEnumerable<string> Otseteed(string kaust, string muster)
        {
            // A missing or empty folder yields nothing.
            if (string.IsNullOrEmpty(kaust) || !Directory.Exists(kaust))
            {
                yield break;
            }
            string[] f;
            try
            {
                // GetFiles collects everything before the first yield, because a yield return may
                // not sit inside a try that has a catch; one unreadable subfolder therefore
                // empties the whole result.
                f = Directory.GetFiles(kaust, muster, SearchOption.AllDirectories);
            }
            catch (Exception) { yield break; }
            foreach (string x in f)
            {
                yield return x;
            }
        }

        public static bool AvaKaivitaja(Keskkond k, KaivitajaInfo info, Logi logi)
        {
            List<string> kandid = new List<string>();
            // Candidates for info.TLauncher come first: its root, the AppData folder, then
            // matching shortcuts in the user and common Start menu and desktop folders.
            if (info != null && info.TLauncher)
            {
                kandid.Add(Path.Combine(info.Juur, "TLauncher.exe"));
                kandid.Add(Path.Combine(k.AppData, ".minecraft", "TLauncher.exe"));
                foreach (string juur in new[] { Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                                                 Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
                                                 Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                                                 Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory) })
                {
                    foreach (string lnk in Otseteed(juur, "TLauncher*.lnk"))
                    {
                        kandid.Add(lnk);
                    }
                }
            }
            // Next come the launcher under ProgramFilesX86 and its Start menu shortcuts.
            if (!string.IsNullOrEmpty(k.ProgramFilesX86))
            {
                kandid.Add(Path.Combine(k.ProgramFilesX86, "Minecraft Launcher", "MinecraftLauncher.exe"));
            }
            foreach (string juur in new[] { Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                                             Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms) })
            {
                foreach (string lnk in Otseteed(juur, "Minecraft Launcher*.lnk"))
                {
                    kandid.Add(lnk);
                }
            }
            // The first candidate that exists and starts wins; a start failure is logged and the
            // next candidate is tried.
            foreach (string kandidaat in kandid)
            {
                try
                {
                    if (!File.Exists(kandidaat))
                    {
                        continue;
                    }
                    // Shell execution lets shortcuts open as well as executables; the working
                    // directory is the candidate's own folder.
                    Process.Start(new ProcessStartInfo(kandidaat)
                    {
                        UseShellExecute = true,
                        WorkingDirectory = Path.GetDirectoryName(kandidaat)
                    });
                    logi.Info("Avatud: " + kandidaat);
                    return true;
                }
                catch (Exception e)
                {
                    logi.Hoiatus("Ei avanenud " + kandidaat + ": " + e.Message);
                }
            }
            try
            {
                // Last fallback: if this package folder exists, explorer opens the app through
                // shell:AppsFolder.
                if (Directory.Exists(Path.Combine(k.LocalAppData, "Packages",
                                                   "Microsoft.4297127D64EC6_8wekyb3d8bbwe")))
                {
                    Process.Start(new ProcessStartInfo("explorer.exe",
                        "shell:AppsFolder\\Microsoft.4297127D64EC6_8wekyb3d8bbwe!Minecraft")
                    {
                        UseShellExecute = true
                    });
                    logi.Info("Avatud Microsoft Store'i käivitaja");
                    return true;
                }
            }
            catch (Exception e)
            {
                logi.Hoiatus("Store'i käivitaja: " + e.Message);
            }
            logi.Hoiatus("Käivitajat ei leitud");
            // False only when no candidate and no fallback could be opened.
            return false;
        }
    }
}
