/*
 * Builds a standalone launcher version JSON from a vanilla version and a NeoForge version, then
 * checks it. Lamenda merges the arguments, the libraries and selected vanilla fields, writes the
 * game folder into --gameDir and -Duser.dir, and appends optional log4j and Java agent flags.
 * Kontrolli lists every rule the merged result breaks. Log4jAbsoluutne rewrites relative log paths
 * in a log4j2 XML file, and TeegiVoti gives the library identity used when merging.
 */
using System;
using System.Collections.Generic;

namespace Jaldarel.Core
{
    public static class Versioon
    {
        /// <summary>Teeb NeoForge'i FML log4j2.xml koopia, kus logifailide teed on mängukausta absoluutse teega.
        /// Kui failis pole oodatud logikirjeid, tagastab null.</summary>
        public static string Log4jAbsoluutne(string fmlXml, string manguKaust)
        {
            // The folder gets forward slashes with no trailing slash and is then XML-escaped for
            // use inside an attribute. For example, C:\Games\x\ becomes C:/Games/x, and
            // fileName="logs/latest.log" becomes fileName="C:/Games/x/logs/latest.log".
            string kaust = manguKaust.Replace('\\', '/').TrimEnd('/')
                .Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
                .Replace("\"", "&quot;").Replace("'", "&apos;");
            int kohti = 0;
            foreach (string vorm in new[] { "fileName=\"logs/", "filePattern=\"logs/" })
            {
                int paik = 0;
                while ((paik = fmlXml.IndexOf(vorm, paik, StringComparison.Ordinal)) >= 0)
                {
                    kohti++;
                    paik += vorm.Length;
                }
            }
            // Null is returned unless at least two relative log attributes are found in total and
            // the text names RollingRandomAccessFile.
            if (kohti < 2 || fmlXml.IndexOf("RollingRandomAccessFile", StringComparison.Ordinal) < 0) return null;
            string uus = fmlXml.Replace("fileName=\"logs/", "fileName=\"" + kaust + "/logs/")
                .Replace("filePattern=\"logs/", "filePattern=\"" + kaust + "/logs/");
            // The marker comment goes right after an XML declaration, which has to stay first in
            // the document; without a declaration nothing is inserted.
            int xmlLopp = uus.StartsWith("<?xml", StringComparison.Ordinal) ? uus.IndexOf("?>", StringComparison.Ordinal) : -1;
            return xmlLopp < 0 ? uus : uus.Insert(xmlLopp + 2,
                "\n<!-- Sarmeti paigaldaja: NeoForge FML log4j2.xml, logid absoluutse mängukausta teega -->");
        }

        /// <summary>Teegi nimi ilma versioonita. group:artifact:version:classifier → group:artifact:classifier.</summary>
        public static string TeegiVoti(string name)
        {
            // "a:b:1.0" gives "a:b" and "a:b:1.0:natives" gives "a:b:natives". Names with fewer
            // than three parts are returned unchanged, and parts after the fourth are ignored.
            string[] p = name.Split(':');
            if (p.Length < 3) return name;
            string voti = p[0] + ":" + p[1];
            if (p.Length > 3) voti += ":" + p[3];
            return voti;
        }

