/*
 * Holds the fixed opaque colours used by the installer's graphics, plus small helpers that build a
 * colour from hex text, blend two colours and replace alpha.
 */
using System;
using System.Drawing;

namespace Jaldarel.Paigaldaja
{
    /// <summary>Värvid ja nende segamine.</summary>
    internal static class Varv
    {
        public static readonly Color Kuld = Hex("FFC83D");
        public static readonly Color KuldHele = Hex("FFE48A");
        public static readonly Color KuldTume = Hex("7A4E0C");
        public static readonly Color KuldVari = Hex("C98A1B");
        public static readonly Color Punane = Hex("D93A2B");
        public static readonly Color PunaneTume = Hex("8C1D14");
        public static readonly Color Tsyaan = Hex("4AE0D9");
        public static readonly Color Lilla = Hex("A050E0");
        public static readonly Color Muru = Hex("5DA83A");
        public static readonly Color MuruHele = Hex("7FCB4E");
        public static readonly Color MuruTume = Hex("3E7A28");
        public static readonly Color Muld = Hex("8B5E34");
        public static readonly Color MuldTume = Hex("4A3222");
        public static readonly Color Kivi = Hex("707070");
        public static readonly Color Serv = Hex("2B2B2B");
        public static readonly Color Paneel = Hex("C6C6C6");
        public static readonly Color Nupp = Hex("A0A0A0");
        public static readonly Color Tint = Hex("26262E");

        /// <summary>"RRGGBB" → läbipaistmatu värv.</summary>
        public static Color Hex(string s)
        {
            // Reads the first six characters as RR, GG and BB in base 16, with alpha 255; "FF8000"
            // gives 255, 128, 0. Fewer than six characters throw ArgumentOutOfRangeException,
            // non-hex characters throw FormatException, and a leading '#' is not skipped.
            return Color.FromArgb(255, Convert.ToInt32(s.Substring(0, 2), 16),
                Convert.ToInt32(s.Substring(2, 2), 16), Convert.ToInt32(s.Substring(4, 2), 16));
        }

        /// <summary>Lineaarne segu: t = 0 annab a, t = 1 annab b.</summary>
        public static Color Sega(Color a, Color b, double t)
        {
            t = Math.Max(0, Math.Min(1, t));
            // Each channel, alpha included, moves t of the way from a to b and is rounded to even
            // on a .5 tie. For example, R going from 0 to 255 at t = 0.5 gives 127.5, which rounds
            // to 128.
            Func<int, int, int> k = (x, y) => (int)Math.Round(x + (y - x) * t);
            return Color.FromArgb(k(a.A, b.A), k(a.R, b.R), k(a.G, b.G), k(a.B, b.B));
        }

        public static Color Alfa(Color c, int a)
        {
            // Keeps RGB and clamps the new alpha into 0..255, so 300 becomes 255 and -5 becomes 0.
            return Color.FromArgb(Math.Max(0, Math.Min(255, a)), c);
        }
    }
}
