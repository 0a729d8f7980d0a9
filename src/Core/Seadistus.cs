/*
 * Holds installer settings read from a JSON document: server identity, game and loader versions,
 * locked downloads with hash and size, JRE sources, per-profile memory and option key/value lists.
 * Parse starts from a default instance and overwrites each field the JSON supplies. It then
 * validates the extra files for the full profile, the certificate hash length and the host list,
 * and throws JsonException on the first failure. LukusFail describes one downloadable file and
 * checks whether a jar file name fits its stem.
 */
using System;
using System.Collections.Generic;

namespace Jaldarel.Core
{
    public sealed class LukusFail
    {
        public string Fail;
        public string Sha1;
        public long Suurus;
        public string Url;
        public bool Hoia;
        public string Tyvi;

        public static LukusFail FromJson(JsonObject o)
        {
            // A missing or non-numeric "suurus" gives 0, and "hoia" is true only for a JSON
            // boolean true.
            var f = new LukusFail
            {
                Fail = o.GetString("fail"),
                Sha1 = o.GetString("sha1"),
                Suurus = o["suurus"] is JsonNumber s ? s.AsLong : 0,
                Url = o.GetString("url"),
                Hoia = o["hoia"] is JsonBool b && b.Value,
                Tyvi = o.GetString("tyvi"),
            };
            return f;
        }

        public bool TyviKlapib(string nimi)
        {
            // Both comparisons ignore case, so stem "mod-" matches "MOD-2.1.JAR". An empty stem or
            // a null name gives false.
            return !string.IsNullOrEmpty(Tyvi) && nimi != null
                && nimi.StartsWith(Tyvi, StringComparison.OrdinalIgnoreCase)
                && nimi.EndsWith(".jar", StringComparison.OrdinalIgnoreCase);
        }
    }

    public sealed class Seadistus
    {
        public string Variant = "paris";
        public string PaigaldajaVersioon = "1.0.0";
        public string ServeriNimi = "Jaldarel";
        /// <summary>
        /// Parse never keeps this value: it overwrites it, or throws when server.aadress is absent.
        /// </summary>
        public string ServeriAadress = "mc.server.example";
        public List<string> KnownHosts = new List<string>();
        public string SertSha256 = "";

        public string Minecraft = "1.21.1";
        public string NeoForge = "21.1.252";
        public string VersiooniId = "Jaldarel";
        public string ManguKaust = ".jaldarel";
        public string VanillaJsonSha1 = "";

        public LukusFail AutoModpack;
        public LukusFail NeoForgeInstaller;

        public List<string> JreUrlid = new List<string>();
        public string JreSha256 = "";
        public long JreSuurus;

        public List<LukusFail> TaeisLisad = new List<LukusFail>();

        /// <summary>
        /// Sizes in megabytes, read from "maluMB"; a default stays when its key is missing or not a
        /// number.
        /// </summary>
        public int MaluKerge = 5120;
        public int MaluTaeis = 8192;

        public string Ikoon = "";
        public List<KeyValuePair<string, string>> ValikudYhine = new List<KeyValuePair<string, string>>();
        public List<KeyValuePair<string, string>> ValikudKerge = new List<KeyValuePair<string, string>>();
        public List<KeyValuePair<string, string>> ValikudTaeis = new List<KeyValuePair<string, string>>();

        /// <summary>Profiili omad valikud: täis-profiilil "taeis", muidu "kerge".</summary>
        public List<KeyValuePair<string, string>> ProfiiliValikud(string profiil)
        {
            // Any value other than "taeis", including null or an unknown name, falls back to
            // ValikudKerge. ValikudYhine is never returned here.
            return profiil == Profiil.Taeis ? ValikudTaeis : ValikudKerge;
        }

        /// <summary>
        /// Properties are appended in the object's order and added to what the list already holds.
        /// A null object leaves the list unchanged.
        /// </summary>
        private static void LoeValikud(JsonObject o, List<KeyValuePair<string, string>> siia)
        {
            if (o == null) return;
            foreach (var v in o)
                siia.Add(new KeyValuePair<string, string>(v.Key, v.Value.AsString));
        }

