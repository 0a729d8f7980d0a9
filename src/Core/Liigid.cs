namespace Jaldarel.Core
{
    /// <summary>Paigalduse sammud; järjekord määrab sammude kaalud ja ikoonid.</summary>
    public enum Samm { Java, NeoForge, Versioon, Modid, Seaded, Kaivitaja, Valmis }

    public enum Probleem { DraiverIntelVana, DraiverNvidiaVana, NorkArvuti, VaheRuumi, RtssVana, GpuTweak }

    public enum ProtsessiLiik { Muu, Rtss, GpuTweak, AmetlikKaivitaja, TLauncher, Mang }

    public sealed class Graafika
    {
        public string Nimi;
        public long VramMB;
        /// <summary>
        /// Dotted version text, read through Otsused.Versioon4.
        /// </summary>
        public string DraiveriVersioon;
        /// <summary>
        /// Driver file names as one text; DraiveriProbleemid searches it for OpenGL DLL names,
        /// ignoring case.
        /// </summary>
        public string Draiverid;
    }

    public sealed class ProtsessiInfo
    {
        public string Nimi;
        public ProtsessiLiik Liik;
        /// <summary>Exe tee (RTSS-i versiooni jaoks).</summary>
        public string Tee;
    }
}
