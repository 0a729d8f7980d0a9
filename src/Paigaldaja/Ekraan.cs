namespace Jaldarel.Paigaldaja
{
    /// <summary>Akna ekraanid; aken avaneb valikul.</summary>
    internal enum Ekraan { Valik, Oota, Too, Viga, Valmis }

    /// <summary>
    /// Shown on the wait screen; the order follows Takistus priority.
    /// </summary>
    internal enum OotaPohjus { Mang, Kaivitaja, AmetlikKaivitaja }
}