        /// <summary>
        /// Builds a new object with no inheritsFrom key, so the result needs no parent version.
        /// NeoForge's inheritsFrom, if present, must equal vanilla's id. type is always "release",
        /// and time and releaseTime prefer NeoForge's values.
        /// </summary>
        public static JsonObject Lamenda(JsonObject vanilla, JsonObject neo, string id,
                                         string manguKaust, string log4jKonfig = null, string agent = null)
        {
            if (vanilla == null || neo == null) throw new ArgumentNullException();
            if (string.IsNullOrEmpty(manguKaust)) throw new ArgumentException("mängukaust puudub");

            // NeoForge'i versioon peab põhinema just sellel vanillal.
            string neoBase = neo.GetString("inheritsFrom");
            if (neoBase != null && neoBase != vanilla.GetString("id"))
                throw new InvalidOperationException("NeoForge'i versioon põhineb " + neoBase
                    + " peal, mitte " + vanilla.GetString("id"));
            if (neo.GetString("mainClass") == null) throw new InvalidOperationException("NeoForge'i mainClass puudub");

            var flat = new JsonObject();
            flat.Set("id", id);
            flat["time"] = (neo["time"] ?? vanilla["time"]).Clone();
            flat["releaseTime"] = (neo["releaseTime"] ?? vanilla["releaseTime"]).Clone();
            flat.Set("type", "release");
            flat.Set("mainClass", neo.GetString("mainClass"));

            // arguments: vanilla ja NeoForge'i argumendid kokku, --gameDir väärtuseks mängukaust.
            JsonObject va = vanilla.GetObject("arguments") ?? throw new InvalidOperationException("vanilla arguments puudub");
            JsonObject na = neo.GetObject("arguments") ?? new JsonObject();
            var game = new JsonArray();
            int gd = 0;
            JsonArray vanillaGame = va.GetArray("game") ?? new JsonArray();
            // Only plain string "--gameDir" entries are matched. The value after each one must be
            // a string and is replaced by manguKaust, while rule objects are copied unsearched.
            for (int i = 0; i < vanillaGame.Count; i++)
            {
                JsonNode arg = vanillaGame[i];
                var s = arg as JsonString;
                if (s != null && s.Value == "--gameDir")
                {
                    if (i + 1 >= vanillaGame.Count || !(vanillaGame[i + 1] is JsonString))
                        throw new InvalidOperationException("--gameDir järel pole väärtust");
                    game.Add("--gameDir");
                    game.Add(manguKaust);
                    gd++;
                    i++;
                }
                else game.Add(arg.Clone());
            }
            foreach (JsonNode arg in na.GetArray("game") ?? new JsonArray())
            {
                var s = arg as JsonString;
                if (s != null && s.Value == "--gameDir") throw new InvalidOperationException("NeoForge'i argumentides on --gameDir");
                game.Add(arg.Clone());
            }
            // The count is checked after NeoForge's arguments are added; those may not bring their
            // own --gameDir, so the result holds exactly one.
            if (gd != 1) throw new InvalidOperationException("vanilla argumentides peab olema täpselt üks --gameDir");

            var jvm = new JsonArray();
            foreach (JsonNode arg in va.GetArray("jvm") ?? new JsonArray()) jvm.Add(arg.Clone());
            // NeoForge's user.dir, log4j and agent flags are dropped, so each of these appears at
            // most once, taken from the parameters and placed at the end of the list.
            foreach (JsonNode arg in na.GetArray("jvm") ?? new JsonArray())
            {
                var s = arg as JsonString;
                // Need kolm argumenti lisab paigaldaja ise.
                if (s != null && (s.Value.StartsWith("-Duser.dir=", StringComparison.Ordinal) ||
                                  s.Value.StartsWith("-Dlog4j.configurationFile=", StringComparison.Ordinal) ||
                                  s.Value.StartsWith("-javaagent:", StringComparison.Ordinal))) continue;
                jvm.Add(arg.Clone());
            }
            jvm.Add("-Duser.dir=" + manguKaust);
            if (log4jKonfig != null) jvm.Add("-Dlog4j.configurationFile=" + log4jKonfig);
            if (agent != null) jvm.Add("-javaagent:" + agent);

            var args = new JsonObject();
            args["game"] = game;
            args["jvm"] = jvm;
            flat["arguments"] = args;

            // libraries: NeoForge eespool, vanilla järel; sama võtmega vanilla teegid jäävad välja.
            JsonArray lib = new JsonArray();
            var nimed = new HashSet<string>(StringComparer.Ordinal);
            // NeoForge's list is read first, and each TeegiVoti key is added only once. So
            // NeoForge's a:b:2.0 displaces vanilla's a:b:1.0 whatever the versions are. Entries
            // that are not objects or have no name are dropped.
            foreach (JsonArray libra in new[] { neo.GetArray("libraries"), vanilla.GetArray("libraries") })
            {
                if (libra == null) continue;
                foreach (JsonNode l in libra)
                {
                    var o = l as JsonObject;
                    string name = o?.GetString("name");
                    if (name != null && nimed.Add(TeegiVoti(name))) lib.Add(o.Clone());
                }
            }
            flat["libraries"] = lib;

            // logging jääb välja, kui paigaldaja annab oma log4j seadistuse.
            foreach (string p in new[] { "assetIndex", "assets", "complianceLevel", "downloads",
                                         "javaVersion", "logging", "minimumLauncherVersion" })
            {
                if (p == "logging" && log4jKonfig != null) continue;
                if (vanilla[p] != null) flat[p] = vanilla[p].Clone();
            }
            return flat;
        }

