/*
 * Runs Paigaldus end to end inside a temporary folder, using a stub java from the repository and
 * the downloader's test source. It then reads back the files the install wrote: version JSON and
 * jar, mods, options, servers, known hosts, launcher profile and mark. Log lines are gathered in
 * read for the assertions. Other tests cover falling back to the next URL, fetching a JRE when
 * none is found, and editing a third-party launcher's settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Jaldarel.Core;
using Xunit;

namespace Jaldarel.Testid
{
    /// <summary>
    /// xUnit runs tests that share a collection one at a time, so these never overlap with other
    /// tests in "peegel".
    /// </summary>
    [Collection("peegel")]
    public class PaigaldusTestid
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so read and s start fresh, and a test that
        /// edits s does not affect the others.
        /// </summary>
        private readonly List<string> read = new List<string>();
        private readonly Seadistus s = Abi.Seadistus();

        private Paigaldus Paigaldus(Keskkond k, Allalaadija dl)
        {
            k.JavaHome = Abi.Repo("stubs", "java");
            // No pause between retries, so failing downloads do not slow the tests.
            dl.KordusePaus = 0;
            return new Paigaldus(k, s, new ManusVara(), Abi.Logi(read), dl);
        }

        private void Tee(Paigaldus p, string profiil)
        {
            // 8192 and 5120 are what MaluMB returns for each profile on a 32768 MB machine.
            p.Tee(PaigaldusSoov.Loo(s, profiil, profiil == "taeis" ? 8192 : 5120), CancellationToken.None);
        }

        private static List<string> Modid(Paigaldus p)
        {
            // File names only, sorted ordinally, so comparisons do not depend on directory order.
            return Directory.GetFiles(Path.Combine(p.ManguKaust, "mods")).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal).ToList();
        }

        [Fact]
        public void KergePaigaldusKirjutabKoikFailid()
        {
            using (var t = new AjutineKaust())
            using (var dl = new Allalaadija(null, "test"))
            {
                var k = t.Keskkond();
                var p = Paigaldus(k, dl);
                Tee(p, "kerge");
                string mang = p.ManguKaust;
                // The game folder is .jaldarel under AppData, while the version files go under
                // .minecraft.
                Assert.Equal(Path.Combine(k.AppData, ".jaldarel"), mang);

                Assert.Equal(Path.Combine(k.AppData, ".minecraft", "versions", "Jaldarel", "Jaldarel.json"), p.VersiooniJson);
                JsonObject v = Json.ParseObject(File.ReadAllText(p.VersiooniJson));
                Assert.Empty(Versioon.Kontrolli(v, mang, p.Log4jFail, p.AgentFail, true));
                Assert.Contains("-Dlog4j.configurationFile=" + p.Log4jFail, v.GetObject("arguments").GetArray("jvm").Select(x => (x as JsonString)?.Value));
                Assert.Contains(mang.Replace('\\', '/') + "/logs/latest.log", File.ReadAllText(p.Log4jFail));
                Assert.True(File.Exists(p.AgentFail));
                string klient = v.GetObject("downloads").GetObject("client").GetString("sha1");
                // The client jar beside the version JSON must match the sha1 that the JSON
                // declares.
                Assert.True(Failid.Sha1Klapib(Path.ChangeExtension(p.VersiooniJson, ".jar"), klient));

                Assert.Equal(new[] { s.AutoModpack.Fail }, Modid(p));

                bool muutus;
                // Adding the configured server again must report no change.
                ServersDat.LisaServer(File.ReadAllBytes(Path.Combine(mang, "servers.dat")), s.ServeriNimi, s.ServeriAadress, out muutus);
                Assert.False(muutus);

                string opt = File.ReadAllText(Path.Combine(mang, "options.txt"));
                Assert.Equal("true", OptionsTxt.Loe(opt, "skipMultiplayerWarning"));
                Assert.Equal("8", OptionsTxt.Loe(opt, "renderDistance"));
                Assert.Equal("et_ee", OptionsTxt.Loe(opt, "lang"));

                JsonObject hostid = Json.ParseObject(File.ReadAllText(p.KnownHostsFail)).GetObject("hosts");
                foreach (string h in s.KnownHosts) Assert.Equal(s.SertSha256, hostid.GetString(h));

                JsonObject profiil = Json.ParseObject(File.ReadAllText(p.Kaivitaja.LauncherProfiles)).GetObject("profiles").GetObject("jaldarel");
                Assert.Equal("Jaldarel", profiil.GetString("lastVersionId"));
                Assert.Equal(mang, profiil.GetString("gameDir"));
                // The memory flag matches the 5120 MB passed in Tee.
                Assert.StartsWith("-Xmx5120M ", profiil.GetString("javaArgs"));

                Assert.Equal("kerge", p.LoeMark().Profiil);
            }
        }

        [Fact]
        public void TaeisLaebLisadJaKergeEemaldabNeedPealeKasitsiSodiumi()
        {
            using (var t = new AjutineKaust())
            using (var dl = new Allalaadija(null, "test"))
            {
                var p = Paigaldus(t.Keskkond(), dl);
                Tee(p, "taeis");
                var oodatud = s.TaeisLisad.Select(x => x.Fail).Concat(new[] { s.AutoModpack.Fail }).OrderBy(x => x, StringComparer.Ordinal);
                Assert.Equal(oodatud, Modid(p));
                foreach (LukusFail lf in s.TaeisLisad) Assert.True(Failid.Sha1Klapib(Path.Combine(p.ManguKaust, "mods", lf.Fail), lf.Sha1));
                Assert.Equal("false", TomlVoti.Loe(File.ReadAllText(Path.Combine(p.ManguKaust, "config", "alexscaves-client.toml")), "visuals", "biome_ambient_light_coloring"));
                string dh = File.ReadAllText(p.DhFail);
                Assert.NotNull(TomlVoti.Loe(dh, null, "_version"));
                Assert.Equal("false", TomlVoti.Loe(dh, "client.advanced.autoUpdater", "enableAutoUpdater"));

                string oma = Path.Combine(p.ManguKaust, "mods", "sodium-neoforge-0.6.0+mc1.21.1.jar");
                File.WriteAllText(oma, "kasutaja oma");
                // Cleared so the assertions below see only the second run's log lines.
                read.Clear();
                Tee(p, "kerge");
                // Switching to kerge removes the extras but keeps the jar the user wrote into
                // mods.
                Assert.Equal(new[] { s.AutoModpack.Fail, Path.GetFileName(oma) }.OrderBy(x => x, StringComparer.Ordinal), Modid(p));
                // teisel korral on NeoForge korras ja paigaldajat ei käivitata
                Assert.Contains(read, r => r.Contains("NeoForge " + s.NeoForge + " on juba paigaldatud"));
                Assert.DoesNotContain(read, r => r.Contains("Käivitan NeoForge'i paigaldaja"));
            }
        }

        [Fact]
        public void ValeRasiGaAllalaadimineAnnabInternetiVea()
        {
            using (var t = new AjutineKaust())
            using (var dl = new Allalaadija(null, "test"))
            {
                var p = Paigaldus(t.Keskkond(), dl);
                s.TaeisLisad[1].Sha1 = new string('0', 40);
                // After the second extra's Sha1 is overwritten, installing taeis must fail with
                // code internet and leave no file of that name in mods.
                var viga = Assert.Throws<PaigaldusViga>(() => Tee(p, "taeis"));
                Assert.Equal("internet", viga.Kood);
                Assert.False(File.Exists(Path.Combine(p.ManguKaust, "mods", s.TaeisLisad[1].Fail)));
            }
        }

        [Fact]
        public void AllalaadijaLaebJargmiseltPeeglilt()
        {
            using (var t = new AjutineKaust())
            using (var dl = new Allalaadija(Abi.Logi(read), "test") { KordusePaus = 0 })
            {
                LukusFail lf = s.TaeisLisad[2];
                string siht = Path.Combine(t.Tee, lf.Fail);
                // Inserting "puudub/" before the file name makes a first URL that fails. The file
                // must still arrive from the second URL, and exactly three log lines must mention
                // the failing one.
                string katki = lf.Url.Replace(lf.Fail, "puudub/" + lf.Fail);
                dl.Lae(new[] { katki, lf.Url }, siht, "sha1", lf.Sha1, lf.Suurus, null, CancellationToken.None);
                Assert.True(Failid.Sha1Klapib(siht, lf.Sha1));
                Assert.Equal(3, read.Count(r => r.Contains(katki)));
            }
        }

        [Fact]
        public void Java21PuudumiselLaebJre()
        {
            using (var t = new AjutineKaust())
            using (var dl = new Allalaadija(null, "test"))
            {
                var k = t.Keskkond();
                // The test environment has no Java 21: the PATH value is empty and the own JRE
                // folder does not exist yet.
                Assert.Null(Java.LeiaJava21(k, null, null));
                string java = Java.LaeJre(k, s, dl, null, null, CancellationToken.None);
                Assert.StartsWith(k.OmaJreKaust, java);
                // The last 8 characters are bin, the platform separator and java. The returned
                // path is bin/java inside OmaJreKaust, byte-identical to the repository stub.
                Assert.Equal(Path.Combine("bin", "java"), java.Substring(java.Length - 8));
                Assert.Equal(File.ReadAllBytes(Abi.Repo("stubs", "java", "bin", "java")), File.ReadAllBytes(java));
            }
        }
    }

    public class TLauncherTestid
    {
        [Fact]
        public void TLauncheriSeadedMuudetakseJaLahtineTLauncherPeatab()
        {
            using (var t = new AjutineKaust())
            {
                var k = t.Keskkond();
                var s = Abi.Seadistus();
                string props = Path.Combine(k.AppData, ".tlauncher", "tlauncher-2.0.properties");
                Directory.CreateDirectory(Path.GetDirectoryName(props));
                File.WriteAllText(props, "#TLauncher\r\nlogin.version.game=1.20.1\r\nminecraft.memory.ram2=2048\r\nlocale=et_EE\r\n");
                var p = new Paigaldus(k, s, new ManusVara(), null, null);
                p.LeiaKaivitaja();
                var soov = PaigaldusSoov.Loo(s, "kerge", 5120);

                soov.TLauncherKinni = () => false;
                // While TLauncherKinni reports false, KaivitajaSeaded refuses with code tlauncher.
                Assert.Equal("tlauncher", Assert.Throws<PaigaldusViga>(() => p.KaivitajaSeaded(soov)).Kood);

                soov.TLauncherKinni = () => true;
                p.KaivitajaSeaded(soov);
                // Only the game version and memory keys change, to Jaldarel and to the 5120 passed
                // to Loo. The locale line and the CRLF line endings are kept.
                Assert.Equal("#TLauncher\r\nlogin.version.game=Jaldarel\r\nminecraft.memory.ram2=5120\r\nlocale=et_EE\r\n", File.ReadAllText(props));
            }
        }
    }
}
