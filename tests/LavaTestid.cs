/*
 * Smoke-tests that Lava draws every screen, step, wait reason and error code without throwing.
 * Also checks that Tabamus maps points to the right control name on each screen.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using Jaldarel.Core;
using Jaldarel.Paigaldaja;
using Xunit;

namespace Jaldarel.Testid
{
    public class LavaTestid
    {
        private static void Joonista(Lava lava)
        {
            using (var b = new Bitmap(Lava.W, Lava.H, PixelFormat.Format32bppPArgb))
            using (var g = Graphics.FromImage(b))
            {
                // Four updates of 0.4 each, each followed by a draw, so time-dependent parts of a
                // screen get painted in more than one state.
                for (int i = 0; i < 4; i++)
                {
                    lava.Uuenda(0.4);
                    lava.Joonista(g);
                }
            }
        }

        [Fact]
        public void IgaEkraanJoonistub()
        {
            // Sets every Probleem value at once, so all warning texts are laid out together.
            var lava = new Lava { Test = true, Valitud = "taeis", Hoiatused = new System.Collections.Generic.List<Probleem>((Probleem[])Enum.GetValues(typeof(Probleem))) };
            Joonista(lava);
            lava.NuppLukus = true;
            Joonista(lava);
            foreach (OotaPohjus p in Enum.GetValues(typeof(OotaPohjus)))
            {
                lava.Pohjus = p;
                lava.Vaheta(Ekraan.Oota);
                Joonista(lava);
            }
            lava.Vaheta(Ekraan.Too);
            foreach (Samm s in Enum.GetValues(typeof(Samm)))
            {
                lava.Samm = s;
                // Osa grows with the step's enum index; for example, index 3 gives 0.5.
                lava.Osa = (int)s / 6.0;
                Joonista(lava);
            }
            foreach (string kood in new[] { "java", "neoforge", "versioon", "modid", "seaded", "kaivitaja", "internet", "tlauncher", "32-bit", "viga" })
            {
                lava.VigaKood = kood;
                lava.Vaheta(Ekraan.Viga);
                Joonista(lava);
            }
            lava.Vaheta(Ekraan.Valmis);
            Joonista(lava);
        }

        private static PointF Kese(RectangleF r)
        {
            return new PointF(r.X + r.Width / 2, r.Y + r.Height / 2);
        }

        [Fact]
        public void TabamusAnnabAknaKlikkideNupud()
        {
            var lava = new Lava();
            Assert.Equal("kerge", lava.Tabamus(Kese(Lava.KaartKerge)));
            Assert.Equal("taeis", lava.Tabamus(Kese(Lava.KaartTaeis)));
            Assert.Equal("nupp", lava.Tabamus(Kese(Lava.NuppRect)));
            // Points on no control give null. Once NuppLukus is set, the button stops answering on
            // this screen.
            Assert.Null(lava.Tabamus(new PointF(5, 5)));
            lava.NuppLukus = true;
            Assert.Null(lava.Tabamus(Kese(Lava.NuppRect)));

            // On the error screen the button answers even though NuppLukus was set before the
            // switch, while the cards do not answer.
            lava.Vaheta(Ekraan.Viga);
            Assert.Equal("nupp", lava.Tabamus(Kese(Lava.NuppRect)));
            Assert.Null(lava.Tabamus(Kese(Lava.KaartKerge)));

            lava.Vaheta(Ekraan.Valmis);
            Assert.Equal("chip", lava.Tabamus(Lava.ChipKese));
            // A point two units beyond ChipR, to the right of the chip's centre, misses the chip.
            Assert.Null(lava.Tabamus(new PointF(Lava.ChipKese.X + Lava.ChipR + 2, Lava.ChipKese.Y)));

            lava.Vaheta(Ekraan.Oota);
            // The waiting screen has no button at NuppRect.
            Assert.Null(lava.Tabamus(Kese(Lava.NuppRect)));
        }
    }
}
