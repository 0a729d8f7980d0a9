/*
 * Builds the installer's own version entry. LoeVanilla loads the bundled vanilla JSON and checks
 * its hash when one is configured. KirjutaLog4j and KirjutaAgent put the log4j configuration and
 * the work-folder agent on disk and return their paths. TeeVersioon then passes those paths to
 * Versioon.Lamenda, which merges vanilla and the mod-loader JSON, and to Versioon.Kontrolli, which
 * validates the result. This order is required because the version file refers to both paths.
 * Afterwards the client jar is provided by copying or downloading it, and any failure surfaces as
 * a PaigaldusViga with step "versioon".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace Jaldarel.Core
{
    public sealed partial class Paigaldus
    {
        public string VersiooniJson { get { return Path.Combine(Kaivitaja.Versioonid, s.VersiooniId, s.VersiooniId + ".json"); } }

        public JsonObject LoeVanilla()
        {
            byte[] andmed;
            using (var voog = vara.Ava("1.21.1.json"))
            using (var m = new MemoryStream()) { voog.CopyTo(m); andmed = m.ToArray(); }
            // The check is skipped when s.VanillaJsonSha1 is null or empty; otherwise the hash of
            // the exact bytes is compared case-insensitively before parsing.
            if (!string.IsNullOrEmpty(s.VanillaJsonSha1) && !string.Equals(Failid.Sha1(andmed), s.VanillaJsonSha1, StringComparison.OrdinalIgnoreCase))
                throw new PaigaldusViga("versioon", "vanilla 1.21.1.json räsi ei klapi", null);
            return Json.ParseObject(Failid.Utf8.GetString(andmed));
        }

        public string Log4jFail { get { return Path.Combine(ManguKaust, "jaldarel-paigaldaja", "log4j2.xml"); } }
        public string AgentFail { get { return Path.Combine(ManguKaust, "jaldarel-paigaldaja", "jaldarel-tookaust.jar"); } }

        // Agent peab olema enne käivitust ketta peal: sellele viitab versioonifail.
        string KirjutaAgent()
        {
            try
            {
                byte[] andmed;
                using (var voog = vara.Ava("jaldarel-tookaust.jar"))
                using (var m = new MemoryStream()) { voog.CopyTo(m); andmed = m.ToArray(); }
                // Rewrites the agent only when the copy on disk differs from the bundled bytes.
                if (!Failid.Sha1Klapib(AgentFail, Failid.Sha1(andmed))) Failid.KirjutaBaidid(AgentFail, andmed);
                logi.Info("Töökausta agent: " + AgentFail);
                return AgentFail;
            }
            catch (Exception e) { throw new PaigaldusViga("versioon", "töökausta agenti ei saanud kirjutada: " + e.Message, e); }
        }

        // log4j2.xml loaderi JAR-ist, logid mängu kausta alla.
        string KirjutaLog4j(JsonObject neo)
        {
            try
            {
                // Scans the libraries for the first entry whose name starts with the loader
                // prefix; entries without an artifact path are skipped, and the first match that
                // has a path decides.
                foreach (JsonNode n in neo.GetArray("libraries") ?? new JsonArray())
                {
                    var t = n as JsonObject;
                    if (!(t?.GetString("name") ?? "").StartsWith("net.neoforged.fancymodloader:loader:", StringComparison.Ordinal)) continue;
                    string tee = t.GetObject("downloads")?.GetObject("artifact")?.GetString("path");
                    if (tee == null) continue;
                    // The artifact path uses '/', which is converted to the platform separator
                    // under Kaivitaja.Teegid.
                    using (var z = ZipFile.OpenRead(Path.Combine(Kaivitaja.Teegid, tee.Replace('/', Path.DirectorySeparatorChar))))
                    {
                        string tekst;
                        using (var r = new StreamReader((z.GetEntry("log4j2.xml") ?? throw new InvalidOperationException("loader jar-is pole log4j2.xml")).Open(), Failid.Utf8))
                            tekst = r.ReadToEnd();
                        // A null result from Versioon.Log4jAbsoluutne aborts, as does a jar that
                        // lacks log4j2.xml.
                        string uut = Versioon.Log4jAbsoluutne(tekst, ManguKaust) ?? throw new InvalidOperationException("log4j2.xml logiteid ei leitud");
                        // Writes only when the content differs, so repeat runs leave the file
                        // alone.
                        if (!File.Exists(Log4jFail) || Failid.LoeTekst(Log4jFail) != uut) Failid.KirjutaTekst(Log4jFail, uut);
                        logi.Info("log4j seadistus: " + Log4jFail);
                        return Log4jFail;
                    }
                }
                // Reached only when no library entry matched with a path.
                throw new InvalidOperationException("NeoForge'i teekides pole FML loaderit");
            }
            catch (Exception e) { throw new PaigaldusViga("versioon", "log4j seadistust ei saanud teha: " + e.Message, e); }
        }

        public void TeeVersioon(CancellationToken ct)
        {
            var vanilla = LoeVanilla();
            var neo = Json.ParseObject(Failid.LoeTekst(NeoForgeJson));
            string log4j = KirjutaLog4j(neo);
            string agent = KirjutaAgent();
            var uus = Versioon.Lamenda(vanilla, neo, s.VersiooniId, ManguKaust, log4j, agent);
            // Kontrolli returns a list of problems; any problem, joined with "; ", aborts before
            // the version file is written.
            var viga = Versioon.Kontrolli(uus, ManguKaust, log4j, agent, true);
            if (viga.Count > 0) throw new PaigaldusViga("versioon", string.Join("; ", viga), null);
            Failid.KirjutaTekst(VersiooniJson, Json.Write(uus, true, true));
            logi.Info("Kirjutatud " + VersiooniJson);

            // client.jar: kopeeritakse vanilla jar-ist, kui see klapib, muidu laaditakse alla.
            var client = vanilla.GetObject("downloads")?.GetObject("client");
            string sha = client?.GetString("sha1");
            string jar = Path.Combine(Kaivitaja.Versioonid, s.VersiooniId, s.VersiooniId + ".jar");
            // Nothing happens when the vanilla JSON gives no client sha1 or when the jar already
            // matches.
            if (sha != null && !Failid.Sha1Klapib(jar, sha))
            {
                string vanillaJar = Path.Combine(Kaivitaja.Versioonid, s.Minecraft, s.Minecraft + ".jar");
                // A matching vanilla jar is copied to a .jaldarel-tmp name and handed to
                // Failid.Asenda; otherwise it is downloaded. A missing size is passed as 0, and
                // progress is a/b, or 0 when b is 0.
                if (Failid.Sha1Klapib(vanillaJar, sha)) { File.Copy(vanillaJar, jar + ".jaldarel-tmp", true); Failid.Asenda(jar + ".jaldarel-tmp", jar); }
                else dl.Lae(new[] { client.GetString("url") }, jar, "sha1", sha, (client["size"] as JsonNumber)?.AsLong ?? 0, (a, b) => Teata(Samm.Versioon, b > 0 ? (double)a / b : 0), ct);
            }
        }
    }
}
