using System;
using System.Collections.Generic;
using System.Drawing;

namespace Jaldarel.Paigaldaja
{
    /// <summary>
    /// Piksli-font: lahter on 11 rida kõrge (0–1 suurtähe märgid, 2–8 suurtäht, 9–10 alapikendus).
    /// Glüüfi kirje: märk, ülemine rida, tühik ja read tühikutega eraldatult.
    /// </summary>
    internal static class Font
    {
        private const int Korgus = 11;

        /// <summary>
        /// Each glyph's width is taken from its first row, and shorter rows are padded with '.'.
        /// For example, "-5 #####" is a single five-wide row at row 5.
        /// </summary>
        private static readonly string[] Andmed =
        {
            "A2 .###. #...# #...# ##### #...# #...# #...#",
            "B2 ####. #...# #...# ####. #...# #...# ####.",
            "C2 .###. #...# #.... #.... #.... #...# .###.",
            "D2 ####. #...# #...# #...# #...# #...# ####.",
            "E2 ##### #.... #.... ####. #.... #.... #####",
            "F2 ##### #.... #.... ####. #.... #.... #....",
            "G2 .#### #.... #.... #..## #...# #...# .###.",
            "H2 #...# #...# #...# ##### #...# #...# #...#",
            "I2 ### .#. .#. .#. .#. .#. ###",
            "J2 ....# ....# ....# ....# #...# #...# .###.",
            "K2 #...# #..#. #.#.. ##... #.#.. #..#. #...#",
            "L2 #.... #.... #.... #.... #.... #.... #####",
            "M2 #...# ##.## #.#.# #...# #...# #...# #...#",
            "N2 #...# ##..# #.#.# #..## #...# #...# #...#",
            "O2 .###. #...# #...# #...# #...# #...# .###.",
            "P2 ####. #...# #...# ####. #.... #.... #....",
            "Q2 .###. #...# #...# #...# #.#.# #..#. .##.#",
            "R2 ####. #...# #...# ####. #.#.. #..#. #...#",
            "S2 .#### #.... #.... .###. ....# ....# ####.",
            "T2 ##### ..#.. ..#.. ..#.. ..#.. ..#.. ..#..",
            "U2 #...# #...# #...# #...# #...# #...# .###.",
            "V2 #...# #...# #...# #...# .#.#. .#.#. ..#..",
            "W2 #...# #...# #...# #...# #.#.# ##.## #...#",
            "X2 #...# #...# .#.#. ..#.. .#.#. #...# #...#",
            "Y2 #...# #...# .#.#. ..#.. ..#.. ..#.. ..#..",
            "Z2 ##### ....# ...#. ..#.. .#... #.... #####",
            "Õ0 .##.# #.##. ..... .###. #...# #...# #...# #...# .###.",
            "a4 .##. ...# .### #..# .###",
            "b2 #... #... ###. #..# #..# #..# ###.",
            "c4 .### #... #... #... .###",
            "d2 ...# ...# .### #..# #..# #..# .###",
            "e4 .##. #..# #### #... .###",
            "f2 ..## .#.. #### .#.. .#.. .#.. .#..",
            "g4 .### #..# #..# #..# .### ...# ###.",
            "h2 #... #... ###. #..# #..# #..# #..#",
            "i2 # . # # # # #",
            "j2 ...# .... ...# ...# ...# ...# ...# #..# .##.",
            "k2 #... #... #..# #.#. ##.. #.#. #..#",
            "l2 #. #. #. #. #. #. .#",
            "m4 ##.#. #.#.# #.#.# #...# #...#",
            "n4 ###. #..# #..# #..# #..#",
            "o4 .##. #..# #..# #..# .##.",
            "p4 ###. #..# #..# #..# ###. #... #...",
            "q4 .### #..# #..# #..# .### ...# ...#",
            "r4 #.## ##.. #... #... #...",
            "s4 .### #... .##. ...# ###.",
            "t3 .#.. #### .#.. .#.. .#.. ..##",
            "u4 #..# #..# #..# #..# .###",
            "v4 #...# #...# #...# .#.#. ..#..",
            "w4 #...# #...# #.#.# #.#.# .####",
            "x4 #..# #..# .##. #..# #..#",
            "y4 #..# #..# #..# #..# .### ...# ###.",
            "z4 #### ...# .##. #... ####",
            "02 .###. #...# #..## #.#.# ##..# #...# .###.",
            "12 ..#.. .##.. ..#.. ..#.. ..#.. ..#.. #####",
            "22 .###. #...# ....# ..##. .#... #...# #####",
            "32 .###. #...# ....# ..##. ....# #...# .###.",
            "42 ...## ..#.# .#..# #...# ##### ....# ....#",
            "52 ##### #.... ####. ....# ....# #...# .###.",
            "62 ..##. .#... #.... ####. #...# #...# .###.",
            "72 ##### #...# ....# ...#. ..#.. ..#.. ..#..",
            "82 .###. #...# #...# .###. #...# #...# .###.",
            "92 .###. #...# #...# .#### ....# ...#. .##..",
            "%2 ##..# ##..# ...#. ..#.. .#... #..## #..##",
            "-5 #####",
            ".8 #",
            ",8 # #",
        };

