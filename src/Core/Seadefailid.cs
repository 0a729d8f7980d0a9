/*
 * Edits settings text and JSON documents held as strings, with no file access here: each public
 * method takes the current content, which may be null or empty, and returns either a value read
 * from it or new content. TomlVoti reads or sets one key in a line-based TOML section. KnownHosts
 * and LauncherProfiles rewrite one part of a JSON document through Json and JsonObject. For
 * Java-style properties text, LoomulikudRead splits physical lines, Parsi turns them into logical
 * entries, and Loe and Muuda work from those entries, so Muuda copies untouched lines back
 * unchanged.
 */
using System;
using System.Globalization;
using System.Text;

namespace Jaldarel.Core
{
    public static class TomlVoti
    {
        /// <summary>
        /// Returns the trimmed raw text after '=' for the first matching key, with quotes kept, or
        /// null. With sektsioon null, only keys before the first header count. Otherwise a trimmed
        /// line must equal "[sektsioon]" exactly, and any "[[...]]" header stops matching. A '#'
        /// comment is cut off only when the value has no '"', so x = 5 # n gives "5" while x =
        /// "a#b" stays "a#b" with its quotes.
        /// </summary>
        public static string Loe(string text, string sektsioon, string voti)
        {
            if (string.IsNullOrEmpty(text)) return null;
            bool seeOn = sektsioon == null;
            foreach (string r in text.Replace("\r\n", "\n").Split('\n'))
            {
                string t = r.Trim();
                if (t.StartsWith("["))
                {
                    if (sektsioon == null) return null;
                    seeOn = !t.StartsWith("[[") && t == "[" + sektsioon + "]";
                    continue;
                }
                if (!seeOn || t.StartsWith("#")) continue;
                int vordus = t.IndexOf('=');
                if (vordus <= 0 || t.Substring(0, vordus).Trim() != voti) continue;
                string v = t.Substring(vordus + 1);
                int hash = v.IndexOf('#');
                if (hash >= 0 && v.IndexOf('"') < 0) v = v.Substring(0, hash);
                return v.Trim();
            }
            return null;
        }

