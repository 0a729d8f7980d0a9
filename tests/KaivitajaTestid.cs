/*
 * Checks that KaivitajaInfo.Leia picks the default game folder under AppData when no properties
 * file exists. Once that file appears, Leia switches to the folder named in it.
 */
using System.IO;
using Jaldarel.Core;
using Xunit;

namespace Jaldarel.Testid
{
    public class KaivitajaTestid
    {
        [Fact]
        public void LeiaEristabAmetlikkuJaTLauncherit()
        {
            using (var t = new AjutineKaust())
            {
                var k = t.Keskkond();
                KaivitajaInfo ametlik = KaivitajaInfo.Leia(k);
                Assert.False(ametlik.TLauncher);
                Assert.Equal(Path.Combine(k.AppData, ".minecraft"), ametlik.Juur);

                // This name holds a non-ASCII letter, a space and a colon. The equality on Juur
                // only holds if Escape and the reader round-trip all three.
                string mang = Path.Combine(t.Tee, "mäng: kaust");
                string props = Path.Combine(k.AppData, ".tlauncher", "tlauncher-2.0.properties");
                Directory.CreateDirectory(Path.GetDirectoryName(props));
                File.WriteAllText(props, "#TLauncher\nminecraft.gamedir=" + Properties.Escape(mang, false) + "\n", Failid.Latin1);
                KaivitajaInfo tl = KaivitajaInfo.Leia(k);
                Assert.True(tl.TLauncher);
                Assert.Equal(props, tl.TLauncherProps);
                Assert.Equal(mang, tl.Juur);
                Assert.Equal(Path.Combine(mang, "launcher_profiles.json"), tl.LauncherProfiles);
            }
        }
    }
}
