/*
 * Renders and animates a 960×600 pixel-art installer scene: a cached sky and ground strip,
 * drifting clouds, then one of five screens chosen by Ekraan, with particles painted last on top.
 * The host calls Uuenda with each frame's elapsed seconds, which advances the shared clock T,
 * eases hover lifts and the displayed progress toward their targets, and moves leaves and
 * particles, then calls Joonista to paint that state. Vaheta switches screens, clears per-screen
 * state and restarts the screen clock that Aeg measures. Tabamus maps a pointer position to a hit
 * ID ("kerge", "taeis", "nupp", "chip") using the same static rectangles the drawing code uses,
 * and the host's Hover value is compared against those IDs.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using Jaldarel.Core;

namespace Jaldarel.Paigaldaja
{
    /// <summary>
    /// Kogu akna piksli-sisu: taust, ekraanid, osakesed ja tabamine.
    /// </summary>
    internal sealed class Lava
    {
        /// <summary>
        /// Canvas size in pixels; the background bitmap, the confetti spawn width and the particle
        /// cull line below the canvas all use it.
        /// </summary>
        public const int W = 960, H = 600;
        /// <summary>
        /// Base radius of the Valmis chip. Tabamus tests against this unscaled radius, while Chip
        /// draws the disc up to 4% larger as nuppHover rises.
        /// </summary>
        public const float ChipR = 70f;

        /// <summary>
        /// Vaheta sets this together with EkraaniAlgus and clears the particles; assigning it
        /// directly leaves those untouched.
        /// </summary>
        public Ekraan Ekraan;
        /// <summary>Ekraani algushetk (sekundites).</summary>
        public double EkraaniAlgus;

        /// <summary>
        /// Valitud holds "kerge" or "taeis"; it picks which card glows and adds 6 px to that card's
        /// lift target in Uuenda.
        /// </summary>
        public string Valitud = "kerge", Soovitatud = "kerge";
        /// <summary>
        /// Shown on the Valik screen as 56 px tiles in one centred row spaced 64 px apart; an empty
        /// list draws nothing.
        /// </summary>
        public List<Probleem> Hoiatused = new List<Probleem>();

        /// <summary>
        /// Picks the window mock-up on the Oota screen; any value other than Mang and
        /// AmetlikKaivitaja falls back to KaivitajaAken.
        /// </summary>
        public OotaPohjus Pohjus;
        /// <summary>
        /// Cast to int it is the active index into SammuIkoonid on the Too screen: earlier icons
        /// get a check mark, later ones are drawn dimmed.
        /// </summary>
        public Samm Samm;
        /// <summary>
        /// The bar and the flying-coin target do not read this directly; they follow naidatudOsa,
        /// which Uuenda eases toward it.
        /// </summary>
        public double Osa;                 // 0..1 (tegelik)
        private double naidatudOsa;         // 0..1 (silutud, siin)

        /// <summary>
        /// Error code for the Viga screen: "internet", "tlauncher" and "32-bit" get their own art,
        /// other codes go through VeaIkoon, and unknown ones draw the fallback sprite.
        /// </summary>
        public string VigaKood = "";
        public PointF Hiir = new PointF(-1f, -1f); // -1,-1 = pole aknas
        public bool HiirAll;
        /// <summary>
        /// When set, Logo adds a red TEST badge to the right of the title.
        /// </summary>
        public bool Test;
        /// <summary>
        /// On Valik a locked button is drawn muted with spinning coins and Tabamus stops returning
        /// "nupp"; on Viga the flag is ignored for both hits and drawing.
        /// </summary>
        public bool NuppLukus;
        public string Hover;                // nupp-ID hiire all, või null
        /// <summary>
        /// Eased animation values: card lifts in pixels (target 0..14) and a 0..1 hover factor that
        /// KuldNupp and Chip share.
        /// </summary>
        private float tousKerge, tousTaeis, nuppHover;
        /// <summary>
        /// Only ever increased by Uuenda; screen-relative time comes from Aeg, which subtracts
        /// EkraaniAlgus.
        /// </summary>
        public double T;                    // pideva kella aeg (sekundites)
        /// <summary>
        /// Time of the pending pickaxe impact. The start value -10 fails the &gt; 0 check in
        /// Uuenda, and in Too it puts T far past it, so the ore does not shake before the first
        /// swing.
        /// </summary>
        private double viimaneLook = -10;
        /// <summary>
        /// Crack stage 0..9 drawn by Pragu; each impact raises it, it wraps to 0 after 9, and
        /// Vaheta resets it.
        /// </summary>
        private int pragu;
        /// <summary>
        /// Start time of the next 0.7 s swing; starting at 0 makes the first swing begin on the
        /// first Too frame.
        /// </summary>
        private double jargmineLook;
        /// <summary>
        /// Coins, stone chips and confetti; Uuenda moves and removes them, Osakesed draws them.
        /// </summary>
        private readonly List<Osake> osakesed = new List<Osake>();
        /// <summary>
        /// Fixed seed 42 makes leaf positions, particle velocities and confetti repeat across runs
        /// for the same frame timings.
        /// </summary>
        private readonly Random rnd = new Random(42);
        /// <summary>
        /// Leaf positions in 88×51 scene cells; TaeisAnimatsioon multiplies them by 4 to place them
        /// on the card picture.
        /// </summary>
        private readonly List<PointF> lehed = new List<PointF>();

        /// <summary>
        /// Built once in the constructor so the banded gradient and the per-pixel ground loop do
        /// not run every frame.
        /// </summary>
        private readonly Bitmap taust, maa;
        private readonly Bitmap stKerge, stTaeis;

        /// <summary>
        /// Resting card bounds shared by Kaart and Tabamus; the hit area ignores the hover lift and
        /// stays at this rectangle.
        /// </summary>
        public static readonly RectangleF KaartKerge = new RectangleF(80, 104, 380, 278);
        public static readonly RectangleF KaartTaeis = new RectangleF(500, 104, 380, 278);

        /// <summary>
        /// Builds the cached bitmaps, the two landscape pictures and 14 leaves. The drawing
        /// callbacks are handed to Spraidid.Loo along with the bitmap size.
        /// </summary>
        public Lava()
        {
            taust = Spraidid.Loo(W, H, TaustJoonista);
            maa = Spraidid.Loo(240, 14, MaaJoonista);
            stKerge = Maastik.Kerge();
            stTaeis = Maastik.Taeis();

            // Leaves start anywhere inside the 88×51 cell area so they are already spread out on
            // the first frame instead of falling as one row.
            for (int i = 0; i < 14; i++) lehed.Add(new PointF((float)rnd.NextDouble() * 88f, (float)rnd.NextDouble() * 51f));
        }

        /// <summary>
        /// Restarting EkraaniAlgus makes Aeg-based loops (the Oota cursor, the Esimene steps) begin
        /// at phase zero, and clearing the particles stops coins or confetti carrying over to the
        /// new screen.
        /// </summary>
        public void Vaheta(Ekraan e)
        {
            Ekraan = e;
            EkraaniAlgus = T;
            osakesed.Clear();
            pragu = 0;
            // Valmis opens with 60 confetti pieces spread up to 400 px above the top, so they
            // arrive staggered rather than as a single line.
            if (e == Ekraan.Valmis) for (int i = 0; i < 60; i++) LisaKonfetti(true);
        }

        /// <summary>Aeg praeguse ekraani algusest.</summary>
        private double Aeg => T - EkraaniAlgus;

        /// <summary>
        /// Returns the hit ID at p for the current screen, or null. On Valik the cards are tested
        /// before the button, so a point inside both would count as a card; Oota and Too have no
        /// hit areas.
        /// </summary>
        public string Tabamus(PointF p)
        {
            switch (Ekraan)
            {
                case Ekraan.Valik:
                    if (KaartKerge.Contains(p)) return "kerge";
                    if (KaartTaeis.Contains(p)) return "taeis";
                    if (NuppRect.Contains(p) && !NuppLukus) return "nupp";
                    break;
                case Ekraan.Viga:
                    if (NuppRect.Contains(p)) return "nupp";
                    break;
                case Ekraan.Valmis:
                    // Circle test on squared distance: a point 60 px right of and 30 px below
                    // ChipKese gives 3600 + 900 = 4500, which is ≤ 4900, so it is a hit.
                    float dx = p.X - ChipKese.X, dy = p.Y - ChipKese.Y;
                    if (dx * dx + dy * dy <= ChipR * ChipR) return "chip";
                    break;
            }
            return null;
        }

        // ============== uuendamine ==============

        public void Uuenda(double dt)
        {
            // Advancing T here is what drives every time-based effect in the drawing methods.
            T += dt;
            // Blend factor for an exponential ease at rate 12 per second, capped at 1 so a long
            // frame snaps to the target instead of overshooting; at 60 fps dt ≈ 0.0167 gives k ≈
            // 0.2.
            float k = (float)Math.Min(1, dt * 12);
            // Target lift is 8 px for hover plus 6 px for selection, so a hovered, selected card
            // settles at 14 px.
            tousKerge += ((Hover == "kerge" ? 8f : 0f) + (Valitud == "kerge" ? 6f : 0f) - tousKerge) * k;
            tousTaeis += ((Hover == "taeis" ? 8f : 0f) + (Valitud == "taeis" ? 6f : 0f) - tousTaeis) * k;
            // The rectangular button and the round chip share one hover factor because they never
            // appear on the same screen.
            nuppHover += ((Hover == "nupp" || Hover == "chip" ? 1f : 0f) - nuppHover) * k;
            // Slower ease (rate 3 per second) so jumps in Osa glide: a step from 0 to 0.5 moves
            // the display by about 0.025 on a 60 fps frame.
            naidatudOsa += (Osa - naidatudOsa) * Math.Min(1, dt * 3);

            // langevad lehed
            for (int i = 0; i < lehed.Count; i++)
            {
                // PointF is a struct, so the copy is changed and then written back into the list
                // at the end of the loop.
                var l = lehed[i];
                l.Y += (float)(dt * 4.5);
                l.X += (float)(Math.Sin(T * 1.7 + i) * dt * 3);
                // A leaf that passes the 51-cell bottom restarts just above the top at a new
                // random column.
                if (l.Y > 51f)
                {
                    l.Y = -2f;
                    l.X = (float)rnd.NextDouble() * 88f;
                }
                lehed[i] = l;
            }

            // kirka löögid ja mündid/killud
            if (Ekraan == Ekraan.Too)
            {
                // A swing cycle lasts 0.7 s, and its impact is scheduled 0.28 s after the cycle
                // starts.
                if (T >= jargmineLook)
                {
                    jargmineLook = T + 0.7;
                    viimaneLook = T + 0.28;
                }
                // True only on the first frame whose T reaches viimaneLook, because on any later
                // frame T − viimaneLook is already at least that frame's dt, so each impact fires
                // once.
                if (viimaneLook > 0 && T >= viimaneLook && T - viimaneLook < dt)
                {
                    // Each impact spawns 3 coins (Liik 0) that later fly to the bar and 5 stone
                    // chips (Liik 2), each chip gold with one-in-three odds.
                    pragu = (pragu + 1) % 10;
                    for (int i = 0; i < 3; i++)
                        osakesed.Add(new Osake
                        {
                            Liik = 0,
                            X = 548f,
                            Y = 214f,
                            VX = (float)(rnd.NextDouble() * 240 - 60),
                            VY = (float)(-260 - rnd.NextDouble() * 160),
                            Elu = 0f,
                            Lendab = true,
                        });
                    for (int i = 0; i < 5; i++)
                        osakesed.Add(new Osake
                        {
                            Liik = 2,
                            X = 546f,
                            Y = 216f,
                            VX = (float)(rnd.NextDouble() * 260 - 40),
                            VY = (float)(-rnd.NextDouble() * 220),
                            Varv = rnd.Next(3) == 0 ? Varv.Kuld : Varv.Kivi,
                        });
                }
            }

            // A chance of dt·6 per frame yields about six new confetti pieces per second, whatever
            // the frame rate.
            if (Ekraan == Ekraan.Valmis && rnd.NextDouble() < dt * 6) LisaKonfetti(false);

            // lendavate müntide siht: edenemisriba ots
            float sihtX = 180f + (float)(600 * naidatudOsa);
            // Iterates backwards so RemoveAt does not skip the item that slides into the freed
            // index.
            for (int i = osakesed.Count - 1; i >= 0; i--)
            {
                var o = osakesed[i];
                o.Elu += (float)dt;
                // For the first 0.45 s a flying coin falls under gravity like the others; after
                // that a damped spring (stiffness 9, damping 2.5) steers it to the target, and it
                // is removed once it is within 14 px on both axes.
                if (o.Lendab && o.Elu > 0.45f)
                {
                    float sx = sihtX, sy = 382f;
                    o.VX += ((sx - o.X) * 9f - o.VX * 2.5f) * (float)dt;
                    o.VY += ((sy - o.Y) * 9f - o.VY * 2.5f) * (float)dt;
                    if (Math.Abs(o.X - sx) < 14f && Math.Abs(o.Y - sy) < 14f)
                    {
                        osakesed.RemoveAt(i);
                        continue;
                    }
                }
                else o.VY += 700f * (float)dt;
                // Confetti strips fall no faster than 160 px/s and sway sideways on a sine of age
                // and phase instead of keeping any horizontal velocity.
                if (o.Liik == 1) { o.VY = Math.Min(o.VY, 160); o.VX = (float)Math.Sin(o.Elu * 3 + o.Pooramine) * 40f; }
                o.X += o.VX * (float)dt;
                o.Y += o.VY * (float)dt;
                o.Pooramine += (float)dt * 6f;
                // Anything 20 px below the canvas or older than 6 s is dropped, so particles that
                // never reach the target still go away.
                if (o.Y > H + 20 || o.Elu > 6) osakesed.RemoveAt(i);
            }
        }

        /// <summary>
        /// Adds one confetti piece at a random x across the width: about a third are flat spinning
        /// strips (Liik 1), and the rest get Liik 0, which Osakesed draws as a spinning coin. With
        /// algus the start height is spread over 400 px above the top, otherwise it starts 20 px
        /// above.
        /// </summary>
        private void LisaKonfetti(bool algus)
        {
            var varv = new[] { Varv.Kuld, Varv.Punane, Varv.Tsyaan, Varv.Lilla, Varv.Muru, Varv.KuldHele };
            osakesed.Add(new Osake
            {
                Liik = rnd.Next(3) == 0 ? 1 : 0,
                X = (float)rnd.NextDouble() * W,
                Y = algus ? -(float)rnd.NextDouble() * 400 : -20,
                VY = 60 + (float)rnd.NextDouble() * 80,
                Pooramine = (float)rnd.NextDouble() * 6,
                Varv = varv[rnd.Next(varv.Length)],
            });
        }

        // ============== joonistamine ==============
        public void Joonista(Graphics g)
        {
            // Nearest-neighbour sampling with half-pixel offset keeps the scaled pixel-art bitmaps
            // crisp, with no blending between texels.
            g.SmoothingMode = SmoothingMode.None;
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.Half;

            // Layer order matters: cached sky, clouds, then the ground strip stretched from 240×14
            // to the full width at 56 px tall, then screen art over them.
            g.DrawImageUnscaled(taust, 0, 0);
            Pilved(g);
            // rohumaa
            g.DrawImage(maa, new Rectangle(0, 544, W, 56), new Rectangle(0, 0, maa.Width, maa.Height), GraphicsUnit.Pixel);

            switch (Ekraan)
            {
                case Ekraan.Valik: Valik(g); break;
                case Ekraan.Oota: Oota(g); break;
                case Ekraan.Too: Too(g); break;
                case Ekraan.Viga: Viga(g); break;
                case Ekraan.Valmis: Valmis(g); break;
            }

            // Particles are drawn after the screen so coins and confetti stay in front of all
            // screen art.
            Osakesed(g);
        }

        /// <summary>Eelarvutatud taust: ülevalt-alla gradient ja päike.</summary>
        private static void TaustJoonista(Graphics g)
        {
            // Gradient in 8 px bands: the first 60% of the height blends a→b, the rest b→c; for
            // example y 480 gives t 0.8, which blends b→c at 0.5.
            Color a = Varv.Hex("4FA8EE"), b = Varv.Hex("8FD0FF"), c = Varv.Hex("C4EAFF");
            const int sk = 8;
            for (int y = 0; y < H; y += sk)
            {
                double t = (double)y / H;
                Color col = t < 0.6 ? Varv.Sega(a, b, t / 0.6) : Varv.Sega(b, c, (t - 0.6) / 0.4);
                Joon.Rect(g, col, 0, y, W, sk);
            }
            // päike koos kumaga
            for (int i = 5; i >= 1; i--)
                Joon.Rect(g, Varv.Alfa(Varv.Hex("FFE45C"), 22), 836 - i * 10, 28 - i * 10, 64 + i * 20, 64 + i * 20);
            Joon.Rect(g, Varv.Hex("FFF3A0"), 836, 28, 64, 64);
            Joon.Rect(g, Varv.Hex("FFE45C"), 846, 38, 44, 44);
        }

        /// <summary>
        /// Draws the 240×14 ground tile once; its own Random(9) makes the texture the same on every
        /// run and leaves the shared rnd sequence alone.
        /// </summary>
        private void MaaJoonista(Graphics g)
        {
            // ülemistes ridades rohi, selle all muld
            var rnd = new Random(9);
            int L = 240, H2 = 14;
            for (int x = 0; x < L; x++)
                for (int y = 0; y < H2; y++)
                {
                    // Grass depth is 2 to 4 rows: +1 on every odd 8-px column block and +1 on the
                    // fourth column of each block, so x 11 (block 1, 11 % 8 == 3) gets depth 4.
                    int rohuSygavus = 2 + ((x / 8) % 2 != 0 ? 1 : 0) + (x % 8 == 3 ? 1 : 0);
                    Color col;
                    // Above the depth is grass with random light specks, one row at the depth is a
                    // darker edge, and below it is soil with scattered dark and lighter specks.
                    if (y < rohuSygavus) col = rnd.Next(4) == 0 ? Varv.MuruHele : Varv.Muru;
                    else if (y == rohuSygavus) col = Varv.Hex("4A8F2E");
                    else col = rnd.Next(6) == 0 ? Varv.Hex("5E3E22") : rnd.Next(7) == 0 ? Varv.Hex("8B5A2B") : Varv.Muld;
                    Joon.Rect(g, col, x, y, 1, 1);
                }
        }

        /// <summary>
        /// Clouds scroll right at their own speed and wrap every 1220 px; the −220 shift makes each
        /// cloud leave the right edge completely before it comes back in from the left.
        /// </summary>
        private void Pilved(Graphics g)
        {
            // (y, laius, kiirus, nihe) — x = nihe + T*kiirus
            (float y, float laius, float kiirus, float nihe)[] pilved = {
                (150, 140, 9, 0), (250, 90, 6, 420), (80, 110, 7.5f, 760),
            };
            using (var b = new SolidBrush(Color.FromArgb(235, 255, 255, 255)))
                foreach (var c in pilved)
                {
                    float x = (float)((c.nihe + T * c.kiirus) % 1220) - 220;
                    // Snapping x to 4 px steps keeps the cloud motion on the same grid as the
                    // pixel art.
                    x = (float)Math.Round(x / 4f) * 4f;
                    g.FillRectangle(b, x, c.y, c.laius, 20);
                    g.FillRectangle(b, x + 22, c.y - 18, c.laius * 0.35f, 18);
                    g.FillRectangle(b, x + 22 + c.laius * 0.4f, c.y - 12, c.laius * 0.3f, 12);
                }
        }

        /// <summary>
        /// Draws the title one letter at a time, starting from a left edge computed from the whole
        /// word's width; each letter then advances by its own width plus s px.
        /// </summary>
        private void Logo(Graphics g, int s, float yTop, bool animeeri)
        {
            float x = W / 2f - Font.Laius("JALDAREL", s) / 2f;
            // kuldne gradient ülalt alla
            Func<int, Color> varv = row =>
            {
                double m = Math.Max(0, Math.Min(1, (row - 2) / 6.0));
                return m < .55 ? Varv.Sega(Varv.Hex("FFF0B0"), Varv.Kuld, m / .55)
                               : Varv.Sega(Varv.Kuld, Varv.Hex("F08A1C"), (m - .55) / .45);
            };
            for (int i = 0; i < "JALDAREL".Length; i++)
            {
                string t = "JALDAREL"[i].ToString();
                float k = 0;
                if (animeeri)
                {
                    // With animeeri each letter starts 0.045 s after the previous one, after a
                    // 0.15 s delay, and drops in over 0.7 s; letters whose start has not come are
                    // not drawn. The timing uses T, not Aeg, so the drop plays only while the
                    // clock is young, not again on a later return to Valik.
                    double q = (T - 0.15 - i * 0.045) / 0.7;
                    if (q < 0) continue;
                    if (q < 1)
                    {
                        // p = 1 + 2.4(q−1)³ + 1.4(q−1)² is 0 at q 0 and 1 at q 1 and rises above 1
                        // for q above about 0.42, so the letter starts 60 px up, dips slightly
                        // past its line and settles.
                        double p = 1 + 2.4 * Math.Pow(q - 1, 3) + 1.4 * Math.Pow(q - 1, 2);
                        k = (float)(-60 * (1 - p));
                    }
                }
                Font.Joonista(g, t, x, yTop + k, s, Color.White, Varv.KuldTume, varv, 4f);
                x += Font.Laius(t, s) + s;
            }
            // The badge sits 14 px right of the word's computed right edge, lowered by two letter
            // scales.
            if (Test)
            {
                float tx = W / 2f + Font.Laius("JALDAREL", s) / 2f + 14;
                Joon.Rect(g, Varv.Punane, tx, yTop + 2 * s, 64, 26);
                Font.Keskel(g, "TEST", tx + 32, yTop + 2 * s + 2, 2, Color.White);
            }
        }

        private void Valik(Graphics g)
        {
            Logo(g, 7, 6, true);
            Kaart(g, KaartKerge, stKerge, "Kerge", Valitud == "kerge", tousKerge, false);
            Kaart(g, KaartTaeis, stTaeis, "Täis", Valitud == "taeis", tousTaeis, true);

            if (Hoiatused.Count > 0)
            {
                // Row width is 64 px per tile minus the trailing 8 px gap: 3 warnings give 184 px
                // starting at x 388.
                float laius = Hoiatused.Count * 64 - 8;
                float x0 = W / 2f - laius / 2;
                for (int i = 0; i < Hoiatused.Count; i++)
                    HoiatusePilt(g, Hoiatused[i], x0 + i * 64, 396);
            }
            KuldNupp(g, "Edasi");
        }

        /// <summary>
        /// Draws the shared NuppRect button. While pressed and hovered it uses the pressed look and
        /// moves the label 3 px down; labels longer than 8 characters use scale 4 instead of 5 to
        /// fit.
        /// </summary>
        private void KuldNupp(Graphics g, string tekst)
        {
            bool d = HiirAll && Hover == "nupp";
            var r = NuppRect;
            // The locked look applies only on Valik, and it returns before any label is drawn.
            if (NuppLukus && Ekraan == Ekraan.Valik)
            {
                Joon.Rect(g, Color.FromArgb(50, 0, 0, 0), r.X + 6, r.Y + 8, r.Width, r.Height);
                Joon.KiviNupp(g, r, Varv.Hex("D9B868"), Varv.Hex("EAD39A"), Varv.Hex("A08440"), false, 4);
                // lukus nupul keerlevad mündid
                for (int i = 0; i < 3; i++)
                    MyntKeerlev(g, r.X + r.Width / 2 - 44 + i * 44, r.Y + r.Height / 2, 3, (float)Math.Abs(Math.Cos(T * 4 + i * 0.9)));
                return;
            }
            Joon.Rect(g, Color.FromArgb(70, 0, 0, 0), r.X + 6, r.Y + 8, r.Width, r.Height);
            // The face colour blends toward the lighter gold as nuppHover rises.
            var varv = Varv.Sega(Varv.Kuld, Varv.Hex("FFD266"), nuppHover);
            Joon.KiviNupp(g, r, varv, Varv.Hex("FFE29B"), Varv.KuldVari, d, 4);
            int skaala = tekst.Length > 8 ? 4 : 5;
            Font.Keskel(g, tekst, r.X + r.Width / 2, r.Y + r.Height / 2 - 5.5f * skaala + (d ? 3 : 0), skaala,
                Varv.Hex("3B2807"), Varv.Alfa(Varv.KuldHele, 200), null, 2);
        }

        /// <summary>
        /// Draws a card lifted by tous. The shadow adds tous back, so it stays at the resting
        /// position while the card rises above it.
        /// </summary>
        private void Kaart(Graphics g, RectangleF r0, Bitmap stseen, string silt, bool valitud, float tous, bool taeis)
        {
            var r = new RectangleF(r0.X, r0.Y - tous, r0.Width, r0.Height);
            // vari
            Joon.Rect(g, Color.FromArgb(60, 20, 30, 60), r.X + 8, r.Y + 14 + tous, r.Width, r.Height);
            if (valitud)
            {
                // Glow alpha swings between 40 and 200 and is divided by 4, 3 and 2 for the three
                // rings from outside in, so the outer ring is faintest.
                int kuma = (int)(120 + 80 * Math.Sin(T * 4));
                for (int i = 3; i >= 1; i--) Joon.Rect(g, Varv.Alfa(Varv.Kuld, kuma / (i + 1)), r.X - i * 5, r.Y - i * 5, r.Width + i * 10, r.Height + i * 10);
                Joon.Rect(g, Varv.KuldHele, r.X - 4, r.Y - 4, r.Width + 8, r.Height + 8);
            }
            Joon.Raam(g, r, 14);
            // maastik
            var pilt = new RectangleF(r.X + 14, r.Y + 14, 352, 204);
            g.DrawImage(stseen, pilt, new RectangleF(0, 0, stseen.Width, stseen.Height), GraphicsUnit.Pixel);
            // The graphics state is saved and the clip set to the 352×204 picture so the overlays
            // and the hardware badge cannot draw outside it; restoring also removes the clip.
            var seis = g.Save();
            g.SetClip(pilt);
            if (taeis) TaeisAnimatsioon(g, pilt);
            else KergeAnimatsioon(g, pilt);
            RiistvaraMark(g, new PointF(pilt.Right - 8, pilt.Bottom - 8), taeis);
            // Unselected cards get a dark translucent wash over the picture.
            if (!valitud)
                Joon.Rect(g, Color.FromArgb(90, 30, 30, 40), pilt.X, pilt.Y, pilt.Width, pilt.Height);
            g.Restore(seis);

            // silt
            var sildiala = new RectangleF(r.X + 14, pilt.Bottom, pilt.Width, r.Bottom - 14 - pilt.Bottom);
            Joon.Rect(g, Varv.MuldTume, sildiala.X, sildiala.Y, sildiala.Width, sildiala.Height);
            Font.Keskel(g, silt, sildiala.X + sildiala.Width / 2, sildiala.Y + sildiala.Height / 2 - 22 + 2, 4,
                valitud ? Varv.KuldHele : Color.White, Varv.Hex("2E2016"));

            // valitud-märk
            if (valitud)
            {
                // The check mark bobs 4 px at the card's top-right corner and sticks out above the
                // card.
                Spraidid.MyntLinnuke.Joonista(g, r.Right - 44, r.Y - 26 + (float)(Math.Sin(T * 3) * 4), 4);
            }
        }

        /// <summary>
        /// Works in the picture's 4 px cell grid: positions are computed in cells and multiplied by
        /// 4 relative to sc.
        /// </summary>
        private void TaeisAnimatsioon(Graphics g, RectangleF sc)
        {
            // päikesekiired
            using (var sh = new SolidBrush(Color.FromArgb((int)(26 + 14 * Math.Sin(T * 1.3)), 255, 243, 160)))
                for (int i = 0; i < 4; i++)
                {
                    // Each ray is a triangle from one fixed point in the sky to a 24 px stretch of
                    // the bottom edge, with alpha pulsing between 12 and 40.
                    var p = new[] { new PointF(sc.X + 256, sc.Y + 60), new PointF(sc.X + (20 + i * 12) * 4, sc.Bottom), new PointF(sc.X + (26 + i * 12) * 4, sc.Bottom) };
                    g.FillPolygon(sh, p);
                }
            // õhupall
            float pallX = sc.X + (float)(((T * 6) % 130) - 20) * 4, pallY = sc.Y + (float)(7 + Math.Sin(T * 1.1) * 1.2) * 4;
            pallX = (float)Math.Round(pallX / 4f) * 4f; pallY = (float)Math.Round(pallY / 4f) * 4f;
            for (int x = 0; x < 12; x++)
            {
                // Column heights 2, 4, 5…5, 4, 2 round the balloon's ends, and the column colour
                // alternates every two columns.
                int h = x == 0 || x == 11 ? 2 : x == 1 || x == 10 ? 4 : 5;
                Joon.Rect(g, x / 2 % 2 == 0 ? Varv.Punane : Color.White, pallX + x * 4, pallY + (5 - h) * 2, 4, h * 4);
            }
            Joon.Rect(g, Varv.Hex("6B4423"), pallX + 12, pallY + 24, 24, 8);
            Joon.Rect(g, Varv.Hex("2E2016"), pallX + 16, pallY + 20, 4, 4);
            Joon.Rect(g, Varv.Hex("2E2016"), pallX + 28, pallY + 20, 4, 4);
            // langevad lehed
            var varv = new[] { Varv.Hex("E8892B"), Varv.Hex("F2C94C"), Varv.Hex("D9602B") };
            for (int i = 0; i < lehed.Count; i++)
            {
                // Leaf positions are rounded to whole cells; even-indexed leaves get a second
                // square to the right.
                float x = (float)Math.Round(lehed[i].X) * 4 + sc.X, y = (float)Math.Round(lehed[i].Y) * 4 + sc.Y;
                Joon.Rect(g, varv[i % 3], x, y, 4, 4);
                if (i % 2 == 0) Joon.Rect(g, varv[(i + 1) % 3], x + 4, y, 4, 4);
            }
            // vee virvendus
            int d = (int)(T * 3) % 4;
            for (int i = 0; i < 6; i++)
                Joon.Rect(g, Color.FromArgb(200, 220, 240, 255), sc.X + (32 + i * 7 + d) * 4, sc.Y + (41 + i % 3) * 4, 8, 4);
        }

        /// <summary>
        /// Three mist bands move at 16, 20 and 24 px/s, wrap over the picture width plus 160, and
        /// start 120 px left, so each slides fully in and out.
        /// </summary>
        private void KergeAnimatsioon(Graphics g, RectangleF sc)
        {
            // udu-ribad
            using (var valg = new SolidBrush(Color.FromArgb(70, 255, 255, 255)))
                for (int i = 0; i < 3; i++)
                {
                    float x = (float)((T * (4 + i) * 4 + i * 130) % (sc.Width + 160)) - 120;
                    x = (float)Math.Round(x / 4f) * 4f;
                    g.FillRectangle(valg, sc.X + x, sc.Y + 104 + i * 16, 120, 12);
                }
        }

        /// <summary>Kaardi nurgas arvuti-märk: kerge puhul sülearvuti, täis puhul korpus vilkuvate tuledega.</summary>
        private void RiistvaraMark(Graphics g, PointF paremAll, bool taeis)
        {
            // Anchored by its bottom-right corner; two overlapping white rectangles form a plate
            // with notched corners.
            float w = 76, h = 60, x = paremAll.X - w, y = paremAll.Y - h;
            Joon.Rect(g, Color.FromArgb(230, 255, 255, 255), x, y, w, h);
            Joon.Rect(g, Color.FromArgb(230, 255, 255, 255), x + 4, y - 4, w - 8, h + 8);
            if (!taeis)
            {
                Joon.Rect(g, Varv.Serv, x + 14, y + 10, 48, 30);
                Joon.Rect(g, Varv.Hex("4FA8EE"), x + 18, y + 14, 40, 16);
                Joon.Rect(g, Varv.Muru, x + 18, y + 30, 40, 6);
                Joon.Rect(g, Varv.Serv, x + 8, y + 40, 60, 10);
                Joon.Rect(g, Varv.Nupp, x + 12, y + 42, 52, 4);
            }
            else
            {
                Joon.Rect(g, Varv.Serv, x + 22, y + 6, 34, 48);
                Joon.Rect(g, Varv.Paneel, x + 26, y + 10, 26, 40);
                Color[] tuled = { Varv.Punane, Varv.Kuld, Varv.Muru, Varv.Tsyaan, Varv.Lilla };
                // vilge steps six times a second; the two lamps show colours two apart in tuled
                // and the strip below shows the colour between them.
                int vilge = (int)(T * 6);
                for (int i = 0; i < 2; i++)
                {
                    var c = tuled[(vilge + i * 2) % tuled.Length];
                    Joon.Rect(g, c, x + 30, y + 14 + i * 18, 18, 14);
                    Joon.Rect(g, Varv.Paneel, x + 36, y + 18 + i * 18, 6, 6);
                }
                Joon.Rect(g, tuled[(vilge + 1) % tuled.Length], x + 26, y + 48, 26, 2);
            }
        }

        /// <summary>
        /// One 56 px warning tile. hype bobs the badge up to 3 px, phased by x so neighbouring
        /// tiles are out of step; problem values without a case draw the fallback sprite.
        /// </summary>
        private void HoiatusePilt(Graphics g, Probleem p, float x, float y)
        {
            Joon.Rect(g, Color.FromArgb(60, 20, 30, 60), x + 4, y + 6, 56, 56);
            Joon.Rect(g, Color.White, x, y, 56, 56);
            float hype = (float)Math.Abs(Math.Sin(T * 3 + x)) * -3;
            switch (p)
            {
                case Probleem.DraiverIntelVana:
                case Probleem.DraiverNvidiaVana:
                    Joon.Rect(g, Varv.MuruTume, x + 6, y + 30, 38, 16);
                    Joon.Rect(g, Varv.Paneel, x + 6, y + 24, 38, 12);
                    Joon.Rect(g, Varv.Kivi, x + 12, y + 26, 8, 8);
                    Joon.Rect(g, Varv.Kivi, x + 28, y + 26, 8, 8);
                    Joon.Rect(g, Varv.Kuld, x + 10, y + 46, 30, 4);
                    Spraidid.NoolYles.Joonista(g, x + 36, y + 4 + hype, 2.5f);
                    break;
                case Probleem.NorkArvuti:
                    Joon.Rect(g, Varv.MuruTume, x + 6, y + 24, 44, 16);
                    for (int i = 0; i < 4; i++)
                        Joon.Rect(g, Varv.Serv, x + 9 + i * 10, y + 27, 7, 8);
                    for (int i = 0; i < 10; i++)
                        Joon.Rect(g, Varv.Kuld, x + 7 + i * 4, y + 40, 2, 4);
                    Spraidid.Hyyumark.Joonista(g, x + 38, y + 2 + hype, 3);
                    break;
                case Probleem.VaheRuumi:
                    Joon.Rect(g, Varv.Serv, x + 8, y + 14, 34, 36);
                    Joon.Rect(g, Varv.Nupp, x + 10, y + 16, 30, 32);
                    Joon.Rect(g, Varv.Kivi, x + 16, y + 22, 18, 18);
                    Joon.Rect(g, Varv.Serv, x + 23, y + 29, 4, 4);
                    Spraidid.Hyyumark.Joonista(g, x + 38, y + 2 + hype, 3);
                    break;
                case Probleem.RtssVana:
                case Probleem.GpuTweak:
                    Joon.Rect(g, Varv.Serv, x + 6, y + 10, 40, 30);
                    Joon.Rect(g, Varv.Hex("4FA8EE"), x + 9, y + 13, 34, 24);
                    Font.Joonista(g, "60", x + 11, y + 11, 2, Varv.Kuld, Varv.Serv);
                    Joon.Rect(g, Varv.Serv, x + 22, y + 40, 8, 6);
                    Joon.Rect(g, Varv.Serv, x + 14, y + 46, 24, 4);
                    Spraidid.Rist.Joonista(g, x + 34, y + 26 + hype, 3);
                    break;
                default:
                    Spraidid.Creeper.Joonista(g, x + 8, y + 8, 5);
                    break;
            }
        }

        /// <summary>Ootamine: kursor liigub avatud akna sulgemisnupule ja klõpsab.</summary>
        private void Oota(Graphics g)
        {
            Logo(g, 5, 6, false);
            var aken = new RectangleF(270, 110, 420, 270);
            // A 2.4 s loop on Aeg: the cursor eases to the close button over the first 1.2 s, then
            // waits, and 1.4–1.8 s is the click.
            float faas = (float)(Aeg % 2.4);
            var xNupp = new RectangleF(aken.Right - 34, aken.Y + 6, 26, 20);
            bool klops = faas > 1.4f && faas < 1.8f;
            // Outside the click the close button blinks red once a second; during the click it
            // stays red.
            bool xPunane = klops || (int)(T * 2) % 2 == 0;
            switch (Pohjus)
            {
                case OotaPohjus.Mang: MangAken(g, aken, xPunane, xNupp); break;
                case OotaPohjus.AmetlikKaivitaja: AmetlikAken(g, aken, xPunane, xNupp); break;
                default: KaivitajaAken(g, aken, false, xPunane, xNupp); break;
            }
            // kursor
            var hiir0 = new PointF(aken.X + 120, aken.Bottom + 60);
            var hiir1 = new PointF(xNupp.X + 12, xNupp.Y + 10);
            float u = Math.Min(1, faas / 1.2f);
            // Smoothstep 3u² − 2u³ starts and ends the cursor move at zero speed.
            u = u * u * (3 - 2 * u);
            var cur = new PointF(hiir0.X + (hiir1.X - hiir0.X) * u, hiir0.Y + (hiir1.Y - hiir0.Y) * u);
            Spraidid.Kursor.Joonista(g, cur.X, cur.Y + (klops ? 3 : 0), klops ? 3.5f : 4f);
            // klõpsu laine
            if (klops)
                using (var k = new Pen(Varv.Alfa(Varv.Punane, 200), 4))
                {
                    // The click square grows from 0 to 36 px over the 0.4 s click window, centred
                    // on the cursor target.
                    float rr = (faas - 1.4f) * 90;
                    g.DrawRectangle(k, hiir1.X - rr / 2f, hiir1.Y - rr / 2f, rr, rr);
                }
            // vilkuv raam sulgemisnupu ümber
            if ((int)(T * 3) % 2 == 0)
                using (var r = new Pen(Varv.Punane, 4))
                    g.DrawRectangle(r, xNupp.X - 6, xNupp.Y - 6, xNupp.Width + 12, xNupp.Height + 12);
            // kolm keerlevat münti
            for (int i = 0; i < 3; i++)
            {
                float skaala = (float)Math.Abs(Math.Cos(T * 3 + i * 0.8));
                MyntKeerlev(g, 420 + i * 60, 420, 5, skaala);
            }
        }

        /// <summary>Keerlev münt: pöörde laius = |cos|.</summary>
        private void MyntKeerlev(Graphics g, float cx, float cy, float skaala, float laiusOsa)
        {
            var s = Spraidid.Mynt;
            int s1 = Math.Max(1, (int)Math.Round(skaala));
            var piltSk = s.Skaleeritud(s1);
            float laius = (float)Math.Round(s.W * s1 * Math.Max(0.15f, laiusOsa) / 2) * 2;
            g.DrawImage(piltSk, new Rectangle((int)(cx - laius / 2), (int)(cy - s.H * s1 / 2), (int)laius, s.H * s1), 0, 0, piltSk.Width, piltSk.Height, GraphicsUnit.Pixel);
        }

        /// <summary>Akna raam koos tiitliriba ja nuppudega; tagastab sisuala.</summary>
        private RectangleF AknaRaam(Graphics g, RectangleF r, bool xPunane, RectangleF xNupp, Color riba, Sprait ikoon)
        {
            Joon.Rect(g, Color.FromArgb(70, 20, 30, 60), r.X + 10, r.Y + 14, r.Width, r.Height);
            Joon.Rect(g, Varv.Serv, r.X, r.Y, r.Width, r.Height);
            Joon.Rect(g, riba, r.X + 4, r.Y + 4, r.Width - 8, 26);
            Joon.Rect(g, Varv.Kivi, xNupp.X - 64, xNupp.Y, 26, 20);
            Joon.Rect(g, Varv.Kivi, xNupp.X - 32, xNupp.Y, 26, 20);
            Joon.Rect(g, xPunane ? Varv.Punane : Varv.Kivi, xNupp.X, xNupp.Y, xNupp.Width, xNupp.Height);
            Joon.Rect(g, Color.White, xNupp.X - 58, xNupp.Y + 12, 14, 3);
            using (var x = new Pen(Color.White, 3))
            {
                g.DrawRectangle(x, xNupp.X - 26, xNupp.Y + 5, 14, 10);
                g.DrawLine(x, xNupp.X + 7, xNupp.Y + 4, xNupp.X + 19, xNupp.Y + 16);
                g.DrawLine(x, xNupp.X + 19, xNupp.Y + 4, xNupp.X + 7, xNupp.Y + 16);
            }
            ikoon?.Joonista(g, r.X + 10, r.Y + 7, 1.25f);
            return new RectangleF(r.X + 4, r.Y + 30, r.Width - 8, r.Height - 34);
        }

        /// <summary>
        /// Uses its own content rectangle instead of AknaRaam's result, leaving a 58 px strip at
        /// the bottom for the button bar. jaldarelEsile adds a pulsing highlight behind the title
        /// box.
        /// </summary>
        private void KaivitajaAken(Graphics g, RectangleF r, bool jaldarelEsile, bool xPunane, RectangleF xNupp)
        {
            AknaRaam(g, r, xPunane, xNupp, Varv.Paneel, Spraidid.Muruplokk);
            var ala = new RectangleF(r.X + 4, r.Y + 30, r.Width - 8, r.Height - 30 - 58);
            // Only the source region from y 4 down 43 rows of the 88-wide picture is stretched
            // into the area.
            g.DrawImage(stTaeis, ala, new RectangleF(0, 4, 88, 43), GraphicsUnit.Pixel);
            // nupuriba
            var rb = new RectangleF(r.X + 4, r.Bottom - 58, r.Width - 8, 54);
            Joon.Rect(g, Varv.Paneel, rb.X, rb.Y, rb.Width, rb.Height);
            var pealkiri = new RectangleF(rb.X + 12, rb.Y + 10, 190, 34);
            if (jaldarelEsile)
            {
                int kuma = (int)(150 + 100 * Math.Sin(T * 5));
                Joon.Rect(g, Varv.Alfa(Varv.Kuld, kuma), pealkiri.X - 6, pealkiri.Y - 6, pealkiri.Width + 12, pealkiri.Height + 12);
            }
            Joon.Rect(g, Varv.Serv, pealkiri.X, pealkiri.Y, pealkiri.Width, pealkiri.Height);
            Joon.Rect(g, Color.White, pealkiri.X + 3, pealkiri.Y + 3, pealkiri.Width - 6, pealkiri.Height - 6);
            Spraidid.Mynt.Joonista(g, pealkiri.X + 8, pealkiri.Y + 7, 2);
            Font.Joonista(g, "Jaldarel", pealkiri.X + 34, pealkiri.Y + 3, 2, Varv.Tint);
            Font.Joonista(g, "v", pealkiri.Right - 20, pealkiri.Y + 1, 2, Varv.Kivi);
            var nupp = new RectangleF(rb.Right - 150, rb.Y + 8, 138, 38);
            Joon.KiviNupp(g, nupp, Varv.Muru, Varv.MuruHele, Varv.MuruTume, false, 3);
            var kolmn = new[] { new PointF(nupp.X + 58, nupp.Y + 9), new PointF(nupp.X + 58, nupp.Y + 29), new PointF(nupp.X + 80, nupp.Y + 19) };
            using (var valge = new SolidBrush(Color.White)) g.FillPolygon(valge, kolmn);
        }

        /// <summary>Käimasolev mäng: ristsihik, kiirriba ja südamed.</summary>
        private void MangAken(Graphics g, RectangleF r, bool xPunane, RectangleF xNupp)
        {
            // Fills the content area with a crop of the picture, then puts a crosshair slightly
            // above the centre.
            var ala = AknaRaam(g, r, xPunane, xNupp, Varv.Hex("3A3A3A"), Spraidid.Muruplokk);
            g.DrawImage(stTaeis, ala, new RectangleF(4, 6, 80, 41), GraphicsUnit.Pixel);
            float sihikX = ala.X + ala.Width / 2, sihikY = ala.Y + ala.Height / 2 - 10;
            Joon.Rect(g, Color.White, sihikX - 10, sihikY - 2, 20, 4);
            Joon.Rect(g, Color.White, sihikX - 2, sihikY - 10, 4, 20);
            // Nine 30 px slots centred on the crosshair: the row starts 4.5 slots to its left.
            float pesa = 30, ribaX = sihikX - 4.5f * pesa;
            float ribaY = ala.Bottom - 38;
            Joon.Rect(g, Varv.Serv, ribaX - 4, ribaY - 4, 9 * pesa + 8, pesa + 8);
            for (int i = 0; i < 9; i++)
            {
                Joon.Rect(g, Varv.Hex("8B8B8B"), ribaX + i * pesa + 2, ribaY + 2, pesa - 4, pesa - 4);
                Joon.Rect(g, Varv.Hex("5A5A5A"), ribaX + i * pesa + 2, ribaY + pesa - 6, pesa - 4, 4);
            }
            // valitud pesa liigub
            int valitudPesa = (int)(T * 1.5) % 9;
            using (var f = new Pen(Varv.KuldHele, 3)) g.DrawRectangle(f, ribaX + valitudPesa * pesa, ribaY, pesa, pesa);
            Spraidid.Muruplokk.Joonista(g, ribaX + 5, ribaY + 5, 1.25f);
            Spraidid.Kirka.Joonista(g, ribaX + pesa + 7, ribaY + 7, 1);
            for (int i = 0; i < 10; i++) // südamed
            {
                float x = ribaX + i * 14, yP = ribaY - 18;
                Joon.Rect(g, Varv.PunaneTume, x, yP + 2, 12, 8);
                Joon.Rect(g, Varv.Punane, x + 2, yP, 3, 8);
                Joon.Rect(g, Varv.Punane, x + 7, yP, 3, 8);
                Joon.Rect(g, Varv.Punane, x + 2, yP + 4, 8, 4);
                Joon.Rect(g, Varv.Punane, x + 4, yP + 8, 4, 2);
            }
        }

        /// <summary>Ametlik käivitaja: külgriba, pilt ja roheline mängunupp.</summary>
        private void AmetlikAken(Graphics g, RectangleF r, bool xPunane, RectangleF xNupp)
        {
            // No title icon is passed, so AknaRaam skips it.
            var ala = AknaRaam(g, r, xPunane, xNupp, Varv.Hex("1E1E1E"), null);
            var kylgriba = new RectangleF(ala.X, ala.Y, 64, ala.Height);
            Joon.Rect(g, Varv.Hex("262626"), kylgriba.X, kylgriba.Y, kylgriba.Width, kylgriba.Height);
            Spraidid.Muruplokk.Joonista(g, kylgriba.X + 12, kylgriba.Y + 12, 2.5f);
            Joon.Rect(g, Varv.Muru, kylgriba.X, kylgriba.Y + 10, 4, 44);
            for (int i = 1; i < 4; i++)
            {
                Joon.Rect(g, Varv.Hex("3C3C3C"), kylgriba.X + 12, kylgriba.Y + 12 + i * 52, 40, 40);
                Joon.Rect(g, Varv.Hex("555555"), kylgriba.X + 20, kylgriba.Y + 20 + i * 52, 24, 24);
            }
            // The picture takes the width right of the 64 px side bar and all the height but the
            // 64 px button bar below it.
            var pildiala = new RectangleF(kylgriba.Right, ala.Y, ala.Right - kylgriba.Right, ala.Height - 64);
            g.DrawImage(stKerge, pildiala, new RectangleF(0, 6, 88, 39), GraphicsUnit.Pixel);
            var rb = new RectangleF(kylgriba.Right, pildiala.Bottom, pildiala.Width, 64);
            Joon.Rect(g, Varv.Hex("2A2A2A"), rb.X, rb.Y, rb.Width, rb.Height);
            var nupp = new RectangleF(rb.X + rb.Width / 2 - 90, rb.Y + 10, 180, 44);
            Joon.KiviNupp(g, nupp, Varv.Hex("3C8527"), Varv.Hex("52A535"), Varv.Hex("27561A"), false, 3);
            var kolmn = new[] { new PointF(nupp.X + 80, nupp.Y + 11), new PointF(nupp.X + 80, nupp.Y + 33), new PointF(nupp.X + 102, nupp.Y + 22) };
            using (var valge = new SolidBrush(Color.White)) g.FillPolygon(valge, kolmn);
        }

        /// <summary>Paigaldamine: kirka lööb maaki, all edenemisriba ja sammude ikoonid.</summary>
        private void Too(Graphics g)
        {
            // Shakes the ore for 0.15 s after each impact, swings the pickaxe in step with the
            // cycle Uuenda schedules, and draws the bar and step icons from naidatudOsa and Samm.
            Logo(g, 5, 6, false);
            // löögi järel väriseb maak
            float varin = T < viimaneLook ? 0f : (float)Math.Max(0, 1 - (T - viimaneLook) / 0.15);
            float nihe = (float)(Math.Sin(T * 90) * 3 * varin);
            var maak = new RectangleF(416 + nihe, 150, 128, 128);
            Joon.Rect(g, Color.FromArgb(70, 20, 30, 60), maak.X + 10, maak.Y + 12, 128, 128);
            Spraidid.Maak.Joonista(g, maak.X, maak.Y, 8);
            Pragu(g, maak, pragu);
            // kirka hoog
            double f = Math.Max(0, Math.Min(1, (T - (jargmineLook - 0.7)) / 0.7));
            double nurk = f < 0.4 ? 48 * (1 - f / 0.4 * (f / 0.4)) : 48 * Sujuv((f - 0.4) / 0.6);
            var seis = g.Save();
            // Pivot to the right of the ore, rotate by the swing angle, then mirror horizontally
            // so the sprite faces left toward the ore.
            g.TranslateTransform(maak.Right + 138, maak.Y + 134);
            g.RotateTransform((float)nurk);
            g.ScaleTransform(-1, 1);
            Spraidid.Kirka.Joonista(g, -2, -129, 9);
            g.Restore(seis);
            // edenemisriba
            var kast = new RectangleF(180, 366, 600, 32);
            Joon.Rect(g, Varv.Serv, kast.X - 4, kast.Y - 4, kast.Width + 8, kast.Height + 8);
            Joon.Rect(g, Varv.Paneel, kast.X, kast.Y, kast.Width, kast.Height);
            // Bar fill is clamped to 0..1 so an out-of-range value cannot draw past the frame.
            float laius = (float)(kast.Width * Math.Max(0, Math.Min(1, naidatudOsa)));
            Joon.Rect(g, Varv.Kuld, kast.X, kast.Y, laius, kast.Height);
            Joon.Rect(g, Varv.KuldHele, kast.X, kast.Y, laius, 6);
            Joon.Rect(g, Varv.KuldVari, kast.X, kast.Bottom - 6, laius, 6);
            // Dark dividers every 40 px give the bar a segmented look over both the filled and
            // empty parts.
            for (float jx = kast.X + 40; jx < kast.Right; jx += 40)
                Joon.Rect(g, Color.FromArgb(90, 0, 0, 0), jx, kast.Y, 4, kast.Height);
            // The percentage is taken from the smoothed value, so it counts up together with the
            // fill.
            string protsent = ((int)Math.Round(naidatudOsa * 100)) + "%";
            Font.Keskel(g, protsent, kast.X + kast.Width / 2, kast.Y + 2, 2, Color.White, Varv.Serv);
            // sammude ikoonid
            int aktiivne = (int)Samm;
            for (int i = 0; i < SammuIkoonid.Length; i++)
            {
                // Six icons 100 px apart centred on x 480: index 0 sits at 230 and index 5 at 730.
                float x = 480 + (i - 2.5f) * 100;
                var ikoon = SammuIkoonid[i];
                float skaala = 3f;
                // Only the active icon bounces, up to 8 px upward.
                float laine = i == aktiivne ? (float)(Math.Abs(Math.Sin(T * 5)) * -8) : 0;
                var ruut = new RectangleF(x - 32, 420, 64, 64);
                Joon.Rect(g, Color.FromArgb(60, 20, 30, 60), ruut.X + 4, ruut.Y + 6, 64, 64);
                Joon.Rect(g, i == aktiivne ? Varv.KuldHele : Color.White, ruut.X, ruut.Y, 64, 64);
                ikoon.Joonista(g, x - ikoon.W * skaala / 2, ruut.Y + 32 - ikoon.H * skaala / 2 + laine, skaala, i > aktiivne ? 0.35f : 1);
                if (i < aktiivne) Spraidid.MyntLinnuke.Joonista(g, ruut.Right - 22, ruut.Y - 10, 2);
            }
        }

        /// <summary>
        /// Clamped smoothstep: 0 at or below t 0, 1 at or above t 1, 0.5 at t 0.5.
        /// </summary>
        private static double Sujuv(double t) { t = Math.Max(0, Math.Min(1, t)); return t * t * (3 - 2 * t); }

        /// <summary>Maagi praod: iga aste lisab neli tumedat ruutu.</summary>
        private static void Pragu(Graphics g, RectangleF r, int aste)
        {
            if (aste <= 0) return;
            var juhus = new Random(1);
            using (var pintsel = new SolidBrush(Color.FromArgb(150, 20, 20, 20)))
                for (int i = 0; i < aste * 4; i++)
                    g.FillRectangle(pintsel, r.X + juhus.Next(16) * 8, r.Y + juhus.Next(16) * 8, 8, 8);
        }

        /// <summary>
        /// Liik 0 is drawn as a spinning coin, 1 as a strip whose width follows |cos| of its phase
        /// (at least 2 px), and any other kind as an 8 px square snapped to 4 px.
        /// </summary>
        private void Osakesed(Graphics g)
        {
            foreach (var o in osakesed)
            {
                if (o.Liik == 0)
                    MyntKeerlev(g, o.X, o.Y, 3, (float)Math.Abs(Math.Cos(o.Pooramine)));
                else if (o.Liik == 1)
                {
                    float l = 12f * (float)Math.Abs(Math.Cos(o.Pooramine));
                    Joon.Rect(g, o.Varv, o.X - l / 2, o.Y, Math.Max(2f, l), 8);
                }
                else
                    Joon.Rect(g, o.Varv, (float)Math.Round(o.X / 4f) * 4f, (float)Math.Round(o.Y / 4f) * 4f, 8, 8);
            }
        }

        /// <summary>
        /// Returns the sprite for a known error code; null or unknown codes return null, and Viga
        /// then draws the fallback sprite.
        /// </summary>
        private static Sprait VeaIkoon(string kood)
        {
            switch (kood)
            {
                case "java": return Spraidid.Tass;
                case "neoforge": return Spraidid.Alasi;
                case "versioon": return Spraidid.Muruplokk;
                case "modid": return Spraidid.Kast;
                case "seaded": return Spraidid.Silt;
                case "kaivitaja": return Spraidid.Mangi;
                default: return null;
            }
        }

        /// <summary>
        /// Two codes get longer labels; other codes are shown as they are, and null becomes an
        /// empty string, so Viga draws no caption.
        /// </summary>
        private static string VeaSilt(string kood)
        {
            switch (kood)
            {
                case "kaivitaja": return "käivitaja";
                case "32-bit": return "32-bit Windows";
            }
            return kood ?? "";
        }

        /// <summary>
        /// The special codes are checked before the icon lookup, so their art wins even if VeaIkoon
        /// knows the code.
        /// </summary>
        private void Viga(Graphics g)
        {
            Logo(g, 5, 6, false);
            var aken = new RectangleF(330, 110, 300, 260);
            Joon.Rect(g, Color.FromArgb(70, 20, 30, 60), aken.X + 8, aken.Y + 10, aken.Width, aken.Height);
            Joon.Rect(g, Color.White, aken.X, aken.Y + 10, aken.Width, aken.Height - 20);
            Joon.Rect(g, Color.White, aken.X + 10, aken.Y, aken.Width - 20, aken.Height);
            float k = (float)(Math.Sin(T * 2) * 4);
            var ikoon = VeaIkoon(VigaKood);
            if (VigaKood == "internet")
            {
                float cx = 480, cy = 230 + k;
                // A circle of diameter 140, that is 2 × ChipR, bobbing with k.
                using (var ht = new SolidBrush(Varv.Hex("4FA8EE"))) g.FillEllipse(ht, cx - ChipR, cy - ChipR, 140, 140);
                Joon.Rect(g, Varv.Muru, cx - 40, cy - 44, 36, 28);
                Joon.Rect(g, Varv.Muru, cx + 6, cy - 6, 44, 30);
                Joon.Rect(g, Varv.Muru, cx - 50, cy + 16, 28, 22);
                Spraidid.Rist.Joonista(g, cx + 20, cy + 20, 7);
            }
            else if (VigaKood == "tlauncher")
            {
                var r = new RectangleF(360, 150, 240, 170);
                // Reuses the launcher mock-up at a smaller size with its close button held red.
                KaivitajaAken(g, r, false, true, new RectangleF(r.Right - 34, r.Y + 6, 26, 20));
            }
            else if (VigaKood == "32-bit")
            {
                float x = 400, y = 150 + k;
                Joon.Rect(g, Varv.Serv, x, y, 160, 110); Joon.Rect(g, Varv.Hex("4FA8EE"), x + 8, y + 8, 144, 94);
                Font.Keskel(g, "32", x + 60, y + 26, 6, Color.White, Varv.Serv);
                Joon.Rect(g, Varv.Serv, x + 66, y + 110, 28, 14); Joon.Rect(g, Varv.Serv, x + 40, y + 124, 80, 8);
                Spraidid.Rist.Joonista(g, x + 106, y + 44, 6);
            }
            else if (ikoon != null)
            {
                float s = 7; float py = 228 - ikoon.H * s / 2 + k;
                ikoon.Joonista(g, 480 - ikoon.W * s / 2, py, s);
                // The cross is placed at the icon's lower-right corner, offset inward by its own
                // size.
                Spraidid.Rist.Joonista(g, 480 + ikoon.W * s / 2 - 36, py + ikoon.H * s - 30, 7);
            }
            else Spraidid.Creeper.Joonista(g, 416, 170 + k, 16);
            string vigaTekst = VeaSilt(VigaKood);
            if (vigaTekst.Length > 0)
                Font.Keskel(g, vigaTekst, 480, aken.Bottom - 34, 2, Varv.Kivi);
            // The "32-bit" code gets a close label instead of retry.
            KuldNupp(g, VigaKood == "32-bit" ? "Sulge" : "Proovi uuesti");
        }

        private void Valmis(Graphics g)
        {
            Logo(g, 5, 4, false);
            var aken = new RectangleF(284, 58, 392, 212);
            var xNupp = new RectangleF(aken.Right - 34, aken.Y + 6, 26, 20);
            // Launcher mock-up with the title box highlighted, the same picture the first-run
            // steps explain.
            KaivitajaAken(g, aken, true, false, xNupp);
            // nool
            float hype = (float)(Math.Abs(Math.Sin(T * 4)) * -10);
            // The arrow bobs up to 10 px and points down at the highlighted title box.
            var noolN = new[] { new PointF(aken.X + 108, aken.Bottom - 58 + hype), new PointF(aken.X + 88, aken.Bottom - 84 + hype), new PointF(aken.X + 128, aken.Bottom - 84 + hype) };
            using (var n = new SolidBrush(Varv.Punane)) g.FillPolygon(n, noolN);
            Joon.Rect(g, Varv.Punane, aken.X + 100, aken.Bottom - 110 + hype, 16, 28);
            Esimene(g, 286);
            Chip(g, "Mängi");
        }

        /// <summary>Esimese käivituse neli sammu, aktiivne samm vahetub iga 1,2 s järel.</summary>
        private void Esimene(Graphics g, float y)
        {
            float x0 = 273f;
            // Aeg makes the active step begin at the first one on each entry to Valmis and move on
            // every 1.2 s.
            int akt = (int)(Aeg / 1.2) % 4;
            for (int i = 0; i < 4; i++)
            {
                float x = x0 + i * 110, n = i == akt ? (float)(Math.Abs(Math.Sin(T * 5)) * -4) : 0;
                var ruut = new RectangleF(x, y + n, 84, 64);
                Joon.Rect(g, Color.FromArgb(60, 20, 30, 60), ruut.X + 4, y + 6, 84, 64);
                if (i == akt) Joon.Rect(g, Varv.Kuld, ruut.X - 4, ruut.Y - 4, 92, 72);
                Joon.Rect(g, Color.White, ruut.X, ruut.Y, 84, 64);
                var ikR = new RectangleF(ruut.X + 6, ruut.Y + 6, 72, 52);
                Joon.Rect(g, Varv.Paneel, ikR.X, ikR.Y, ikR.Width, ikR.Height);
                PointF h;
                switch (i)
                {
                    case 0: // käivitaja valik
                        Joon.Rect(g, Varv.Hex("4A4A55"), ikR.X + 4, ikR.Y + 12, ikR.Width - 8, 26);
                        Spraidid.Mynt.Joonista(g, ikR.X + 8, ikR.Y + 15, 2);
                        for (int a = 0; a < 4; a++) Joon.Rect(g, Varv.MuruHele, ikR.Right - 26 + a * 5, ikR.Y + 30 - a * 4, 3, 4 + a * 4);
                        h = new PointF(ikR.X + 34, ikR.Y + 24);
                        break;
                    case 1: // allalaadimisnupp
                        {
                            var nupp = new RectangleF(ikR.X + 10, ikR.Y + 10, ikR.Width - 20, 30);
                            Joon.KiviNupp(g, nupp, Varv.Muru, Varv.MuruHele, Varv.MuruTume, false, 2);
                            var nool = new[] { new PointF(nupp.X + nupp.Width / 2 - 8, nupp.Y + 12), new PointF(nupp.X + nupp.Width / 2 + 8, nupp.Y + 12), new PointF(nupp.X + nupp.Width / 2, nupp.Y + 22) };
                            Joon.Rect(g, Color.White, nupp.X + nupp.Width / 2 - 3, nupp.Y + 5, 6, 8);
                            using (var valge = new SolidBrush(Color.White)) g.FillPolygon(valge, nool);
                            h = new PointF(nupp.X + nupp.Width / 2 + 6, nupp.Y + 18);
                        }
                        break;
                    case 2: // ära sule
                        g.DrawImage(stTaeis, new RectangleF(ikR.X + 4, ikR.Y + 4, ikR.Width - 8, ikR.Height - 8), new RectangleF(0, 4, 88, 43), GraphicsUnit.Pixel);
                        Spraidid.Rist.Joonista(g, ikR.X + ikR.Width / 2 - 10, ikR.Y + ikR.Height / 2 - 10, 3);
                        h = PointF.Empty;
                        break;
                    default: // mängi
                        Spraidid.Mangi.Joonista(g, ikR.X + ikR.Width / 2 - 24, ikR.Y + 6, 3);
                        h = new PointF(ikR.X + ikR.Width / 2 + 4, ikR.Y + 26);
                        break;
                }
                if (i == akt && !h.IsEmpty)
                {
                    // The cursor presses down 2 px during the second half of each 1.2 s step.
                    var kr = Aeg % 1.2 > 0.6;
                    Spraidid.Kursor.Joonista(g, h.X, h.Y + (kr ? 2 : 0), 2);
                }
                // nooled sammude vahel
                if (i < 3)
                {
                    float nx = x + 84 + 6, nny = y + 32;
                    var noolK = new[] { new PointF(nx, nny - 8), new PointF(nx, nny + 8), new PointF(nx + 12, nny) };
                    using (var valge = new SolidBrush(Color.White)) g.FillPolygon(valge, noolK);
                }
            }
        }

        /// <summary>
        /// Draws the round action button at ChipKese: hover grows it up to 4% and speeds the wedge
        /// rotation from 20°/s to 80°/s, and pressing shifts the face 5 px down over a fixed
        /// shadow.
        /// </summary>
        private void Chip(Graphics g, string tekst)
        {
            var s = ChipKese;
            float r = ChipR * (1 + 0.04f * nuppHover);
            float vajutus = HiirAll && Hover == "chip" ? 5 : 0;
            // punane laine iga 2,4 s järel
            double pulss = T % 2.4 / 2.4;
            if (pulss < 0.7)
                using (var fp = new Pen(Varv.Alfa(Varv.Punane, (int)(130 * (1 - pulss / 0.7))), 6))
                {
                    float rr = r + (float)(pulss / 0.7 * 26);
                    g.DrawEllipse(fp, s.X - rr, s.Y - rr, 2 * rr, 2 * rr);
                }

            var seis = g.Save();
            // Anti-aliasing is turned on only inside the saved state so the pixel-art settings
            // from Joonista come back with Restore.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var vari = new SolidBrush(Varv.PunaneTume)) g.FillEllipse(vari, s.X - r, s.Y - r + 7, 2 * r, 2 * r);
            using (var tb = new SolidBrush(Varv.Punane)) g.FillEllipse(tb, s.X - r, s.Y - r + vajutus, 2 * r, 2 * r);
            // pöörlevad valged sektorid
            float nurk = (float)(T * (20 + 60 * nuppHover)) % 360;
            using (var valge = new SolidBrush(Color.White))
                for (int i = 0; i < 12; i++) g.FillPie(valge, s.X - r, s.Y - r + vajutus, 2 * r, 2 * r, nurk + i * 30, 14);
            float ri = r * 0.66f;
            using (var red = new SolidBrush(Varv.Punane)) g.FillEllipse(red, s.X - ri - 3, s.Y - ri - 3 + vajutus, 2 * ri + 6, 2 * ri + 6);
            using (var ringp = new Pen(Color.FromArgb(230, 255, 255, 255), 3)) g.DrawEllipse(ringp, s.X - ri + 2, s.Y - ri + 2 + vajutus, 2 * ri - 4, 2 * ri - 4);
            g.Restore(seis);
            Font.Keskel(g, tekst, s.X, s.Y - 22 + vajutus - 2, 4, Color.White, Varv.PunaneTume, null, 3);
        }

        /// <summary>
        /// ChipKese is the top-centre of NuppRect, so the Valik/Viga button and the Valmis chip sit
        /// in the same place on different screens.
        /// </summary>
        public static readonly RectangleF NuppRect = new RectangleF(330, 462, 300, 72);
        public static readonly PointF ChipKese = new PointF(480, 462);
        /// <summary>
        /// Icons in install-step order; the integer value of Samm indexes this array in Too.
        /// </summary>
        private static readonly Sprait[] SammuIkoonid = { Spraidid.Tass, Spraidid.Alasi, Spraidid.Muruplokk, Spraidid.Kast, Spraidid.Silt, Spraidid.Mangi };
    }
}
