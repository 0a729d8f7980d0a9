/*
 * Pins down Otsused's decisions with table-like cases: profile choice from RAM and graphics cards,
 * game memory, old-driver detection, the version gate in RtssSobib and disk space per profile.
 * Also covers how Protsessid classifies processes by name, command line and window title.
 */
using System.Collections.Generic;
using Jaldarel.Core;
using Xunit;

namespace Jaldarel.Testid
{
    public class OtsusedTestid
    {
        /// <summary>
        /// Optional fields default to 0 and null, so each case sets only what it tests.
        /// </summary>
        private static Graafika Kaart(string nimi, long vram = 0, string versioon = null, string draiverid = null)
        {
            return new Graafika { Nimi = nimi, VramMB = vram, DraiveriVersioon = versioon, Draiverid = draiverid };
        }

        [Fact]
        public void SoovitaProfiilTahabMaluJaPiisavaVideomaluGaEraldiKaarti()
        {
            var rtx = Kaart("NVIDIA GeForce RTX 3060", 4095);
            // A mixed card list still gives taeis when one card qualifies. The same 4095 MB card
            // gives kerge at 16000 MB of RAM, so the RAM cut-off lies above 16000 and at most at
            // 16384. The 4096 MB card in the fifth case gives kerge, so video memory alone does
            // not decide. A null card list gives kerge.
            Assert.Equal("taeis", Otsused.SoovitaProfiil(16384, new[] { Kaart("Intel(R) UHD Graphics 770", 1024), rtx }));
            Assert.Equal("taeis", Otsused.SoovitaProfiil(32768, new[] { Kaart("AMD Radeon RX 6600", 8192) }));
            Assert.Equal("kerge", Otsused.SoovitaProfiil(16000, new[] { rtx }));
            Assert.Equal("kerge", Otsused.SoovitaProfiil(16384, new[] { Kaart("NVIDIA GeForce GTX 1050", 2048) }));
            Assert.Equal("kerge", Otsused.SoovitaProfiil(16384, new[] { Kaart("AMD Radeon(TM) Graphics", 4096) }));
            Assert.Equal("kerge", Otsused.SoovitaProfiil(16384, null));
        }

        [Fact]
        public void MaluMBPiirabMasinaMaluga()
        {
            var s = new Seadistus();
            // All five results fit this rule: total memory minus 3072 MB, raised to at least 4096,
            // and capped at 8192 for taeis or 5120 for kerge. A total of 0 is treated as unknown
            // and gets the cap.
            Assert.Equal(4096, Otsused.MaluMB("taeis", 6144, s));   // nõrk masin
            Assert.Equal(5120, Otsused.MaluMB("taeis", 8192, s));   // 8 GB - 3 GB
            Assert.Equal(8192, Otsused.MaluMB("taeis", 32768, s));
            Assert.Equal(5120, Otsused.MaluMB("kerge", 32768, s));
            Assert.Equal(8192, Otsused.MaluMB("taeis", 0, s));      // teadmata mälu
        }

        [Fact]
        public void DraiveriProbleemidLeiavadVanadOpenGLDraiverid()
        {
            // Two old cards of one make yield a single DraiverIntelVana, so the list holds one
            // entry per problem kind. An unparsable version string yields no entry.
            Assert.Equal(new List<Probleem> { Probleem.DraiverIntelVana, Probleem.DraiverNvidiaVana }, Otsused.DraiveriProbleemid(new[]
            {
                Kaart("Intel(R) HD Graphics 4000", 0, "10.18.10.4252", "igdumdim64.dll,ig7icd64.dll"),
                Kaart("Intel(R) HD Graphics 4600", 0, "10.18.10.5000", "ig7icd32.dll"),
                Kaart("NVIDIA GeForce GTX 1060", 0, "31.0.15.3179", "nvldumdx.dll"),
            }));
            Assert.Empty(Otsused.DraiveriProbleemid(new[]
            {
                Kaart("Intel(R) HD Graphics 4000", 0, "10.18.10.5161", "ig7icd64.dll"),
                Kaart("Intel(R) UHD Graphics", 0, "31.0.101.4255", "igxelpicd64.dll"),
                Kaart("NVIDIA GeForce GTX 1060", 0, "31.0.15.3623", "nvoglv64.dll"),
                Kaart("NVIDIA GeForce GTX 1060", 0, "teadmata", "nvoglv64.dll"),
            }));
        }

        [Fact]
        public void RtssSobibAlatesVersioonist734()
        {
            Assert.True(Otsused.RtssSobib("7.3.4.0"));
            Assert.True(Otsused.RtssSobib("7.10.0.0"));
            Assert.True(Otsused.RtssSobib("8.0"));
            Assert.False(Otsused.RtssSobib("7.3.3.27"));
            Assert.False(Otsused.RtssSobib("6.9.9.9"));
            Assert.False(Otsused.RtssSobib(null));
        }

        [Fact]
        public void VajalikRuumSoltubProfiilist()
        {
            Assert.Equal(3072, Otsused.VajalikRuumMB("taeis"));
            Assert.Equal(2048, Otsused.VajalikRuumMB("kerge"));
        }
    }

    public class ProtsessidTestid
    {
        [Fact]
        public void LiigitaKasurjaJargi()
        {
            Assert.Equal(ProtsessiLiik.Mang, Protsessid.Liigita("javaw.exe",
                "javaw.exe -Xmx5120M cpw.mods.bootstraplauncher.BootstrapLauncher --gameDir C:\\Users\\Mari\\AppData\\Roaming\\.jaldarel"));
            // For the same executable, the gameDir decides between Mang and Muu. A non-java
            // process with the game folder in its arguments stays Muu.
            Assert.Equal(ProtsessiLiik.Muu, Protsessid.Liigita("javaw.exe", "javaw.exe net.minecraft.client.main.Main --gameDir C:\\muu"));
            Assert.Equal(ProtsessiLiik.TLauncher, Protsessid.Liigita("java", "java -jar C:\\Users\\Mari\\AppData\\Roaming\\.minecraft\\TLauncher.jar"));
            Assert.Equal(ProtsessiLiik.TLauncher, Protsessid.Liigita("TLauncher.exe", null));
            Assert.Equal(ProtsessiLiik.AmetlikKaivitaja, Protsessid.Liigita("MinecraftLauncher.exe", ""));
            Assert.Equal(ProtsessiLiik.Rtss, Protsessid.Liigita("RTSS.exe", null));
            Assert.Equal(ProtsessiLiik.GpuTweak, Protsessid.Liigita("GPUTweakIII", null));
            Assert.Equal(ProtsessiLiik.Muu, Protsessid.Liigita("notepad.exe", "notepad.exe .jaldarel"));
        }

        [Fact]
        public void LiigitaNimeJargiKasutabAknaPealkirja()
        {
            Assert.Equal(ProtsessiLiik.Mang, Protsessid.LiigitaNimeJargi("javaw", "Minecraft* 1.21.1"));
            Assert.Equal(ProtsessiLiik.TLauncher, Protsessid.LiigitaNimeJargi("java", "TLauncher 2.9"));
            Assert.Equal(ProtsessiLiik.AmetlikKaivitaja, Protsessid.LiigitaNimeJargi("MinecraftLauncher", ""));
            // Here a window title only classifies java processes; explorer with the game's title
            // stays Muu.
            Assert.Equal(ProtsessiLiik.Muu, Protsessid.LiigitaNimeJargi("explorer", "Minecraft"));
        }
    }
}