        /// <summary>
        /// vaartus is inserted verbatim, so the caller supplies any TOML quoting. The output always
        /// uses \n line ends and ends with one \n. A missing section is appended at the end, after
        /// a blank separator line unless the last line is already blank.
        /// </summary>
        public static string Sea(string text, string sektsioon, string voti, string vaartus)
        {
            var read = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrEmpty(text))
                read.AddRange(text.Replace("\r\n", "\n").TrimEnd('\n').Split('\n'));
            int algus = -1;
            int lopp = read.Count;
            // algus is the section header and lopp is the next single-bracket header or the end;
            // "[[...]]" lines neither start nor end this range.
            for (int i = 0; i < read.Count; i++)
            {
                string t = read[i].Trim();
                if (!t.StartsWith("[") || t.StartsWith("[[")) continue;
                if (algus >= 0) { lopp = i; break; }
                if (t == "[" + sektsioon + "]") algus = i;
            }
            if (algus < 0)
            {
                if (read.Count > 0 && read[read.Count - 1].Trim().Length > 0) read.Add("");
                read.Add("[" + sektsioon + "]");
                read.Add("\t" + voti + " = " + vaartus);
            }
            else
            {
                bool leitud = false;
                // Every matching line in the range is rewritten, and laht keeps its indentation,
                // so "  port=1" becomes "  port = 8080".
                for (int i = algus + 1; i < lopp; i++)
                {
                    string t = read[i].TrimStart();
                    if (t.StartsWith("#")) continue;
                    int vordus = t.IndexOf('=');
                    if (vordus <= 0 || t.Substring(0, vordus).Trim() != voti) continue;
                    string laht = read[i].Substring(0, read[i].Length - t.Length);
                    read[i] = laht + voti + " = " + vaartus;
                    leitud = true;
                }
                // With no match, the key goes directly before the next header, after any blank
                // lines that close the section.
                if (!leitud) read.Insert(lopp, "\t" + voti + " = " + vaartus);
            }
            return string.Join("\n", read) + "\n";
        }
    }

    public static class KnownHosts
    {
        /// <summary>
        /// Merges fingerprints into a JSON known-hosts document and returns it pretty-printed. If
        /// the content is blank, is not valid JSON or is not an object, it is replaced by a new
        /// object. All comparisons are on lowercased text, so case differences never count as a
        /// change.
        /// </summary>
        public static string Uhenda(string olemasolev, System.Collections.Generic.IEnumerable<string> hostid, string sormejalg,
                                    string eelmine = null, Action<string> teade = null)
        {
            JsonObject juur = null;
            if (!string.IsNullOrWhiteSpace(olemasolev))
            {
                try { juur = Json.Parse(olemasolev) as JsonObject; }
                catch (JsonException) { juur = null; }
            }
            if (juur == null) juur = new JsonObject();
            JsonObject hosts = juur.Obj("hosts");
            string uus = sormejalg.ToLowerInvariant();
            string minu = string.IsNullOrEmpty(eelmine) ? null : eelmine.ToLowerInvariant();
            foreach (string h in hostid)
            {
                string praegune = (hosts[h] as JsonString)?.Value?.ToLowerInvariant();
                // Hilisem võõras kirje jääb alles; üle kirjutatakse ainult oma eelmine kirje.
                if (praegune != null && praegune != uus && minu != null && praegune != minu)
                {
                    teade?.Invoke("known-hosts " + h + ": jätan alles hilisema kirje " + praegune.Substring(0, Math.Min(16, praegune.Length)) + "...");
                    continue;
                }
                hosts.Set(h, uus);
            }
            return Json.Write(juur, pretty: true, trailingNewline: true);
        }
    }

    public static class LauncherProfiles
    {
        /// <summary>
        /// Replaces the whole profile stored under "jaldarel", so its old fields are dropped except
        /// created, which is carried over. Other profiles and top-level keys stay as they are.
        /// Timestamps are UTC with millisecond precision.
        /// </summary>
        public static string LisaProfiil(string olemasolev, string versiooniId, string manguKaust, int maluMB, string ikoon, DateTime aeg)
        {
            JsonObject juur = null;
            if (!string.IsNullOrWhiteSpace(olemasolev))
            {
                try { juur = Json.Parse(olemasolev) as JsonObject; }
                catch (JsonException) { juur = null; }
            }
            if (juur == null) juur = new JsonObject();
            JsonObject profiles = juur.Obj("profiles");
            JsonObject vana = profiles.GetObject("jaldarel");
            var uus = new JsonObject();
            string kell = aeg.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
            uus.Set("name", "Jaldarel");
            uus.Set("type", "custom");
            // created jääb algsele ajale.
            uus.Set("created", vana?.GetString("created") ?? kell);
            uus.Set("lastUsed", kell);
            uus.Set("lastVersionId", versiooniId);
            uus.Set("gameDir", manguKaust);
            // The initial heap is capped at 1024 MB: maluMB 4096 gives -Xmx4096M -Xms1024M, and
            // maluMB 512 gives -Xmx512M -Xms512M.
            uus.Set("javaArgs", "-Xmx" + maluMB + "M -Xms" + Math.Min(1024, maluMB) + "M -XX:+UseG1GC -XX:MaxGCPauseMillis=50 -XX:G1HeapRegionSize=32M");
            if (!string.IsNullOrEmpty(ikoon)) uus.Set("icon", ikoon);
            profiles["jaldarel"] = uus;
            return Json.Write(juur, pretty: true, trailingNewline: true);
        }
    }

    public static class Properties
    {
        /// <summary>Loeb reavahelduste säilitamisega: iga kirje on täpselt üks algsest real.</summary>
        private static System.Collections.Generic.List<string> LoomulikudRead(string text)
        {
            // \n, \r and \r\n all end a line and stay attached to it, so "a\r\nb\rc" gives
            // "a\r\n", "b\r" and "c".
            var read = new System.Collections.Generic.List<string>();
            int i = 0;
            while (i < text.Length)
            {
                int j = i;
                while (j < text.Length && text[j] != '\n' && text[j] != '\r') j++;
                if (j < text.Length)
                    j += text[j] == '\r' && j + 1 < text.Length && text[j + 1] == '\n' ? 2 : 1;
                read.Add(text.Substring(i, j - i));
                i = j;
            }
            return read;
        }

        private static string IlmaReavahetuseta(string r)
        {
            return r.TrimEnd('\r', '\n');
        }

        /// <summary>Reale järgneb kirje jätk vaid siis, kui tagumiste kaldkriipsude arv on paaritu.</summary>
        private static bool JatkubJargmisel(string sisu)
        {
            // "a\" continues onto the next line; "a\\" ends in an escaped backslash and does not.
            int p = 0;
            for (int i = sisu.Length - 1; i >= 0 && sisu[i] == '\\'; i--) p++;
            return p % 2 == 1;
        }

        /// <summary>
        /// Algus and Lopp are the inclusive indexes of the first and last physical line. Voti stays
        /// null for blank and comment lines, which are still recorded so that Muuda can map every
        /// line back to an entry.
        /// </summary>
        private sealed class LoogilineRida
        {
            public int Algus;
            public int Lopp;
            public string Voti;
            public string Vaartus;
        }

        /// <summary>
        /// A blank or comment line is always a single entry and never continues. For a continued
        /// line, the final backslash is dropped and the next line loses its leading whitespace, so
        /// "a = 1,\" followed by "   2" reads as "a = 1,2".
        /// </summary>
        private static System.Collections.Generic.List<LoogilineRida> Parsi(System.Collections.Generic.List<string> read)
        {
            var kirjed = new System.Collections.Generic.List<LoogilineRida>();
            int i = 0;
            while (i < read.Count)
            {
                var kirje = new LoogilineRida();
                kirje.Algus = i;
                string t = IlmaReavahetuseta(read[i]).TrimStart(' ', '\t', '\f');
                if (t.Length == 0 || t[0] == '#' || t[0] == '!')
                {
                    kirje.Lopp = i;
                    kirjed.Add(kirje);
                    i++;
                    continue;
                }
                var sb = new StringBuilder();
                string sisu = t;
                while (JatkubJargmisel(sisu) && i + 1 < read.Count)
                {
                    sb.Append(sisu, 0, sisu.Length - 1);
                    i++;
                    sisu = IlmaReavahetuseta(read[i]).TrimStart(' ', '\t', '\f');
                }
                sb.Append(sisu);
                kirje.Lopp = i;
                i++;
                string st = sb.ToString();

                // The key runs to the first unescaped '=', ':' or whitespace character. Escape
                // pairs are copied raw and decoded later, so "a\ b = c" gives key "a b" and value
                // "c".
                int p = 0;
                var voti = new StringBuilder();
                while (p < st.Length)
                {
                    char c = st[p];
                    if (c == '\\' && p + 1 < st.Length) { voti.Append(st, p, 2); p += 2; continue; }
                    if (c == '=' || c == ':' || c == ' ' || c == '\t' || c == '\f') break;
                    voti.Append(c);
                    p++;
                }
                while (p < st.Length && (st[p] == ' ' || st[p] == '\t' || st[p] == '\f')) p++;
                // Only one separator is consumed, so "k == v" has the value "= v", and a bare "k"
                // gets an empty value.
                if (p < st.Length && (st[p] == '=' || st[p] == ':')) p++;
                while (p < st.Length && (st[p] == ' ' || st[p] == '\t' || st[p] == '\f')) p++;
                kirje.Voti = Unescape(voti.ToString());
                kirje.Vaartus = Unescape(st.Substring(p));
                kirjed.Add(kirje);
            }
            return kirjed;
        }

        public static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char d = s[++i];
                switch (d)
                {
                    case 't': sb.Append('\t'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        int kood;
                        if (i + 4 < s.Length && int.TryParse(s.Substring(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out kood))
                        {
                            sb.Append((char)kood);
                            i += 4;
                        }
                        else sb.Append('u');
                        break;
                    default: sb.Append(d); break;
                }
            }
            return sb.ToString();
        }

        public static string Escape(string s, bool voti)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '=': case ':': case '#': case '!':
                        sb.Append('\\').Append(c); break;
                    case ' ':
                        if (voti || i == 0) sb.Append("\\ "); else sb.Append(' ');
                        break;
                    default:
                        if (c < 32 || c > 126) sb.Append("\\u").Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Keys are compared ordinally, and for a repeated key the last occurrence wins.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, string> Loe(string text)
        {
            var d = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var k in Parsi(LoomulikudRead(text ?? "")))
                if (k.Voti != null) d[k.Voti] = k.Vaartus;
            return d;
        }

        /// <summary>Kirjutab olemasolevad võtmed nende kohale; uued võtmed lisatakse faili lõppu.</summary>
        public static string Muuda(string text, params System.Collections.Generic.KeyValuePair<string, string>[] muudatused)
        {
            // Every entry with a matching key is rewritten, duplicates included, and its
            // continuation lines are removed. For a key already in the file, a later pair wins
            // over an earlier one.
            text = text ?? "";
            var read = LoomulikudRead(text);
            var kirjed = Parsi(read);
            var asenda = new System.Collections.Generic.Dictionary<int, string>();
            var jata = new System.Collections.Generic.HashSet<int>();
            var lisa = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();

            foreach (var paar in muudatused)
            {
                bool leitud = false;
                foreach (var kirje in kirjed)
                {
                    if (kirje.Voti != paar.Key) continue;
                    string eelmine = read[kirje.Lopp];
                    // The rewritten entry keeps the line ending of its last physical line; an
                    // unterminated final line gets \n.
                    string reavahetus = eelmine.Substring(IlmaReavahetuseta(eelmine).Length);
                    if (reavahetus.Length == 0) reavahetus = "\n";
                    asenda[kirje.Algus] = Escape(paar.Key, true) + "=" + Escape(paar.Value, false) + reavahetus;
                    for (int i = kirje.Algus + 1; i <= kirje.Lopp; i++) jata.Add(i);
                    leitud = true;
                }
                if (!leitud) lisa.Add(paar);
            }
            var valjund = new StringBuilder();
            string reavahetus2 = "\n";
            for (int i = 0; i < read.Count; i++)
            {
                // Appended keys use \r\n if any line of the file uses \r\n, and \n otherwise.
                if (read[i].EndsWith("\r\n")) reavahetus2 = "\r\n";
                if (jata.Contains(i)) continue;
                string uus;
                valjund.Append(asenda.TryGetValue(i, out uus) ? uus : read[i]);
            }
            if (lisa.Count > 0)
            {
                if (valjund.Length > 0 && valjund[valjund.Length - 1] != '\n') valjund.Append(reavahetus2);
                foreach (var paar in lisa)
                    valjund.Append(Escape(paar.Key, true)).Append('=').Append(Escape(paar.Value, false)).Append(reavahetus2);
            }
            return valjund.ToString();
        }
    }
}
