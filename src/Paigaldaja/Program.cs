using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Jaldarel.Core;

[assembly: InternalsVisibleTo("Jaldarel-paigaldaja.Tests")]

namespace Jaldarel.Paigaldaja
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Keskkond k = Keskkond.Praegune();
            Logi logi = Logi.Faili(Path.Combine(k.JaldarelLocal, "paigaldaja.log"));
            Seadistus s;
            using (var r = new StreamReader(new ManusVara().Ava("seadistus.json"), Failid.Utf8))
            {
                s = Seadistus.Parse(r.ReadToEnd());
            }
            logi.Info("Jaldarel-paigaldaja " + s.PaigaldajaVersioon + " (" + s.Variant + ") käivitus");
            Application.Run(new Aken(s, logi));
        }
    }
}
