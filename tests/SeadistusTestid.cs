/*
 * Unit tests feed small literal inputs to the core settings and file-merge helpers and assert
 * exact output text or parse results. Settings parsing is checked for rejecting broken variants of
 * the embedded file, and profile marks for surviving a JSON round trip. Merges into options.txt,
 * TOML, known hosts, launcher profiles and properties text are checked to change only the targeted
 * keys and keep everything else. Mod file names are checked against the mods folder rule.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Jaldarel.Core;
using Xunit;

namespace Jaldarel.Testid
{
    public class SeadistusTestid
    {
        /// <summary>
        /// Every call re-reads and re-parses the embedded file, so each broken variant below is
        /// edited on its own copy and the others stay intact.
        /// </summary>
        private static JsonObject Alus()
        {
            using (var r = new StreamReader(new ManusVara().Ava("seadistus.json"), Failid.Utf8)) return Json.ParseObject(r.ReadToEnd());
        }

        [Fact]
        public void ParseKeeldubVigasestSeadistusest()
        {
            var tyvi = Alus();
            // The second entry of the taeis array gets a tyvi value that Parse must refuse.
            tyvi.GetArray("taeis")[1].AsObject.Set("tyvi", "sodium");
            var sert = Alus();
            sert.Set("sertSha256", "abc123");
            var hostid = Alus();
            hostid["knownHosts"] = new JsonArray();
            foreach (JsonObject vale in new[] { tyvi, sert, hostid })
                Assert.Throws<JsonException>(() => Seadistus.Parse(Json.Write(vale, false, false)));

            Seadistus s = Seadistus.Parse(Json.Write(Alus(), false, false));
            // Assert.Same shows that the named profile lookups return the very same option
            // objects, not copies.
            Assert.Same(s.ValikudTaeis, s.ProfiiliValikud("taeis"));
            Assert.Same(s.ValikudKerge, s.ProfiiliValikud("kerge"));
        }

        [Fact]
        public void ProfiiliMarkEdasiTagasiJaTundmatuProfiil()
        {
            var m = new ProfiiliMark { Profiil = "taeis", Paigaldaja = "1.0.0", Aeg = "2026-12-11T12:00:00", MaluMB = 8192, Sert = "ab" };
            m.Failid.Add(new KeyValuePair<string, string>("mods/a.jar", "123"));
            ProfiiliMark t = ProfiiliMark.Parse(m.ToJson());
            // Comparing two serialisations checks that every field, including the Failid list,
            // survives Parse unchanged.
            Assert.Equal(m.ToJson(), t.ToJson());
            Assert.Equal("taeis", t.Profiil);

            // A profile name the settings do not know keeps the record but leaves Profiil null,
            // while unparseable JSON gives null for the whole record.
            Assert.Null(ProfiiliMark.Parse(m.ToJson().Replace("\"taeis\"", "\"keskmine\"")).Profiil);
            Assert.Null(ProfiiliMark.Parse("{katki"));
        }
    }

    public class UhendusTestid
    {
        [Fact]
        public void OptionsTxtUhendaAsendabKohalJaLisabLoppu()
        {
            // Existing keys are replaced in place and new ones appended, and CRLF input comes out
            // with LF line ends.
            string uus = OptionsTxt.Uhenda("version:3955\r\nrenderDistance:12\r\nlang:et_ee\r\n", new[]
            {
                new KeyValuePair<string, string>("renderDistance", "8"),
                new KeyValuePair<string, string>("maxFps", "60"),
            });
            Assert.Equal("version:3955\nrenderDistance:8\nlang:et_ee\nmaxFps:60\n", uus);
            // Null source text is treated as empty, so the result is only the appended key.
            Assert.Equal("a:1\n", OptionsTxt.Uhenda(null, new[] { new KeyValuePair<string, string>("a", "1") }));
        }

        [Fact]
        public void TomlVotiSeaJaLoe()
        {
            // The text holds a commented-out copy of the key, an inline comment after the real
            // value, and a # inside a quoted string.
            string toml = "_version = 3\n\n[visuals]\n\t# biome_ambient_light_coloring = true\n\tbiome_ambient_light_coloring = true # vaikimisi\n\tmuu = \"a # b\"\n\n[muu]\n\tx = 1\n";
            Assert.Equal("3", TomlVoti.Loe(toml, null, "_version"));
            // x exists only under [muu], so the root section (null) does not find it.
            Assert.Null(TomlVoti.Loe(toml, null, "x"));
            Assert.Equal("true", TomlVoti.Loe(toml, "visuals", "biome_ambient_light_coloring"));
            // A quoted value comes back with its quotes, and the # inside them is not taken as a
            // comment.
            Assert.Equal("\"a # b\"", TomlVoti.Loe(toml, "visuals", "muu"));
            Assert.Equal("1", TomlVoti.Loe(toml, "muu", "x"));

            string uus = TomlVoti.Sea(toml, "visuals", "biome_ambient_light_coloring", "false");
            // Setting replaces the value and drops its trailing comment but keeps the tab indent
            // and leaves the commented-out line alone.
            Assert.Equal(toml.Replace("\tbiome_ambient_light_coloring = true # vaikimisi", "\tbiome_ambient_light_coloring = false"), uus);
            // A missing section is appended after a blank line, and a later key goes into that
            // same section with a tab indent.
            Assert.Equal("_version = 3\n\n[a]\n\tb = 1\n\tc = 2\n", TomlVoti.Sea(TomlVoti.Sea("_version = 3\n", "a", "b", "1"), "a", "c", "2"));
        }

        [Fact]
        public void KnownHostsHoiabVoorastJaAsendabOmaEelmise()
        {
            string vana = "{\"hosts\":{\"a\":\"VOORAS\",\"b\":\"oma\"},\"muu\":1}";
            var teated = new List<string>();
            // a holds a foreign value and is kept, with one notice raised. b holds the previous
            // own value OMA, matched regardless of case, and is replaced. c is added, new values
            // are stored lower-cased, and other root keys stay.
            JsonObject uus = Json.ParseObject(KnownHosts.Uhenda(vana, new[] { "a", "b", "c" }, "UUS", "OMA", teated.Add));
            Assert.Equal("{\"a\":\"VOORAS\",\"b\":\"uus\",\"c\":\"uus\"}", Json.Write(uus.GetObject("hosts"), false, false));
            Assert.Single(teated);
            Assert.True(uus.ContainsKey("muu"));
            // Without the previous own value, even a foreign entry is overwritten.
            Assert.Equal("uus", Json.ParseObject(KnownHosts.Uhenda(vana, new[] { "a" }, "UUS")).GetObject("hosts").GetString("a"));
        }

        [Fact]
        public void LisaProfiilHoiabLoomisaega()
        {
            // The second call on the same profile keeps the first created time but updates
            // lastUsed and the memory in javaArgs. The profile key is the lower-cased name, placed
            // after existing profiles, and settings stays.
            string esimene = LauncherProfiles.LisaProfiil("{\"profiles\":{\"muu\":{}},\"settings\":{}}", "Jaldarel", "C:/m", 5120, "Grass",
                new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            JsonObject juur = Json.ParseObject(LauncherProfiles.LisaProfiil(esimene, "Jaldarel", "C:/m", 8192, "Grass",
                new DateTime(2026, 2, 1, 0, 0, 0, DateTimeKind.Utc)));
            JsonObject p = juur.GetObject("profiles").GetObject("jaldarel");
            Assert.Equal("2026-01-01T00:00:00.000Z", p.GetString("created"));
            Assert.Equal("2026-02-01T00:00:00.000Z", p.GetString("lastUsed"));
            Assert.StartsWith("-Xmx8192M ", p.GetString("javaArgs"));
            Assert.Equal(new[] { "muu", "jaldarel" }, juur.GetObject("profiles").Keys);
            Assert.True(juur.ContainsKey("settings"));
        }

        [Fact]
        public void PropertiesMuudaHoiabJatkuridaPaokoodeJaCrlf()
        {
            string vana = "# TLauncher\r\nlogin.version.game=1.20\\\r\n    .1\r\nminecraft.gamedir=C\\:\\\\M\\u00e4ng\r\nx=1\r\n";
            string uus = Properties.Muuda(vana,
                new KeyValuePair<string, string>("login.version.game", "Jal:darel"),
                new KeyValuePair<string, string>("uus võti", "ä"));
            Assert.Equal("# TLauncher\r\nlogin.version.game=Jal\\:darel\r\nminecraft.gamedir=C\\:\\\\M\\u00e4ng\r\nx=1\r\nuus\\ v\\u00F5ti=\\u00E4\r\n", uus);
            Dictionary<string, string> loetud = Properties.Loe(uus);
            Assert.Equal("Jal:darel", loetud["login.version.game"]);
            Assert.Equal("C:\\Mäng", loetud["minecraft.gamedir"]);
            Assert.Equal("ä", loetud["uus võti"]);
        }
    }

    public class MargiModNimiTestid
    {
        [Fact]
        public void MargiModNimiLubabAinultModsKaustaJare()
        {
            Assert.Equal("sodium-0.6.jar", Paigaldus.MargiModNimi("mods/sodium-0.6.jar"));
            // Only a direct .jar name inside mods/ passes; null, other folders, subfolders,
            // backslash traversal, dot-names, drive-relative names and other extensions give null.
            foreach (string vale in new[] { null, "config/a.jar", "mods/", "mods/alam/a.jar", "mods/..\\a.jar", "mods/.a.jar", "mods/C:a.jar", "mods/a.txt" })
                Assert.Null(Paigaldus.MargiModNimi(vale));
        }
    }
}
