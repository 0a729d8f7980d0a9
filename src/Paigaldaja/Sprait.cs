/*
 * Turns palette-letter grids into pixel sprites and paints them with GDI+. Each Sprait maps its
 * row strings through a palette into a colour grid once. Joonista then fills each horizontal run
 * of one colour as a single rectangle, at any scale and opacity. Skaleeritud renders a sprite once
 * per integer scale into a bitmap made by Spraidid.Loo and keeps it in a per-sprite cache.
 * Spraidid holds the shared palette and the fixed sprites, which are built as static fields the
 * first time the class is used.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace Jaldarel.Paigaldaja
{
    /// <summary>Väike piksli-pilt paleti-ruudustikust ('.' = läbipaistev).</summary>
    internal sealed class Sprait
    {
        public readonly int W, H;
        /// <summary>
        /// Colour grid indexed [x, y]. Cells never assigned stay default(Color), whose alpha is 0,
        /// so Joonista skips them; this covers '.' cells and the padding to the right of rows
        /// shorter than W.
        /// </summary>
        private readonly Color[,] p;
        /// <summary>
        /// Bitmaps keyed by integer scale. The cache owns them and returns the same instance on
        /// every call for that scale, so callers must not dispose them.
        /// </summary>
        private readonly Dictionary<int, Bitmap> vahemalu = new Dictionary<int, Bitmap>();

        public Sprait(Dictionary<char, Color> palett, params string[] read)
        {
            // An empty string makes a fully transparent row, which is how some sprites below get
            // blank rows at the top. Every letter other than '.' must be a palette key, or the
            // indexer throws KeyNotFoundException.
            H = read.Length;
            foreach (var r in read) W = Math.Max(W, r.Length);
            p = new Color[W, H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < read[y].Length; x++)
                    if (read[y][x] != '.') p[x, y] = palett[read[y][x]];
        }

        /// <summary>
        /// Cell (i, j) lands at (x + i*skaala, y + j*skaala). The alfa value is clamped to 0..1 and
        /// multiplies each cell's own alpha, so 0.5 on an opaque cell gives alpha 127.
        /// </summary>
        public void Joonista(Graphics g, float x, float y, float skaala, float alfa = 1)
        {
            for (int j = 0; j < H; j++)
                for (int i = 0; i < W; i++)
                {
                    var c = p[i, j];
                    if (c.A == 0) continue;
                    // sama värvi jada ühe ristkülikuna
                    int k = i;
                    while (k + 1 < W && p[k + 1, j] == c) k++;
                    using (var b = new SolidBrush(Color.FromArgb((int)(c.A * Math.Max(0, Math.Min(1, alfa))), c)))
                        g.FillRectangle(b, x + i * skaala, y + j * skaala, (k - i + 1) * skaala, skaala);
                    // Jumping i to the run's end lets the loop's i++ start at the next colour. For
                    // example, the row "kbbbk" gives three fills: k, bbb and k.
                    i = k;
                }
        }

        /// <summary>Täisarvu-skaalaga eelrenderdatud pilt (vahemälus).</summary>
        public Bitmap Skaleeritud(int skaala)
        {
            Bitmap b;
            // The first request for a scale paints the whole sprite at full opacity from (0, 0)
            // into a W*skaala by H*skaala bitmap, and later requests reuse it. For example, a
            // 16x16 sprite at scale 3 yields a 48x48 bitmap.
            if (!vahemalu.TryGetValue(skaala, out b))
                vahemalu[skaala] = b = Spraidid.Loo(W * skaala, H * skaala, g => Joonista(g, 0, 0, skaala));
            return b;
        }
    }

    internal static class Spraidid
    {
        /// <summary>
        /// Every letter used in the rows below must appear here. Static initializers run in text
        /// order, so this must stay above the first S(...) call, or the sprites would be built with
        /// a null palette.
        /// </summary>
        private static readonly Dictionary<char, Color> Palett = new Dictionary<char, Color>
        {
            ['k'] = Varv.Serv, ['w'] = Color.White, ['a'] = Varv.Hex("DCDCDC"),
            ['L'] = Varv.Hex("B4B4B4"), ['s'] = Varv.Hex("8A8A8A"), ['S'] = Varv.Hex("5E5E5E"),
            ['g'] = Varv.Muru, ['l'] = Varv.MuruHele, ['G'] = Varv.MuruTume,
            ['d'] = Varv.Muld, ['D'] = Varv.Hex("5E3E22"),
            ['b'] = Varv.Hex("B8844A"), ['B'] = Varv.Hex("6B4423"),
            ['y'] = Varv.Kuld, ['Y'] = Varv.KuldHele, ['o'] = Varv.KuldVari,
            ['r'] = Varv.Punane, ['R'] = Varv.PunaneTume,
            ['c'] = Varv.Tsyaan, ['C'] = Varv.Hex("2A9E98"),
        };

        private static Sprait S(params string[] read) => new Sprait(Palett, read);

        /// <summary>
        /// Returns a new transparent 32-bit ARGB bitmap that the caller owns; the Graphics is
        /// disposed before returning. No smoothing plus a half-pixel offset makes a rectangle that
        /// starts on a whole pixel cover exactly whole pixels, so scaled cells stay hard-edged.
        /// </summary>
        public static Bitmap Loo(int w, int h, Action<Graphics> joonista)
        {
            var b = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(b))
            {
                g.SmoothingMode = SmoothingMode.None;
                g.PixelOffsetMode = PixelOffsetMode.Half;
                joonista(g);
            }
            return b;
        }

        /// <summary>
        /// 16x16 with no '.' cells, so every pixel is opaque.
        /// </summary>
        public static readonly Sprait Muruplokk = S(
            "lgglgggglggglggg", "ggggglggggggglgg", "gGgggggGgglggggg", "GdGgGgGdGgGgdGgG",
            "ddGdGdddDdGddGdd", "dDddddDddddDdddd", "ddddDdddddddddDd", "dddddddDddDddddd",
            "dDdddddddddddDdd", "ddddDddDdddddddd", "ddDddddddddDdddd", "dddddddDdddddDdd",
            "dDdddDdddDdddddd", "ddddddddddddDddd", "ddDdddDdddDddddD", "dddddddddddddddd");

        public static readonly Sprait Maak = S(
            "sssLssssssSssssL", "sSssssLsssssssss", "sssyysssssssSsss", "ssyYyossLsssssss",
            "sssyoosssssyysss", "sLsssssssSyYyoss", "sssssSssssyoossS", "ssssssssssssssss",
            "sSssyysssLssssss", "sssyYyossssssSss", "ssssyoosssssyyss", "sLsssssSsssyYyos",
            "sssssssssssoyoss", "ssyyssLsssssssss", "syYyossssSsssssL", "ssoossssssssssss");

        public static readonly Sprait Kirka = S(
            "...kkkkkkk......", "..kccccccckk....", "...kkCCCCCcck...", ".....kkkkkCcck..",
            "..........kCcck.", ".........kbBcck.", "........kbBkcck.", ".......kbBkkcck.",
            "......kbBk.kCck.", ".....kbBk...kCk.", "....kbBk.....k..", "...kbBk.........",
            "..kbBk..........", ".kbBk...........", "kbBk............", ".kk.............");

        /// <summary>
        /// 10x10. MyntLinnuke below keeps the same outline and differs only in its G cells.
        /// </summary>
        public static readonly Sprait Mynt = S(
            "..oooooo..", ".oYYyyyyo.", "oYYyyyyyyo", "oYyyooyyyo", "oyyoyyoyyo",
            "oyyoyyoyyo", "oyyyooyyyo", "oyyyyyyyoo", ".oyyyyyoo.", "..oooooo..");

        public static readonly Sprait MyntLinnuke = S(
            "..oooooo..", ".oYYyyyyo.", "oYYyyyyyGo", "oYyyyyyGGo", "oyGyyyGGyo",
            "oyGGyGGyyo", "oyyGGGyyyo", "oyyyGyyyoo", ".oyyyyyoo.", "..oooooo..");

        public static readonly Sprait Tass = S(
            "....s...s.......", ".....s...s......", "....s...s.......", ".....s...s......",
            "................", "..kkkkkkkkkk....", "..kBBBBBBBBk....", "..kwwwwwwwwkkk..",
            "..kwwwwwwwwk..k.", "..krrrrrrrrk..k.", "..kwwwwwwwwk..k.", "..kwwwwwwwwkkk..",
            "...kwwwwwwk.....", "....kkkkkk......", ".kkkkkkkkkkkkk..");

        /// <summary>
        /// The three empty leading rows keep this sprite 14 rows tall, with its drawn part pushed
        /// down three cells. Kast and Silt below each use one such row.
        /// </summary>
        public static readonly Sprait Alasi = S(
            "", "", "", "kkkkkkkkkkkkkkkk", "kLLLLLLLLLLLLLLk", "ksssssssssssssSk",
            ".kkkSssssssSkkk.", "....kSssssSk....", "....kSssssSk....", "...kkSssssSkk...",
            "..kSssssssssSk..", "..kSssssssssSk..", "..kSSSSSSSSSSk..", "..kkkkkkkkkkkk..");

        public static readonly Sprait Kast = S(
            "", ".kkkkkkkkkkkkkk.", ".kbbbbbbbbbbbbk.", ".kbbbbbbbbbbbbk.", ".kbbbbbbbbbbbbk.",
            ".kBBBBBBBBBBBBk.", ".kkkkkkaakkkkkk.", ".kbbbbbaabbbbbk.", ".kbbbbbkkbbbbbk.",
            ".kbbbbbbbbbbbbk.", ".kbbbbbbbbbbbbk.", ".kbbbbbbbbbbbbk.", ".kbbbbbbbbbbbbk.",
            ".kBBBBBBBBBBBBk.", ".kkkkkkkkkkkkkk.");

        public static readonly Sprait Silt = S(
            "", "kkkkkkkkkkkkkkkk", "kbbbbbbbbbbbbbbk", "kbBBBBbBBBBBbbbk", "kbbbbbbbbbbbbbbk",
            "kbBBBbBBBBBBBbbk", "kbbbbbbbbbbbbbbk", "kbBBBBBBbBBBbbbk", "kbbbbbbbbbbbbbbk",
            "kkkkkkkkkkkkkkkk", "......kBBk......", "......kbBk......", "......kbBk......",
            "......kbBk......", "......kbBk......", "......kkkk......");

        public static readonly Sprait Mangi = S(
            ".kkkkkkkkkkkkkk.", "kllllllllllllllk", "klggggggggggggGk", "klggggwgggggggGk",
            "klggggwwggggggGk", "klggggwwwgggggGk", "klggggwwwwggggGk", "klggggwwwwwgggGk",
            "klggggwwwwggggGk", "klggggwwwgggggGk", "klggggwwggggggGk", "klggggwgggggggGk",
            "kGGGGGGGGGGGGGGk", ".kkkkkkkkkkkkkk.");

        public static readonly Sprait Rist = S(
            "rr...rr", "rrr.rrr", ".rrrrr.", "..rrr..", ".rrrrr.", "rrr.rrr", "rr...rr");

        public static readonly Sprait Creeper = S(
            "gGgglggG", "lkkggkkg", "gkkGgkkg", "ggGkkgGl", "gGkkkkgg", "gGkkkkGg", "lgkggkgg", "ggGglggG");

        public static readonly Sprait NoolYles = S(
            "...kk...", "..kllk..", ".klggGk.", "klggggGk", "kkkggkkk", "..kggk..", "..kggk..", "..kkkk..");

        /// <summary>
        /// 4 wide by 10 tall. The '....' row is a transparent gap inside it.
        /// </summary>
        public static readonly Sprait Hyyumark = S(
            "kkkk", "kyyk", "kyyk", "kyyk", "kyyk", "kkkk", "....", "kkkk", "kyyk", "kkkk");

        /// <summary>
        /// 9 wide by 13 tall, with its first drawn cell at the top-left corner, so drawing at (x,
        /// y) places that cell exactly at (x, y).
        /// </summary>
        public static readonly Sprait Kursor = S(
            "k........", "kk.......", "kwk......", "kwwk.....", "kwwwk....", "kwwwwk...", "kwwwwwk..",
            "kwwwwwwk.", "kwwwwkkkk", "kwwkwwk..", "kwk.kwwk.", "kk...kwwk", "......kk.");
    }
}