        /// <summary>
        /// For example, NeoForge "21.1.252" gives "neoforge-21.1.252".
        /// </summary>
        public string NeoForgeVersiooniId { get { return "neoforge-" + NeoForge; } }

        public static Seadistus Parse(string json)
        {
            JsonObject j = Json.ParseObject(json);
            var s = new Seadistus();
            s.Variant = j.GetString("variant") ?? "paris";
            s.PaigaldajaVersioon = j.GetString("paigaldajaVersioon") ?? "1.0.0";
            s.ServeriNimi = j.GetObject("server")?.GetString("nimi") ?? "Jaldarel";
            // The throw expression makes a missing "server" object or a missing address abort
            // parsing.
            s.ServeriAadress = j.GetObject("server")?.GetString("aadress") ?? throw new JsonException("server.aadress puudub");
            // Null becomes an empty string before lower-casing, so the length check further down
            // then rejects it.
            s.SertSha256 = (j.GetString("sertSha256") ?? "").ToLowerInvariant();
            s.Minecraft = j.GetString("minecraft") ?? s.Minecraft;
            s.NeoForge = j.GetString("neoforge") ?? s.NeoForge;
            s.VersiooniId = j.GetString("versioon") ?? s.VersiooniId;
            s.ManguKaust = j.GetString("mangukaust") ?? ".jaldarel";
            s.VanillaJsonSha1 = j.GetString("vanillaJsonSha1") ?? "";

            s.AutoModpack = LukusFail.FromJson(j.GetObject("automodpack"));
            s.NeoForgeInstaller = LukusFail.FromJson(j.GetObject("neoforgeInstaller"));

            // A missing array is treated as empty, which the knownHosts check further down then
            // rejects.
            foreach (JsonNode h in j.GetArray("knownHosts") ?? new JsonArray()) s.KnownHosts.Add(h.AsString);

            var jre = j.GetObject("jre");
            if (jre != null)
            {
                foreach (JsonNode u in jre.GetArray("urlid") ?? new JsonArray()) s.JreUrlid.Add(u.AsString);
                s.JreSha256 = (jre.GetString("sha256") ?? "").ToLowerInvariant();
                // A non-numeric size gives 0, and a missing "jre" object leaves the URL list empty
                // and the hash and size at their defaults.
                s.JreSuurus = jre["suurus"] is JsonNumber n ? n.AsLong : 0;
            }
            // Each array element is read as an object and becomes one extra file for the full
            // profile.
            foreach (JsonNode l in j.GetArray("taeis") ?? new JsonArray()) s.TaeisLisad.Add(LukusFail.FromJson(l.AsObject));

            var malu = j.GetObject("maluMB");
            if (malu != null)
            {
                if (malu["kerge"] is JsonNumber k) s.MaluKerge = (int)k.AsLong;
                if (malu["taeis"] is JsonNumber t) s.MaluTaeis = (int)t.AsLong;
            }
            s.Ikoon = j.GetString("ikoon") ?? "";

            var valikud = j.GetObject("valikud");
            if (valikud != null)
            {
                // Each group is optional. A missing group leaves its list empty.
                LoeValikud(valikud.GetObject("yhine"), s.ValikudYhine);
                LoeValikud(valikud.GetObject("kerge"), s.ValikudKerge);
                LoeValikud(valikud.GetObject("taeis"), s.ValikudTaeis);
            }

            // Igal täis-lisal peab olema tüvi, mis klapib failinimega.
            foreach (var l in s.TaeisLisad)
                if (string.IsNullOrEmpty(l.Tyvi) || !l.TyviKlapib(l.Fail))
                    throw new JsonException("taeis: tüvi puudub või ei klapi: " + l.Fail);
            // Only the length is checked, so any 64-character string passes.
            if (s.SertSha256.Length != 64) throw new JsonException("sertSha256 peab olema 64 hex märki");
            if (s.KnownHosts.Count == 0) throw new JsonException("knownHosts on tühi");
            return s;
        }
    }
}
