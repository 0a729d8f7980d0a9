/*
 * Writes the game and launcher settings after the mods are in place, ending with the profile mark
 * that Modid reads on the next run. Each managed file is read first (null when absent) and handed
 * to a merge helper, which receives the existing text together with the keys to set. The sections
 * run in order: known hosts, servers.dat, options.txt, and then two configuration files that are
 * touched only for the full profile. KaivitajaSeaded separately adds the official launcher profile
 * and, when TLauncher is detected, edits its properties file, aborting if that launcher is open.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Jaldarel.Core
{
    public sealed partial class Paigaldus
    {
        // Keel esmapaigalduseks: käivitaja kausta või .minecraft kausta options.txt-st,
        // kui kummaski pole, siis et_ee.
        string KeelPohikaustast()
        {
            // Tries the launcher root first and then AppData/.minecraft. The first non-blank lang
            // value wins, and a missing or unreadable file is skipped.
            foreach (string tee in new[] { Path.Combine(Kaivitaja.Juur, "options.txt"), Path.Combine(k.AppData, ".minecraft", "options.txt") })
                try { if (!File.Exists(tee)) continue; string v = OptionsTxt.Loe(Failid.LoeTekst(tee), "lang"); if (!string.IsNullOrWhiteSpace(v)) return v.Trim(); }
                catch (Exception) { }
            return "et_ee"; // vaikimisi
        }

        public void Seaded(PaigaldusSoov soov, List<KeyValuePair<string, string>> failid)
        {
            // automodpack-known-hosts.json: ühenda
            string kh = KnownHostsFail;
            string vana = File.Exists(kh) ? Failid.LoeTekst(kh) : null;
            // LoeMark is read here, before the mark is rewritten at the end of this method, so it
            // still holds the previous run's Sert, or null when there is no mark.
            Failid.KirjutaTekst(kh, KnownHosts.Uhenda(vana, s.KnownHosts, s.SertSha256, LoeMark()?.Sert, t => logi.Hoiatus(t)));

            // servers.dat: lisa server
            string dat = Path.Combine(ManguKaust, "servers.dat");
            byte[] vanaDat = File.Exists(dat) ? File.ReadAllBytes(dat) : null;
            bool muutus;
            byte[] uusDat = ServersDat.LisaServer(vanaDat, s.ServeriNimi, s.ServeriAadress, out muutus);
            // Backs up and writes only when the server list changed or the file did not exist yet.
            if (muutus || vanaDat == null) { Failid.Varunda(dat); Failid.KirjutaBaidid(dat, uusDat); }

            // options.txt
            string opt = Path.Combine(ManguKaust, "options.txt");
            string vanOpt = File.Exists(opt) ? Failid.LoeTekst(opt) : null;
            var valikud = new List<KeyValuePair<string, string>>();
            // Common options go first, then profile options; lang is added only when the existing
            // file has none, so a user's chosen language is kept.
            foreach (var kv in soov.YhisedValikud) valikud.Add(kv);
            foreach (var kv in soov.ProfiiliValikud) valikud.Add(kv);
            if (OptionsTxt.Loe(vanOpt, "lang") == null) valikud.Add(new KeyValuePair<string, string>("lang", KeelPohikaustast()));
            Failid.KirjutaTekst(opt, OptionsTxt.Uhenda(vanOpt, valikud));

            // AlexCaves' bioomide valguse värvimise välja lülitamine
            if (soov.Profiil == Profiil.Taeis)
            {
                string ac = Path.Combine(ManguKaust, "config", "alexscaves-client.toml");
                string vanaToml = File.Exists(ac) ? Failid.LoeTekst(ac) : null;
                Failid.KirjutaTekst(ac, TomlVoti.Sea(vanaToml, "visuals", "biome_ambient_light_coloring", "false"));
            }

            // Distant Horizonsi seaded
            if (soov.Profiil == Profiil.Taeis) DhSeaded();

            // profiili-mark
            var mark = new ProfiiliMark { Profiil = soov.Profiil, Paigaldaja = s.PaigaldajaVersioon, Aeg = k.Kell().ToString("yyyy-MM-dd'T'HH:mm:ss"), MaluMB = soov.MaluMB, Sert = s.SertSha256, Failid = failid };
            // The mark is written last, so it exists only after every step above succeeded; Aeg is
            // local time without an offset.
            Failid.KirjutaTekst(MarkFail, mark.ToJson());
        }

        public string DhFail { get { return Path.Combine(ManguKaust, "config", "DistantHorizons.toml"); } }

        // Kui paigaldatud seadete _version erineb malli omast, pannakse mall peale
        // (vana varundatakse); automaatne uuendamine lülitatakse välja.
        void DhSeaded()
        {
            // Existing comment aside, a failure to read the template is only logged, and the
            // installed text is then kept as the base.
            string fail = DhFail;
            string paigaldatud = File.Exists(fail) ? Failid.LoeTekst(fail) : null;
            string mall = null;
            try { using (var voog = vara.Ava("DistantHorizons.toml")) using (var r = new StreamReader(voog, Failid.Utf8)) mall = r.ReadToEnd(); }
            catch (Exception e) { logi.Hoiatus("Distant Horizonsi mall puudub: " + e.Message); }
            string uus = paigaldatud;
            if (mall != null)
            {
                // The template replaces the file when there is none or its _version differs from
                // the template's (e.g. "3" against "4"); with an equal version the user's file is
                // kept.
                if (paigaldatud == null || TomlVoti.Loe(paigaldatud, null, "_version") != TomlVoti.Loe(mall, null, "_version"))
                {
                    if (paigaldatud != null) { Failid.Varunda(fail); logi.Info("Distant Horizonsi seadete versioon erineb, panen malli (vana: .jaldarel.bak)"); }
                    uus = mall;
                }
            }
            // The two updater flags are forced to false even when the user's own file is kept.
            uus = TomlVoti.Sea(uus, "client.advanced.autoUpdater", "enableAutoUpdater", "false");
            uus = TomlVoti.Sea(uus, "client.advanced.autoUpdater", "enableSilentUpdates", "false");
            // Writes only when the text changed, so an unchanged file is left untouched.
            if (uus != paigaldatud)
            {
                Failid.KirjutaTekst(fail, uus);
                logi.Info("Distant Horizonsi seaded: " + fail);
            }
        }

        public void KaivitajaSeaded(PaigaldusSoov soov)
        {
            // Guarantees the file exists, so the backup always has something to copy and vana is
            // read from disk.
            TagaLauncherProfiles();
            string lp = Kaivitaja.LauncherProfiles;
            string vana = File.Exists(lp) ? Failid.LoeTekst(lp) : null;
            Failid.Varunda(lp);
            Failid.KirjutaTekst(lp, LauncherProfiles.LisaProfiil(vana, s.VersiooniId, ManguKaust, soov.MaluMB, soov.Ikoon, k.Kell()));
            logi.Info("Ametliku käivitaja profiil 'Jaldarel' kirjutatud");

            if (Kaivitaja.TLauncher)
            {
                // Aborts before any properties change while TLauncherKinni reports false.
                if (!soov.TLauncherKinni()) throw new PaigaldusViga("tlauncher", "TLauncher on lahti", null);
                string props = Kaivitaja.TLauncherProps;
                System.Text.Encoding kodeering;
                // The encoding detected while reading is reused for writing, so the file keeps its
                // original encoding.
                string tekst = Properties.Muuda(Failid.LoeProperties(props, out kodeering),
                    new KeyValuePair<string, string>("login.version.game", s.VersiooniId),
                    new KeyValuePair<string, string>("minecraft.memory.ram2", soov.MaluMB.ToString()));
                Failid.Varunda(props);
                Failid.KirjutaBaidid(props, kodeering.GetBytes(tekst));
                logi.Info("TLauncheris valitud versioon " + s.VersiooniId);
            }
        }
    }
}
