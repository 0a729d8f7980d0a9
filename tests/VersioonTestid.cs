/*
 * Tests flatten a loader version manifest onto its base game manifest and then check the result.
 * Vanilla and Neo build minimal JSON for each side. Lamenda merges them under a new id, rewriting
 * game-directory, user.dir, log4j and agent arguments. Kontrolli returns a list of problem
 * messages that is empty when everything matches. Log4jAbsoluutne makes relative log paths in a
 * log4j XML absolute.
 */
using System;
using System.Linq;
using Jaldarel.Core;
using Xunit;

namespace Jaldarel.Testid
{
    public class VersioonTestid
    {
        private const string Kaust = "C:/Users/Mari/AppData/Roaming/.jaldarel";

        private static JsonObject Vanilla()
        {
            return Json.ParseObject("{\"id\":\"1.21.1\",\"time\":\"t\",\"releaseTime\":\"r\",\"mainClass\":\"net.minecraft.client.main.Main\","
                + "\"arguments\":{\"game\":[\"--username\",\"${auth_player_name}\",\"--gameDir\",\"${game_directory}\",{\"rules\":[],\"value\":\"--demo\"}],"
                + "\"jvm\":[\"-cp\",\"${classpath}\"]},"
                + "\"libraries\":[{\"name\":\"org.ow2.asm:asm:9.6\"},{\"name\":\"com.google.guava:guava:32.1.2-jre\"},{\"name\":\"org.lwjgl:lwjgl:3.3.3:natives-windows\"}],"
                + "\"downloads\":{\"client\":{\"sha1\":\"x\"}},\"assetIndex\":{\"id\":\"17\"},\"assets\":\"17\",\"logging\":{\"client\":{}}}");
        }

        private static JsonObject Neo(string baas = "1.21.1")
        {
            return Json.ParseObject("{\"id\":\"neoforge-21.1.252\",\"inheritsFrom\":\"" + baas + "\",\"mainClass\":\"cpw.mods.bootstraplauncher.BootstrapLauncher\","
                + "\"arguments\":{\"game\":[\"--launchTarget\",\"forgeclient\"],\"jvm\":[\"-DlibraryDirectory=${library_directory}\",\"-Duser.dir=vale\",\"-javaagent:vana.jar\"]},"
                + "\"libraries\":[{\"name\":\"org.ow2.asm:asm:9.7\"},{\"name\":\"net.neoforged.fancymodloader:loader:4.0.39\"},{\"name\":\"org.lwjgl:lwjgl:3.3.3\"}]}");
        }

        private static string[] Tekstid(JsonArray a)
        {
            // Non-string entries such as rule objects become null, so their position still shows
            // in the array.
            return a.Select(x => (x as JsonString)?.Value).ToArray();
        }

        [Fact]
        public void LamendaPaneNeoForgeiVanillaGaKokku()
        {
            JsonObject flat = Versioon.Lamenda(Vanilla(), Neo(), "Jaldarel", Kaust, Kaust + "/log4j2.xml", Kaust + "/agent.jar");
            Assert.Equal("Jaldarel", flat.GetString("id"));
            Assert.False(flat.ContainsKey("inheritsFrom"));
            Assert.Equal("cpw.mods.bootstraplauncher.BootstrapLauncher", flat.GetString("mainClass"));
            JsonObject arg = flat.GetObject("arguments");
            // The game directory placeholder becomes the folder, the rule object stays (null
            // here), and loader arguments follow the base ones.
            Assert.Equal(new[] { "--username", "${auth_player_name}", "--gameDir", Kaust, null, "--launchTarget", "forgeclient" }, Tekstid(arg.GetArray("game")));
            // user.dir is rewritten to the folder, the loader's own -javaagent is dropped, and the
            // log4j and agent options are appended last.
            Assert.Equal(new[] { "-cp", "${classpath}", "-DlibraryDirectory=${library_directory}", "-Duser.dir=" + Kaust,
                "-Dlog4j.configurationFile=" + Kaust + "/log4j2.xml", "-javaagent:" + Kaust + "/agent.jar" }, Tekstid(arg.GetArray("jvm")));
            // Loader libraries come first. The base asm 9.6 is dropped because the loader brings
            // another asm version, while the natives classifier counts as a separate library.
            Assert.Equal(new[] { "org.ow2.asm:asm:9.7", "net.neoforged.fancymodloader:loader:4.0.39", "org.lwjgl:lwjgl:3.3.3",
                "com.google.guava:guava:32.1.2-jre", "org.lwjgl:lwjgl:3.3.3:natives-windows" },
                flat.GetArray("libraries").Select(x => x.AsObject.GetString("name")));
            // Giving a log4j file removes the base logging section; the call without it below
            // keeps logging.
            Assert.False(flat.ContainsKey("logging"));
            Assert.Equal("17", flat.GetString("assets"));
            Assert.Empty(Versioon.Kontrolli(flat, Kaust, Kaust + "/log4j2.xml", Kaust + "/agent.jar", true));

            Assert.True(Versioon.Lamenda(Vanilla(), Neo(), "Jaldarel", Kaust).ContainsKey("logging"));
            // A loader manifest built for another base version is refused.
            Assert.Throws<InvalidOperationException>(() => Versioon.Lamenda(Vanilla(), Neo("1.20.1"), "Jaldarel", Kaust));
        }