        private static readonly Dictionary<char, string[]> glyyfid = Loo();

        private static Dictionary<char, string[]> Loo()
        {
            var d = new Dictionary<char, string[]>();
            foreach (var e in Andmed)
            {
                // Substring(3) skips the character, the start-row digit and the space.
                var read = e.Substring(3).Split(' ');
                d[e[0]] = Paiguta(read, e[1] - '0', read[0].Length);
            }
            // The space is three blank columns, used for unknown characters too.
            d[' '] = Paiguta(new string[0], 0, 3);
            // täpitähed: alus + märk
            d['Ä'] = Margiga(d['A'], 0, ".#.#.");
            d['Ö'] = Margiga(d['O'], 0, ".#.#.");
            d['Ü'] = Margiga(d['U'], 0, ".#.#.");
            d['ä'] = Margiga(d['a'], 2, "#..#");
            d['ö'] = Margiga(d['o'], 2, "#..#");
            d['ü'] = Margiga(d['u'], 2, "#..#");
            // The õ mark takes two rows, 1 and 2.
            d['õ'] = Margiga(d['o'], 1, ".#.#", "#.#.");
            return d;
        }

        private static string[] Paiguta(string[] read, int yla, int laius)
        {
            // Every glyph is exactly 11 rows, all the same width; Kirjuta relies on this when it
            // indexes rows.
            var r = new string[Korgus];
            for (int i = 0; i < Korgus; i++)
                r[i] = i >= yla && i - yla < read.Length ? read[i - yla].PadRight(laius, '.') : new string('.', laius);
            return r;
        }

        private static string[] Margiga(string[] alus, int rida, params string[] mark)
        {
            // Cloned so the base letter's rows stay unchanged.
            var r = (string[])alus.Clone();
            for (int i = 0; i < mark.Length; i++) r[rida + i] = mark[i];
            return r;
        }

        private static string[] Glyyf(char c)
        {
            string[] g;
            return glyyfid.TryGetValue(c, out g) ? g : glyyfid[' '];
        }

        /// <summary>Teksti laius pikslites (glüüfide vahel 1 piksel).</summary>
        public static float Laius(string tekst, int skaala)
        {
            if (string.IsNullOrEmpty(tekst)) return 0;
            // Adds a 1-pixel gap between glyphs. For example, "AB" is 5 + 1 + 5 = 11 columns,
            // times skaala.
            int w = tekst.Length - 1;
            foreach (char c in tekst) w += Glyyf(c)[0].Length;
            return w * skaala;
        }

        /// <summary>Joonistab teksti; vari nihkega alla-paremale, reaVarv(rida) asendab värvi.</summary>
        public static void Joonista(Graphics g, string tekst, float x, float y, int skaala, Color color,
            Color? vari = null, Func<int, Color> reaVarv = null, float variNihe = -1)
        {
            if (string.IsNullOrEmpty(tekst)) return;
            // Rounded to whole pixels so the blocks line up with the device grid.
            x = (float)Math.Round(x);
            y = (float)Math.Round(y);
            if (vari != null)
            {
                // By default the shadow sits one scaled pixel down and right. It is drawn first so
                // the text covers it.
                float n = variNihe < 0 ? skaala : variNihe;
                Kirjuta(g, tekst, x + n, y + n, skaala, r => vari.Value);
            }
            Kirjuta(g, tekst, x, y, skaala, reaVarv ?? (r => color));
        }

        /// <summary>Nagu Joonista, aga x on teksti keskkoht.</summary>
        public static void Keskel(Graphics g, string tekst, float x, float y, int skaala, Color color,
            Color? vari = null, Func<int, Color> reaVarv = null, float variNihe = -1)
        {
            Joonista(g, tekst, x - Laius(tekst, skaala) / 2f, y, skaala, color, vari, reaVarv, variNihe);
        }

        private static void Kirjuta(Graphics g, string tekst, float x, float y, int s, Func<int, Color> varv)
        {
            // One brush per row lets reaVarv colour rows differently.
            for (int r = 0; r < Korgus; r++)
                using (var b = new SolidBrush(varv(r)))
                {
                    float cx = x;
                    foreach (char c in tekst)
                    {
                        var rida = Glyyf(c)[r];
                        // ühes reas kõrvuti pikslid ühe ristkülikuna
                        for (int i = 0; i < rida.Length; i++)
                        {
                            if (rida[i] != '#') continue;
                            int j = i;
                            while (j < rida.Length && rida[j] == '#') j++;
                            // Adjacent pixels in a row are filled as a single rectangle.
                            g.FillRectangle(b, cx + i * s, y + r * s, (j - i) * s, s);
                            i = j;
                        }
                        // Advances by width plus a one-column gap, matching Laius.
                        cx += (rida.Length + 1) * s;
                    }
                }
        }
    }
}
