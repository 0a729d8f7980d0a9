/*
 * Records which profile was installed, by whom, when, with how much memory, an optional
 * certificate value and path/SHA-1 pairs for the installed files. ToJson writes these under fixed
 * keys with schema number 1. Parse reads the same keys back but does not check the schema number.
 */
using System;
using System.Collections.Generic;

namespace Jaldarel.Core
{
    /// <summary>
    /// Märk, missuguse profiiliga mäng paigaldatud on, koos paigaldatud
    /// failide räsidega.
    /// </summary>
    public sealed class ProfiiliMark
    {
        public string Profiil;
        public string Paigaldaja;
        public string Aeg;
        public int MaluMB;
        public string Sert;
        public List<KeyValuePair<string, string>> Failid = new List<KeyValuePair<string, string>>();

        public string ToJson()
        {
            var o = new JsonObject();
            o.Set("skeem", 1L);
            o.Set("profiil", Profiil);
            o.Set("paigaldaja", Paigaldaja ?? "");
            o.Set("aeg", Aeg ?? "");
            o.Set("maluMB", MaluMB);
            // The sert key is written only when it has a value.
            if (!string.IsNullOrEmpty(Sert)) o.Set("sert", Sert);
            JsonArray a = new JsonArray();
            foreach (KeyValuePair<string, string> kv in Failid)
            {
                var x = new JsonObject();
                x.Set("tee", kv.Key);
                x.Set("sha1", kv.Value);
                a.Add(x);
            }
            o["failid"] = a;
            return Json.Write(o, true, true);
        }

        public static ProfiiliMark Parse(string json)
        {
            // Malformed JSON or any other exception yields null, so callers must check for null
            // before using the result.
            try
            {
                var o = Json.ParseObject(json);
                var m = new ProfiiliMark
                {
                    Profiil = o.GetString("profiil"),
                    Paigaldaja = o.GetString("paigaldaja"),
                    Aeg = o.GetString("aeg"),
                };
                JsonNumber n = o["maluMB"] as JsonNumber;
                // A missing or non-numeric maluMB becomes 0 instead of failing the parse.
                m.MaluMB = n == null ? 0 : (int)n.AsLong;
                m.Sert = o.GetString("sert");
                foreach (JsonNode el in o.GetArray("failid") ?? new JsonArray())
                {
                    JsonObject f = el as JsonObject;
                    string tee = f?.GetString("tee"), s = f?.GetString("sha1");
                    // Entries that are not objects, or that lack either tee or sha1, are skipped
                    // silently, so the list can be shorter than the JSON array.
                    if (tee != null && s != null) m.Failid.Add(new KeyValuePair<string, string>(tee, s));
                }
                // An unknown profile name is cleared to null, while the rest of the mark is kept.
                if (!Jaldarel.Core.Profiil.OnKehtiv(m.Profiil)) m.Profiil = null;
                return m;
            }
            catch (Exception) { return null; }
        }
    }
}