        /// <summary>Tagastab leitud vead; tühi nimekiri tähendab, et lamendatud versioon on korras.
        /// Log4j ja agent on kohustuslikud vaid siis, kui noua on tõene.</summary>
        public static List<string> Kontrolli(JsonObject flat, string manguKaust, string log4jKonfig = null, string agent = null, bool noua = false)
        {
            // The parameters are the expected values, so pass the same manguKaust, log4jKonfig and
            // agent that were given to Lamenda. Each broken rule adds its own message, and a
            // missing game or jvm list ends the check early.
            var v = new List<string>();
            if (noua && log4jKonfig == null) v.Add("log4j seadistus puudub");
            if (noua && agent == null) v.Add("töökausta agent puudub");
            if (flat.ContainsKey("inheritsFrom")) v.Add("inheritsFrom on alles");
            JsonArray game = flat.GetObject("arguments")?.GetArray("game");
            JsonArray jvm = flat.GetObject("arguments")?.GetArray("jvm");
            if (game == null || jvm == null) { v.Add("arguments puudub"); return v; }
            int gd = 0;
            for (int i = 0; i < game.Count; i++)
            {
                var s = game[i] as JsonString;
                if (s == null || s.Value != "--gameDir") continue;
                gd++;
                // A wrong value and a wrong count of --gameDir are reported as separate messages.
                if (i + 1 >= game.Count || (game[i + 1] as JsonString)?.Value != manguKaust)
                    v.Add("--gameDir väärtus ei ole mängukaust");
            }
            if (gd != 1) v.Add("--gameDir esineb " + gd + " korda");
            int ud = 0;
            foreach (JsonNode n in jvm)
            {
                var s = n as JsonString;
                if (s == null || !s.Value.StartsWith("-Duser.dir=", StringComparison.Ordinal)) continue;
                ud++;
                if (s.Value != "-Duser.dir=" + manguKaust) v.Add("-Duser.dir vale");
            }
            if (ud != 1) v.Add("-Duser.dir esineb " + ud + " korda");
            int logd = 0;
            foreach (JsonNode n in jvm)
            {
                var s = n as JsonString;
                if (s != null && s.Value.StartsWith("-Dlog4j.configurationFile=", StringComparison.Ordinal)) logd++;
            }
            // With a log4j file, there must be exactly one configuration flag and no logging key,
            // as Lamenda writes it; the flag's value is not compared. Without a log4j file, any
            // such flag is an error.
            if (log4jKonfig != null)
            {
                if (logd != 1 || flat.ContainsKey("logging")) v.Add("log4j seadistus vale");
            }
            else if (logd != 0) v.Add("üleliigne -Dlog4j.configurationFile");
            int ag = 0;
            foreach (JsonNode n in jvm)
            {
                var s = n as JsonString;
                if (s == null || !s.Value.StartsWith("-javaagent:", StringComparison.Ordinal)) continue;
                ag++;
                if (agent != null && s.Value != "-javaagent:" + agent) v.Add("-javaagent vale");
            }
            // The agent flag must appear exactly once when agent is given, and not at all
            // otherwise.
            if (ag != (agent != null ? 1 : 0)) v.Add("-javaagent esineb " + ag + " korda");
            return v;
        }
    }
}