        [Fact]
        public void KontrolliLeiabIgaVea()
        {
            var flat = Json.ParseObject("{\"inheritsFrom\":\"1.21.1\",\"logging\":{},\"arguments\":{"
                + "\"game\":[\"--gameDir\",\"/muu\",\"--gameDir\",\"" + Kaust + "\"],"
                + "\"jvm\":[\"-Duser.dir=/muu\",\"-Dlog4j.configurationFile=a\",\"-javaagent:b.jar\",\"-javaagent:b.jar\"]}}");
            // Each fault is reported on its own, and a wrong agent value is listed once per
            // occurrence before the count message.
            Assert.Equal(new[] { "inheritsFrom on alles", "--gameDir väärtus ei ole mängukaust", "--gameDir esineb 2 korda",
                "-Duser.dir vale", "log4j seadistus vale", "-javaagent vale", "-javaagent vale", "-javaagent esineb 2 korda" },
                Versioon.Kontrolli(flat, Kaust, "a", "c.jar"));

            var tyhi = Json.ParseObject("{\"arguments\":{\"game\":[],\"jvm\":[\"-Dlog4j.configurationFile=a\"]}}");
            // Without log4j and agent paths, a present log4j option is flagged as extra, and
            // missing required arguments are reported as 0 occurrences.
            Assert.Equal(new[] { "--gameDir esineb 0 korda", "-Duser.dir esineb 0 korda", "üleliigne -Dlog4j.configurationFile" },
                Versioon.Kontrolli(tyhi, Kaust));
            // An object without arguments reports the missing log4j and agent first, then the
            // missing arguments section.
            Assert.Equal(new[] { "log4j seadistus puudub", "töökausta agent puudub", "arguments puudub" },
                Versioon.Kontrolli(new JsonObject(), Kaust, null, null, true));
        }

        [Fact]
        public void Log4jAbsoluutneTeebLogiteedAbsoluutseks()
        {
            string xml = "<?xml version=\"1.0\"?>\n<Configuration><Appenders>"
                + "<RollingRandomAccessFile name=\"File\" fileName=\"logs/latest.log\" filePattern=\"logs/%d.log.gz\"/>"
                + "</Appenders></Configuration>";
            string uus = Versioon.Log4jAbsoluutne(xml, "C:\\Users\\A&B\\.jaldarel\\");
            // Backslashes become slashes, the trailing one is dropped, & is XML-escaped, and both
            // fileName and filePattern get the prefix.
            Assert.Contains("fileName=\"C:/Users/A&amp;B/.jaldarel/logs/latest.log\" filePattern=\"C:/Users/A&amp;B/.jaldarel/logs/%d.log.gz\"", uus);
            // A comment is inserted right after the XML declaration.
            Assert.StartsWith("<?xml version=\"1.0\"?>\n<!--", uus);

            // Null when the expected appender element is absent or a path does not start with
            // logs/.
            Assert.Null(Versioon.Log4jAbsoluutne(xml.Replace("RollingRandomAccessFile", "File"), "C:/m"));
            Assert.Null(Versioon.Log4jAbsoluutne(xml.Replace("filePattern=\"logs/", "filePattern=\""), "C:/m"));
        }
    }
}
