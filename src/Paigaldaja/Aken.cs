/*
 * Runs the installer window: a fixed-size scene (Lava) is drawn into an off-screen bitmap and
 * stretched to the DPI-scaled client area, while a 33 ms timer advances its animation. At load a
 * background task probes memory, graphics cards, free space and running processes, then posts the
 * recommended profile and warnings back to the UI thread. Mouse and keyboard input both end in
 * Klikk, which acts per screen. Starting an install runs a task that waits for blocking programs,
 * runs Paigaldus with weighted progress and switches to the finished or error screen. State shared
 * across threads goes through BeginInvoke, a lock on pysivad, or the volatile tootab flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Jaldarel.Core;

namespace Jaldarel.Paigaldaja
{
    internal sealed class Aken : Form
    {
        private readonly Seadistus s;
        private readonly Logi logi;
        private readonly Lava lava = new Lava();
        /// <summary>
        /// Off-screen frame at the scene's logical size; OnPaint draws the scene here first and
        /// then scales the whole image, so the scene itself never handles DPI.
        /// </summary>
        private readonly Bitmap puhver = new Bitmap(
            Lava.W, Lava.H, PixelFormat.Format32bppPArgb);
        /// <summary>
        /// About 30 ticks per second; each tick runs Samm on the UI thread.
        /// </summary>
        private readonly System.Windows.Forms.Timer taimer = new System.Windows.Forms.Timer { Interval = 33 };
        /// <summary>
        /// Started when the form is created; Samm measures frame time and the 15-second unlock
        /// fallback from it.
        /// </summary>
        private readonly Stopwatch kell = Stopwatch.StartNew();

        /// <summary>
        /// Client pixels per logical scene pixel, set in OnLoad and used by Loogiline to map the
        /// mouse back to scene coordinates.
        /// </summary>
        private float skaala = 1f;
        private double eelmine;
        /// <summary>
        /// Id under the cursor at left-button press; a click fires only if the release hits the
        /// same id.
        /// </summary>
        private string allaVajutatud;
        /// <summary>
        /// Set once the user picks a profile, so a recommendation arriving later from Uuri no
        /// longer overrides the choice.
        /// </summary>
        private bool kasutajaValis;
        private long maluMB;
        private readonly Keskkond k = Keskkond.Praegune();
        private CancellationTokenSource cts;
        private KaivitajaInfo kaivitaja;
        /// <summary>
        /// True while an install task runs; volatile because ContinueWith clears it on a pool
        /// thread while the UI thread reads it.
        /// </summary>
        private volatile bool tootab;
        private Task too;
        /// <summary>
        /// Starts at long.MaxValue so no low-space warning appears before Uuri has measured the
        /// disk.
        /// </summary>
        private long vabaMB = long.MaxValue;
        private List<Graafika> kaardid = new List<Graafika>();
        /// <summary>
        /// Warnings found by Uuri: filled on the background thread and copied on the UI thread, so
        /// changes and the copy take its lock.
        /// </summary>
        private readonly List<Probleem> pysivad = new List<Probleem>();

        public Aken(Seadistus s, Logi logi)
        {
            this.s = s;
            this.logi = logi;
            k.JavaTee = Riistvara.LyhikeTee;
            // Each process handed to the LapsProtsess callback is passed, together with the log,
            // to TooObjekt.Lisa.
            k.LapsProtsess = delegate(Process p) { TooObjekt.Lisa(p, logi); };
            // The start button stays locked until hardware probing finishes or 15 seconds pass,
            // see Uuri and Samm.
            lava.NuppLukus = true;
            lava.Test = s.Variant == "test";
            Text = s.Variant == "test" ? "Jaldarel TEST" : "Jaldarel";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.None;
            // With Opaque and UserPaint the background is never erased separately; OnPaint covers
            // the whole client area every frame.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Varv.Hex("8FD0FF");
            // A missing or unreadable icon is ignored and the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }
            KeyPreview = true;
            taimer.Tick += delegate { Samm(); };
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            using (Graphics g = CreateGraphics())
            {
                // For example 144 dpi gives 1.5; anything at or below 96 dpi leaves the scale at
                // 1.
                skaala = Math.Max(1f, g.DpiX / 96f);
            }
            // Aken jääb ekraani tööalasse sõltumata skaleerimisest.
            Rectangle tooala = Screen.FromControl(this).WorkingArea;
            // Caps the scale so the window fits the work area with 40 px spare width and 60 px
            // spare height; the floor of 0.6 then applies even if the window would overflow.
            skaala = Math.Min(skaala, Math.Min((tooala.Width - 40f) / Lava.W,
                                               (tooala.Height - 60f) / Lava.H));
            skaala = Math.Max(0.6f, skaala);
            ClientSize = new Size((int)(Lava.W * skaala), (int)(Lava.H * skaala));
            CenterToScreen();
            taimer.Start();
            // Probing runs off the UI thread so the window appears and animates at once.
            Task.Run(delegate { Uuri(); });
        }

        /// <summary>
        /// Runs on a pool thread: it writes maluMB, kaardid and vabaMB directly and posts
        /// everything meant for the scene through BeginInvoke.
        /// </summary>
        private void Uuri()
        {
            try
            {
                maluMB = Riistvara.MaluMB();
                kaardid = Riistvara.Graafikakaardid(logi);
                vabaMB = Riistvara.VabaRuumMB(k.AppData);
                logi.Info("Mälu " + maluMB + " MB, vaba ruum " + vabaMB + " MB, 64-bit "
                          + Environment.Is64BitOperatingSystem);
                string soovitus = Otsused.SoovitaProfiil(maluMB, kaardid);
                string markFail = Path.Combine(k.AppData, s.ManguKaust, "jaldarel-paigaldaja",
                                                 "profiil.json");
                // A saved profile marker that parses and names a profile wins over the
                // hardware-based recommendation.
                if (File.Exists(markFail))
                {
                    ProfiiliMark m = ProfiiliMark.Parse(Failid.LoeTekst(markFail));
                    if (m != null && m.Profiil != null)
                    {
                        soovitus = m.Profiil;
                    }
                }
                lock (pysivad) pysivad.AddRange(Otsused.DraiveriProbleemid(kaardid));
                if (Otsused.OnNork(maluMB))
                {
                    lock (pysivad) pysivad.Add(Probleem.NorkArvuti);
                }
                // Each process-based warning kind is added at most once, even if several matching
                // processes run.
                foreach (ProtsessiInfo p in Riistvara.Protsessid())
                {
                    if (p.Liik == ProtsessiLiik.Rtss && !Otsused.RtssSobib(Riistvara.RtssVersioon(p))
                        && !pysivad.Contains(Probleem.RtssVana))
                    {
                        lock (pysivad) pysivad.Add(Probleem.RtssVana);
                    }
                    if (p.Liik == ProtsessiLiik.GpuTweak && !pysivad.Contains(Probleem.GpuTweak))
                    {
                        lock (pysivad) pysivad.Add(Probleem.GpuTweak);
                    }
                }
                logi.Info("Soovitus " + soovitus + ", hoiatused: " + string.Join(",", pysivad));
                // On the UI thread: record the recommendation, select it unless the user already
                // chose, and rebuild warnings now that free space is known.
                BeginInvoke(new Action(delegate
                {
                    lava.Soovitatud = soovitus;
                    if (!kasutajaValis)
                    {
                        lava.Valitud = soovitus;
                    }
                    UuendaHoiatusi();
                }));
            }
            catch (Exception e)
            {
                // Probing failures are only logged; values not yet read keep their initial state,
                // and Alusta reads memory again while maluMB is 0 or less.
                logi.Hoiatus("Riistvara uurimine: " + e.Message);
            }
            finally
            {
                // Unlocks the button whatever happened; if the window is already gone BeginInvoke
                // throws and that is ignored.
                try
                {
                    BeginInvoke(new Action(delegate { lava.NuppLukus = false; }));
                }
                catch (Exception) { }
            }
        }

        private string ManguLogi
        {
            // When another process holds this log locked, Takistus treats the game as running.
            get { return Path.Combine(k.AppData, s.ManguKaust, "logs", "latest.log"); }
        }

        /// <summary>
        /// Returns the first reason to wait, in priority order: a running game or its locked
        /// latest.log, then a ProtsessiLiik.TLauncher process, then the official launcher; null
        /// means nothing blocks.
        /// </summary>
        private OotaPohjus? Takistus(List<ProtsessiInfo> p)
        {
            if (p.Any(delegate(ProtsessiInfo x) { return x.Liik == ProtsessiLiik.Mang; })
                || Failid.OnLukus(ManguLogi))
            {
                return OotaPohjus.Mang;
            }
            if (p.Any(delegate(ProtsessiInfo x) { return x.Liik == ProtsessiLiik.TLauncher; }))
            {
                return OotaPohjus.Kaivitaja;
            }
            if (p.Any(delegate(ProtsessiInfo x) { return x.Liik == ProtsessiLiik.AmetlikKaivitaja; }))
            {
                return OotaPohjus.AmetlikKaivitaja;
            }
            return null;
        }

        private void UuendaHoiatusi()
        {
            List<Probleem> h;
            lock (pysivad) h = new List<Probleem>(pysivad);
            // The space need depends on the selected profile, so this runs again whenever the
            // selection changes.
            if (vabaMB < Otsused.VajalikRuumMB(lava.Valitud))
            {
                h.Add(Probleem.VaheRuumi);
            }
            lava.Hoiatused = h;
        }

        private void Samm()
        {
            double nyyd = kell.Elapsed.TotalSeconds;
            // Caps the step at 0.1 s, so a stalled UI thread makes the animation advance at most a
            // tenth of a second instead of jumping.
            double dt = Math.Min(0.1, nyyd - eelmine);
            eelmine = nyyd;
            // Fallback: if probing has not unlocked the button within 15 s of the form's creation,
            // it is unlocked here.
            if (lava.NuppLukus && nyyd > 15)
            {
                lava.NuppLukus = false;
            }
            lava.Uuenda(dt);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            using (Graphics g = Graphics.FromImage(puhver))
            {
                lava.Joonista(g);
            }
            // Nearest-neighbour sampling keeps the scaled pixels sharp, and the half pixel offset
            // keeps the stretched image from shifting by half a pixel.
            e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
            e.Graphics.DrawImage(puhver, new Rectangle(0, 0, ClientSize.Width, ClientSize.Height));
        }

        private PointF Loogiline(Point p)
        {
            // Converts client pixels to scene coordinates; at scale 1.5, client point (150, 90)
            // becomes (100, 60).
            return new PointF(p.X / skaala, p.Y / skaala);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            lava.Hiir = Loogiline(e.Location);
            lava.Hover = lava.Tabamus(lava.Hiir);
            Cursor = lava.Hover != null ? Cursors.Hand : Cursors.Default;
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            lava.Hover = null;
            // Clears hover and pressed state so nothing stays highlighted after the pointer
            // leaves.
            lava.HiirAll = false;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left)
            {
                return;
            }
            lava.HiirAll = true;
            allaVajutatud = lava.Tabamus(Loogiline(e.Location));
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left)
            {
                return;
            }
            lava.HiirAll = false;
            string id = lava.Tabamus(Loogiline(e.Location));
            // Press and release must land on the same id, so dragging off a target cancels the
            // click.
            if (id != null && id == allaVajutatud)
            {
                Klikk(id);
            }
            allaVajutatud = null;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Keys reuse Klikk with the same ids as mouse targets: arrows pick a profile, and
            // Enter or Space presses the current screen's button.
            if (lava.Ekraan == Ekraan.Valik)
            {
                if (keyData == Keys.Left) { Klikk("kerge"); return true; }
                if (keyData == Keys.Right) { Klikk("taeis"); return true; }
                if (keyData == Keys.Return || keyData == Keys.Space) { Klikk("nupp"); return true; }
            }
            if (lava.Ekraan == Ekraan.Viga && (keyData == Keys.Return || keyData == Keys.Space))
            {
                Klikk("nupp");
                return true;
            }
            if (lava.Ekraan == Ekraan.Valmis && (keyData == Keys.Return || keyData == Keys.Space))
            {
                Klikk("chip");
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void Klikk(string id)
        {
            switch (lava.Ekraan)
            {
                case Ekraan.Valik:
                    // Picking a profile marks the choice as the user's and rebuilds warnings,
                    // since the space need depends on it.
                    if (id == "kerge" || id == "taeis")
                    {
                        lava.Valitud = id;
                        kasutajaValis = true;
                        UuendaHoiatusi();
                    }
                    // Ignored while the button is locked, so an install cannot start before
                    // probing settles.
                    if (id == "nupp" && !lava.NuppLukus)
                    {
                        Alusta();
                    }
                    break;
                case Ekraan.Viga:
                    if (id == "nupp")
                    {
                        // On a 32-bit system a retry cannot help, so the button closes the window;
                        // any other error code retries the install.
                        if (lava.VigaKood == "32-bit")
                        {
                            Close();
                        }
                        else
                        {
                            Alusta();
                        }
                    }
                    break;
                case Ekraan.Valmis:
                    if (id == "chip")
                    {
                        // Uses the launcher recorded by the finished install, or searches again if
                        // none was recorded.
                        Kaivitus.AvaKaivitaja(k, kaivitaja ?? KaivitajaInfo.Leia(k), logi);
                        Close();
                    }
                    break;
            }
        }

        private void Alusta()
        {
            // A second call while a task is running does nothing.
            if (tootab)
            {
                return;
            }
            // Checked before any work; a 32-bit system goes straight to the error screen with code
            // 32-bit.
            if (!Environment.Is64BitOperatingSystem)
            {
                lava.VigaKood = "32-bit";
                lava.Vaheta(Ekraan.Viga);
                return;
            }
            tootab = true;
            // The profile is read once here, so later clicks do not change an install that is
            // already running.
            string profiil = lava.Valitud;
            cts = new CancellationTokenSource();
            CancellationToken ct = cts.Token;
            too = Task.Run(delegate
            {
                // Uuri may not have finished or may have failed, so memory is read here while it
                // is still unknown.
                if (maluMB <= 0)
                {
                    maluMB = Riistvara.MaluMB();
                }
                List<ProtsessiInfo> esimene = Riistvara.Protsessid();
                OotaPohjus? pohjus = Takistus(esimene);
                if (pohjus != null)
                {
                    logi.Info("Ootan (" + pohjus + "): "
                              + string.Join(", ", esimene.Select(
                                  x => x.Nimi + "/" + x.Liik)));
                    OotaPohjus esimenePohjus = pohjus.Value;
                    BeginInvoke(new Action(delegate
                    {
                        lava.Pohjus = esimenePohjus;
                        lava.Vaheta(Ekraan.Oota);
                    }));
                    // Polls once a second until nothing blocks or cancellation is requested,
                    // keeping the shown reason current.
                    while (!ct.IsCancellationRequested)
                    {
                        pohjus = Takistus(Riistvara.Protsessid());
                        if (pohjus == null)
                        {
                            break;
                        }
                        OotaPohjus jooksev = pohjus.Value;
                        BeginInvoke(new Action(delegate { lava.Pohjus = jooksev; }));
                        Thread.Sleep(1000);
                    }
                    // Adds 1.5 s after the blocker clears, before the install starts.
                    Thread.Sleep(1500);
                }
                if (ct.IsCancellationRequested)
                {
                    return;
                }
                BeginInvoke(new Action(delegate
                {
                    lava.Osa = 0;
                    lava.Samm = Jaldarel.Core.Samm.Java;
                    lava.Vaheta(Ekraan.Too);
                }));
                double[] kaalud = profiil == Profiil.Taeis ? KaaludTaeis : KaaludKerge;
                int jvmMB = Otsused.MaluMB(profiil, maluMB, s);
                PaigaldusSoov soov = PaigaldusSoov.Loo(s, profiil, jvmMB);
                // The install can call this to learn whether ProtsessiLiik.TLauncher processes
                // have all ended; it returns true when none is found.
                soov.TLauncherKinni = delegate
                {
                    return !Riistvara.Protsessid().Any(delegate(ProtsessiInfo x)
                    {
                        return x.Liik == ProtsessiLiik.TLauncher;
                    });
                };
                using (Allalaadija allalaadija = new Allalaadija(logi, s.PaigaldajaVersioon))
                {
                    Paigaldus p = new Paigaldus(k, s, new ManusVara(), logi, allalaadija);
                    // -1 matches no step, so the first progress event is never throttled.
                    Samm viimaneSamm = (Samm)(-1);
                    Stopwatch viimaneAeg = Stopwatch.StartNew();
                    p.Edenemine += delegate(Samm samm, double osa)
                    {
                        // Sama sammu vahetulemused mitte tihedamini kui iga 100 ms järel.
                        if (samm == viimaneSamm && osa < 1 && viimaneAeg.ElapsedMilliseconds < 100)
                        {
                            return;
                        }
                        viimaneSamm = samm;
                        viimaneAeg.Restart();
                        // Progress is the sum of earlier steps' weights plus this step's weight
                        // times osa. Example, light profile, (int)samm 2, osa 0.5: 0.10 + 0.50 +
                        // 0.05 × 0.5 = 0.625. A step index at or past the array end counts all
                        // weights in full.
                        int indeks = Math.Min((int)samm, kaalud.Length);
                        double kokku = 0;
                        for (int i = 0; i < indeks; i++)
                        {
                            kokku += kaalud[i];
                        }
                        if (indeks < kaalud.Length)
                        {
                            kokku += kaalud[indeks] * osa;
                        }
                        BeginInvoke(new Action(delegate
                        {
                            lava.Samm = samm;
                            // Max keeps the bar from ever moving backwards.
                            lava.Osa = Math.Max(lava.Osa, kokku);
                        }));
                    };
                    try
                    {
                        p.Tee(soov, ct);
                        kaivitaja = p.Kaivitaja;
                        // Copy and shortcut run on the UI thread, and KopeeriJaOtsetee only logs
                        // its failures.
                        BeginInvoke(new Action(delegate { Kaivitus.KopeeriJaOtsetee(k, s, logi); }));
                        BeginInvoke(new Action(delegate
                        {
                            // Weights sum to 0.75 for the light profile and 0.90 for the full one,
                            // so the bar reaches 1 only here.
                            lava.Osa = 1;
                            lava.Samm = Jaldarel.Core.Samm.Valmis;
                        }));
                        // Leaves the full bar visible for 0.9 s before the finished screen
                        // appears.
                        Thread.Sleep(900);
                        BeginInvoke(new Action(delegate { lava.Vaheta(Ekraan.Valmis); }));
                    }
                    catch (OperationCanceledException) { }
                    catch (PaigaldusViga e)
                    {
                        // Installer errors carry a code that the error screen shows; any other
                        // exception is logged in full and shown with code viga.
                        logi.Viga("Paigaldus ebaõnnestus [" + e.Kood + "]: " + e.Message);
                        BeginInvoke(new Action(delegate
                        {
                            lava.VigaKood = e.Kood;
                            lava.Vaheta(Ekraan.Viga);
                        }));
                    }
                    catch (Exception e)
                    {
                        logi.Viga("Ootamatu viga: " + e);
                        BeginInvoke(new Action(delegate
                        {
                            lava.VigaKood = "viga";
                            lava.Vaheta(Ekraan.Viga);
                        }));
                    }
                }
            });
            // Clears the flag however the task ended, so the error screen's button can start a new
            // run.
            too.ContinueWith(delegate { tootab = false; });
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Asks the task to stop, then waits at most 4 s for it to finish before closing
            // continues.
            if (cts != null)
            {
                cts.Cancel();
            }
            taimer.Stop();
            if (too != null && !too.IsCompleted)
            {
                logi.Info("Aken suletakse töö ajal, ootan taustatöö lõppu");
                try
                {
                    too.Wait(4000);
                }
                catch (Exception) { }
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Step weights for the light and full profiles, indexed by the integer value of Samm.
        /// </summary>
        private static readonly double[] KaaludKerge = { 0.10, 0.50, 0.05, 0.05, 0.03, 0.02 };
        private static readonly double[] KaaludTaeis = { 0.08, 0.35, 0.04, 0.40, 0.02, 0.01 };
    }
}
