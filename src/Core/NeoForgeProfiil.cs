/*
 * Turns the data section of an install profile, already parsed into a JsonObject, into relative
 * repository paths. Valjundid walks the keys of Votmed in their fixed order, unwraps each
 * bracketed client artifact and passes the coordinate to MavenTee, which builds a
 * group/artifact/version/file path. Nothing touches the disk. Malformed input ends in an exception
 * rather than a partial list.
 */
using System;
using System.Collections.Generic;

namespace Jaldarel.Core
{
    /// <summary>
    /// NeoForge install_profile.json lahtiharutamine — puhas andmetöötlus, pole failiga sidunud.
    /// </summary>
    public static class NeoForgeProfiil
    {
        /// <summary>data' võtmed järjekorras.</summary>
        public static readonly string[] Votmed = { "PATCHED", "MC_SRG", "MC_EXTRA" };

        /// <summary>install_profile.json data → tee repo-juures (forwardslashes), järjekorras.</summary>
        public static List<string> Valjundid(JsonObject profiil)
        {
            JsonObject data = profiil.GetObject("data")
                ?? throw new InvalidOperationException("install_profile.json: data puudub");

            List<string> tulemus = new List<string>();
            foreach (string voti in Votmed)
            {
                string artefakt = data.GetObject(voti)?.GetString("client");
                if (artefakt == null)
                {
                    throw new InvalidOperationException(
                        "install_profile.json: " + voti + " puudub");
                }
                // Only values written as [coordinate] count as artifacts, so "[]" or "[x" are
                // rejected; the length minimum of 3 guarantees at least one character between the
                // brackets.
                if (artefakt.Length < 3 || artefakt[0] != '[' || artefakt[artefakt.Length - 1] != ']')
                {
                    throw new InvalidOperationException(
                        "install_profile.json: " + voti + " ei ole artefakt");
                }
                // Strips both brackets, e.g. "[a.b:c:1]" becomes "a.b:c:1", and keeps the Votmed
                // order in the result.
                tulemus.Add(MavenTee(artefakt.Substring(1, artefakt.Length - 2)));
            }
            return tulemus;
        }

        /// <summary>
        /// Maveni koordinaat → faili suhteline tee. Kolmene ja @laiend; classifier üks
        /// osa rohkem. Kataloogitee tuleb koordinaadist.
        /// </summary>
        public static string MavenTee(string koordinaat)
        {
            string laiend = "jar";
            int at = koordinaat.IndexOf('@');
            if (at >= 0)
            {
                laiend = koordinaat.Substring(at + 1);
                koordinaat = koordinaat.Substring(0, at);
            }

            string[] osad = koordinaat.Split(':');
            if (osad.Length < 3 || osad.Length > 4)
            {
                throw new FormatException("vigane Maveni koordinaat: " + koordinaat);
            }
            foreach (string osa in osad)
            {
                // Empty parts, slashes, backslashes and ".." are refused, so no coordinate part
                // can add or climb a directory level in the returned path.
                if (osa.Length == 0 || osa.Contains("/") || osa.Contains("\\") || osa == "..")
                {
                    throw new FormatException("vigane Maveni koordinaat: " + koordinaat);
                }
            }

            // Worked example: "org.example:lib:1.0:client@zip" gives extension zip and four parts,
            // so the file name is lib-1.0-client.zip and the path is
            // org/example/lib/1.0/lib-1.0-client.zip.
            string failinimi = osad[1] + "-" + osad[2]
                + (osad.Length > 3 ? "-" + osad[3] : "") + "." + laiend;
            // Punkt grupis on alakataloogid, mitte faili osa (org.neoforged → org/neoforged):
            return osad[0].Replace('.', '/') + "/" + osad[1] + "/" + osad[2] + "/" + failinimi;
        }
    }
}
