using System;
using System.Drawing;

namespace Jaldarel.Paigaldaja
{
    /// <summary>Ristkülikud, paneelid ja kivinupud.</summary>
    internal static class Joon
    {
        public static void Rect(Graphics g, Color c, float x, float y, float w, float h)
        {
            // Empty or fully transparent rectangles draw nothing.
            if (w <= 0 || h <= 0 || c.A == 0) return;
            using (var b = new SolidBrush(c)) g.FillRectangle(b, x, y, w, h);
        }

        /// <summary>Minecrafti paneeli raam: tume piir lõigatud nurkadega, hele üla-vasak ja tume ala-parem serv.</summary>
        public static void Raam(Graphics g, RectangleF r, int paksus)
        {
            // The cut corner and the edge are paksus/4, at least 1; thickness 8 gives 2 px.
            int o = Math.Max(1, paksus / 4), s = Math.Max(1, paksus / 4);
            Rect(g, Varv.Serv, r.X + o, r.Y, r.Width - 2 * o, r.Height);
            Rect(g, Varv.Serv, r.X, r.Y + o, r.Width, r.Height - 2 * o);
            var i = RectangleF.Inflate(r, -o, -o);
            Rect(g, Varv.Paneel, i.X, i.Y, i.Width, i.Height);
            Rect(g, Color.White, i.X, i.Y, i.Width - s, s);
            Rect(g, Color.White, i.X, i.Y, s, i.Height - s);
            Rect(g, Varv.Hex("555555"), i.X + s, i.Bottom - s, i.Width - s, s);
            Rect(g, Varv.Hex("555555"), i.Right - s, i.Y + s, s, i.Height - s);
        }

        /// <summary>Kivinupp: tume piir, hele üla-vasak ja tume ala-parem serv; all = vajutatud.</summary>
        public static void KiviNupp(Graphics g, RectangleF r, Color pohi, Color hele, Color tume, bool all, int serv)
        {
            if (all)
            {
                // When pressed, the button moves down serv − 1 (at least 1) and its light and dark
                // edges swap.
                r.Y += Math.Max(1, serv - 1);
                var v = hele; hele = tume; tume = v;
            }
            // The dark border is serv/2, at least 1.
            int o = Math.Max(1, serv / 2);
            Rect(g, Varv.Serv, r.X, r.Y, r.Width, r.Height);
            var i = RectangleF.Inflate(r, -o, -o);
            Rect(g, pohi, i.X, i.Y, i.Width, i.Height);
            Rect(g, hele, i.X, i.Y, i.Width, serv);
            Rect(g, hele, i.X, i.Y, serv, i.Height);
            Rect(g, tume, i.X, i.Bottom - serv, i.Width, serv);
            Rect(g, tume, i.Right - serv, i.Y + serv, serv, i.Height - serv);
        }
    }
}
