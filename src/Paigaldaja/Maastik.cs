using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace Jaldarel.Paigaldaja
{
    /// <summary>Kaartide maastikud, 88×51 pikslit (joonistatakse ×4).</summary>
    internal static class Maastik
    {
        private const int W = 88, H = 51;

        /// <summary>Lihtne tasandik: taevas, rohi, muld ja mõned puud.</summary>
        public static Bitmap Kerge()
        {
            var b = new Bitmap(W, H, PixelFormat.Format32bppArgb);
            var rnd = new Random(3);
            Taevas(b, Varv.Hex("6FB8F0"), Varv.Hex("C4EAFF"), 36);
            for (int x = 0; x < W; x++)
                for (int y = 36; y < H; y++)
                    b.SetPixel(x, y, y == 36 ? Varv.MuruHele : y < 40 ? (rnd.Next(5) == 0 ? Varv.MuruTume : Varv.Muru)
                        : rnd.Next(6) == 0 ? Varv.MuldTume : Varv.Muld);
            Pilv(b, 10, 7, 14);
            Pilv(b, 52, 12, 10);
            foreach (int x in new[] { 14, 36, 70 }) Puu(b, x, 36, Varv.MuruTume);
            return b;
        }

        /// <summary>Rikkalik vaade: mäed, künkad, järv, sügisesed puud ja lilled.</summary>
        public static Bitmap Taeis()
        {
            var b = new Bitmap(W, H, PixelFormat.Format32bppArgb);
            var rnd = new Random(7);
            Taevas(b, Varv.Hex("4FA0EC"), Varv.Hex("FFE0B0"), H);
            // päike
            for (int y = 9; y < 17; y++)
                for (int x = 60; x < 68; x++)
                    b.SetPixel(x, y, x > 60 && x < 67 && y > 9 && y < 16 ? Varv.Hex("FFF3A0") : Varv.Hex("FFD95C"));
            for (int x = 0; x < W; x++)
            {
                // kaugemad lumised mäed, siis rohelised künkad
                int m = (int)(20 + 6 * Math.Sin(x * 0.11) + 3 * Math.Sin(x * 0.29 + 1));
                for (int y = m; y < H; y++)
                    b.SetPixel(x, y, y < m + 2 && m < 19 ? Color.White : Varv.Hex(y % 3 == 0 && rnd.Next(3) == 0 ? "7A8CA6" : "8A9CB8"));
                int k = (int)(31 + 3 * Math.Sin(x * 0.07 + 2) + 2 * Math.Sin(x * 0.19));
                for (int y = k; y < H; y++)
                    b.SetPixel(x, y, y == k ? Varv.MuruHele : y > 46 ? (rnd.Next(5) == 0 ? Varv.MuldTume : Varv.Muld)
                        : rnd.Next(6) == 0 ? Varv.MuruTume : Varv.Muru);
            }
            // järv ridadel 40–44, liivaga ümber
            for (int y = 39; y < 46; y++)
            {
                int pool = 26 - Math.Min(4, (y - 42) * (y - 42)) * 3;
                for (int x = 53 - pool; x <= 53 + pool; x++)
                {
                    bool serv = y == 39 || y == 45 || Math.Abs(x - 53) >= pool - 1;
                    b.SetPixel(x, y, serv ? Varv.Hex("E3D08A") : y == 40 ? Varv.Hex("6FB0F0") : Varv.Hex("3A7BD5"));
                }
            }
            Puu(b, 6, 34, Varv.Hex("E8892B"));
            Puu(b, 18, 36, Varv.MuruTume);
            Puu(b, 82, 34, Varv.Hex("D9602B"));
            Puu(b, 30, 38, Varv.Hex("F2C94C"));
            // lilled
            for (int i = 0; i < 18; i++)
            {
                int x = rnd.Next(W), y = 46 - rnd.Next(3);
                if (Math.Abs(x - 53) > 28) b.SetPixel(x, y, i % 2 == 0 ? Varv.Punane : Varv.KuldHele);
            }
            return b;
        }

        private static void Taevas(Bitmap b, Color yles, Color alla, int kuni)
        {
            for (int y = 0; y < kuni; y++)
                for (int x = 0; x < W; x++)
                    b.SetPixel(x, y, Varv.Sega(yles, alla, y / (double)kuni));
        }

        private static void Pilv(Bitmap b, int x, int y, int laius)
        {
            for (int i = 0; i < laius; i++)
            {
                Pane(b, x + i, y + 1, Color.White);
                Pane(b, x + i, y + 2, Color.White);
                if (i > 2 && i < laius / 2 + 2) Pane(b, x + i, y, Color.White);
            }
        }

        /// <summary>Puu: tüvi (x, maa) kohal ja lehestik.</summary>
        private static void Puu(Bitmap b, int x, int maa, Color lehed)
        {
            for (int y = maa - 5; y < maa; y++) Pane(b, x, y, Varv.Hex("6B4423"));
            for (int dy = -10; dy <= -5; dy++)
                for (int dx = -3; dx <= 3; dx++)
                    if (Math.Abs(dx) < 3 || (dy > -10 && dy < -5))
                        Pane(b, x + dx, maa + dy, (dx + dy) % 3 == 0 ? Varv.Sega(lehed, Color.Black, 0.2) : lehed);
        }

        private static void Pane(Bitmap b, int x, int y, Color c)
        {
            if (x >= 0 && y >= 0 && x < W && y < H) b.SetPixel(x, y, c);
        }
    }
}
