/*
 * A small JSON document model with a hand-written parser and writer. JsonObject keeps its members
 * in insertion order, so written output follows the order in which keys were read or set.
 * JsonNumber keeps the literal text, so numbers are written back exactly as parsed. Json.Parse
 * walks the text with one index passed by ref through recursive helpers and rejects trailing text.
 * Json.Write renders a tree either compact or indented by two spaces per level. String, number,
 * boolean and null nodes are immutable, and Clone shares them while copying objects and arrays.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Jaldarel.Core
{
    /// <summary>Minimaalne JSON mudel. Võtmete järjekord säilib.</summary>
    public abstract class JsonNode
    {
        /// <summary>
        /// Throws unless overridden, and only JsonString overrides it.
        /// </summary>
        public virtual string AsString { get { throw new InvalidOperationException("JSON väärtus ei ole string"); } }
        /// <summary>
        /// Casts or throws InvalidOperationException instead of returning null.
        /// </summary>
        public JsonObject AsObject { get { var o = this as JsonObject; return o ?? throw new InvalidOperationException("JSON väärtus ei ole objekt"); } }
        public JsonArray AsArray { get { var a = this as JsonArray; return a ?? throw new InvalidOperationException("JSON väärtus ei ole massiiv"); } }
        /// <summary>
        /// Produces indented text with a trailing newline.
        /// </summary>
        public override string ToString() { return Json.Write(this, true, true); }
        public abstract JsonNode Clone();
    }

    public sealed class JsonObject : JsonNode, IEnumerable<KeyValuePair<string, JsonNode>>
    {
        /// <summary>
        /// A list of pairs keeps the key order, and each lookup scans it, so cost grows with the
        /// member count.
        /// </summary>
        private readonly List<KeyValuePair<string, JsonNode>> items = new List<KeyValuePair<string, JsonNode>>();
        public int Count { get { return items.Count; } }
        public IEnumerable<string> Keys { get { foreach (var kv in items) yield return kv.Key; } }

        private int IndexOf(string key)
        {
            // Keys are compared with ordinal ==, so lookups are case-sensitive.
            for (int i = 0; i < items.Count; i++) if (items[i].Key == key) return i;
            return -1;
        }

        public bool ContainsKey(string key) { return IndexOf(key) >= 0; }

        public JsonNode this[string key]
        {
            // A missing key yields C# null, while a key set to null holds JsonNull; ContainsKey
            // tells the two apart.
            get { int i = IndexOf(key); return i < 0 ? null : items[i].Value; }
            set
            {
                // C# null salvestatakse JsonNull-ina, et väärtused poleks kunagi null
                if (value == null) value = JsonNull.Instance;
                int i = IndexOf(key);
                // Overwriting keeps the key's original position, and a new key is appended at the
                // end.
                if (i >= 0) items[i] = new KeyValuePair<string, JsonNode>(key, value);
                else items.Add(new KeyValuePair<string, JsonNode>(key, value));
            }
        }

        public bool Remove(string key)
        {
            int i = IndexOf(key);
            if (i < 0) return false;
            items.RemoveAt(i);
            return true;
        }

        /// <summary>
        /// Each of these returns null both for a missing key and for a value of another type.
        /// </summary>
        public string GetString(string key) { var n = this[key] as JsonString; return n == null ? null : n.Value; }
        public JsonObject GetObject(string key) { return this[key] as JsonObject; }
        public JsonArray GetArray(string key) { return this[key] as JsonArray; }

        /// <summary>
        /// Returns the object at key, replacing any non-object value there with a new empty object,
        /// so calls can be chained to build nested paths.
        /// </summary>
        public JsonObject Obj(string key)
        {
            var o = this[key] as JsonObject;
            if (o != null) return o;
            o = new JsonObject();
            this[key] = o;
            return o;
        }

        public JsonObject Set(string key, string value) { this[key] = new JsonString(value); return this; }
        /// <summary>
        /// Formatted with the invariant culture, so no group separators or locale-specific minus
        /// signs appear.
        /// </summary>
        public JsonObject Set(string key, long value) { this[key] = new JsonNumber(value.ToString(CultureInfo.InvariantCulture)); return this; }
        public JsonObject Set(string key, bool value) { this[key] = value ? JsonBool.True : JsonBool.False; return this; }
        public JsonObject Set(string key, JsonNode value) { this[key] = value; return this; }

        public IEnumerator<KeyValuePair<string, JsonNode>> GetEnumerator() { return items.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return items.GetEnumerator(); }

        /// <summary>
        /// Copies the member list recursively; leaf nodes are shared.
        /// </summary>
        public override JsonNode Clone()
        {
            var o = new JsonObject();
            foreach (var kv in items) o.items.Add(new KeyValuePair<string, JsonNode>(kv.Key, kv.Value.Clone()));
            return o;
        }
    }

    public sealed class JsonArray : JsonNode, IEnumerable<JsonNode>
    {
        public readonly List<JsonNode> Items = new List<JsonNode>();
        public JsonArray() { }
        public JsonArray(IEnumerable<JsonNode> items) { Items.AddRange(items); }

        public int Count { get { return Items.Count; } }
        public JsonNode this[int i] { get { return Items[i]; } set { Items[i] = value; } }
        public void Add(JsonNode n) { Items.Add(n); }
        public void Add(string s) { Items.Add(new JsonString(s)); }
        public IEnumerator<JsonNode> GetEnumerator() { return Items.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return Items.GetEnumerator(); }
        public override JsonNode Clone()
        {
            var a = new JsonArray();
            foreach (var n in Items) a.Items.Add(n.Clone());
            return a;
        }
    }

    public sealed class JsonString : JsonNode
    {
        public readonly string Value;
        /// <summary>
        /// Rejecting null keeps every string value non-null for the writer.
        /// </summary>
        public JsonString(string v) { Value = v ?? throw new ArgumentNullException("v"); }
        public override string AsString { get { return Value; } }
        public override JsonNode Clone() { return this; }
    }

    public sealed class JsonNumber : JsonNode
    {
        /// <summary>
        /// Raw is kept exactly as parsed, e.g. "1.5e3"; AsLong accepts only integer text and throws
        /// FormatException for that value.
        /// </summary>
        public readonly string Raw;
        public JsonNumber(string raw) { Raw = raw; }
        public long AsLong { get { return long.Parse(Raw, NumberStyles.Integer, CultureInfo.InvariantCulture); } }
        public override JsonNode Clone() { return this; }
    }

    public sealed class JsonBool : JsonNode
    {
        public readonly bool Value;
        /// <summary>
        /// The private constructor leaves True and False as the only instances, so reference
        /// comparison is enough; JsonNull.Instance works the same way.
        /// </summary>
        private JsonBool(bool v) { Value = v; }
        public static readonly JsonBool True = new JsonBool(true);
        public static readonly JsonBool False = new JsonBool(false);
        public override JsonNode Clone() { return this; }
    }

    public sealed class JsonNull : JsonNode
    {
        public static readonly JsonNull Instance = new JsonNull();
        private JsonNull() { }
        public override JsonNode Clone() { return this; }
    }

    /// <summary>JSON lugemine ja kirjutamine ülaltoodud mudelisse.</summary>
    public static class Json
    {
        /// <summary>
        /// Parses one value, skips trailing whitespace, and throws if anything follows, so "{} x"
        /// fails at index 3; a null text throws as well.
        /// </summary>
        public static JsonNode Parse(string text)
        {
            if (text == null) throw new JsonException("JSON puudub");
            int i = 0;
            JsonNode n = Vaartus(text, ref i);
            Tyhik(text, ref i);
            if (i < text.Length) throw new JsonException("JSON lõpus on üleliigne tekst (" + i + ")");
            return n;
        }

        public static JsonObject ParseObject(string text)
        {
            // Throws when the top-level value is not an object.
            return Parse(text) as JsonObject ?? throw new JsonException("JSON ei ole objekt");
        }

        /// <summary>
        /// Only the four JSON whitespace characters are skipped.
        /// </summary>
        private static void Tyhik(string t, ref int i)
        {
            while (i < t.Length && (t[i] == ' ' || t[i] == '\t' || t[i] == '\n' || t[i] == '\r')) i++;
        }

        private static JsonException Viga(string t, int i)
        {
            // The message gives the position, or says the text ended early when the index has
            // reached the end.
            return new JsonException(i < t.Length ? "vigane JSON kohal " + i : "JSON lõppes ootamatult");
        }

        /// <summary>
        /// Dispatches on the first non-space character and returns with i just past the value. A
        /// duplicate key keeps the last value at the first key's position. Empty containers are
        /// handled before the loop, so a trailing comma such as "[1,]" fails when Arv finds ']'
        /// instead of a digit.
        /// </summary>
        private static JsonNode Vaartus(string t, ref int i)
        {
            Tyhik(t, ref i);
            if (i >= t.Length) throw Viga(t, i);
            char c = t[i];
            if (c == '{')
            {
                var o = new JsonObject();
                i++;
                Tyhik(t, ref i);
                if (i < t.Length && t[i] == '}') { i++; return o; }
                while (true)
                {
                    Tyhik(t, ref i);
                    if (i >= t.Length || t[i] != '"') throw Viga(t, i);
                    string voti = Tekst(t, ref i);
                    Tyhik(t, ref i);
                    if (i >= t.Length || t[i] != ':') throw Viga(t, i);
                    i++;
                    o[voti] = Vaartus(t, ref i);
                    Tyhik(t, ref i);
                    if (i < t.Length && t[i] == ',') { i++; continue; }
                    if (i < t.Length && t[i] == '}') { i++; return o; }
                    throw Viga(t, i);
                }
            }
            if (c == '[')
            {
                var a = new JsonArray();
                i++;
                Tyhik(t, ref i);
                if (i < t.Length && t[i] == ']') { i++; return a; }
                while (true)
                {
                    a.Add(Vaartus(t, ref i));
                    Tyhik(t, ref i);
                    if (i < t.Length && t[i] == ',') { i++; continue; }
                    if (i < t.Length && t[i] == ']') { i++; return a; }
                    throw Viga(t, i);
                }
            }
            if (c == '"') return new JsonString(Tekst(t, ref i));
            if (Sona(t, ref i, "true")) return JsonBool.True;
            if (Sona(t, ref i, "false")) return JsonBool.False;
            if (Sona(t, ref i, "null")) return JsonNull.Instance;
            return Arv(t, ref i);
        }

        /// <summary>
        /// Compares s.Length characters at i; on a match it moves i past the word, otherwise i is
        /// unchanged.
        /// </summary>
        private static bool Sona(string t, ref int i, string s)
        {
            if (string.CompareOrdinal(t, i, s, 0, s.Length) != 0) return false;
            i += s.Length;
            return true;
        }

        // Number jääb toorena alles: -?(0|[1-9]\d*)(\.\d+)?([eE][+-]?\d+)?
        private static JsonNumber Arv(string t, ref int i)
        {
            int algus = i;
            if (i < t.Length && t[i] == '-') i++;
            if (i < t.Length && t[i] == '0') i++;
            else if (!Numbrid(t, ref i)) throw Viga(t, i);
            if (i < t.Length && t[i] == '.')
            {
                i++;
                if (!Numbrid(t, ref i)) throw Viga(t, i);
            }
            if (i < t.Length && (t[i] == 'e' || t[i] == 'E'))
            {
                i++;
                if (i < t.Length && (t[i] == '+' || t[i] == '-')) i++;
                if (!Numbrid(t, ref i)) throw Viga(t, i);
            }
            return new JsonNumber(t.Substring(algus, i - algus));
        }

        /// <summary>
        /// Moves past ASCII digits and reports whether at least one was read.
        /// </summary>
        private static bool Numbrid(string t, ref int i)
        {
            int algus = i;
            while (i < t.Length && t[i] >= '0' && t[i] <= '9') i++;
            return i > algus;
        }

        private static string Tekst(string t, ref int i)
        {
            var sb = new System.Text.StringBuilder();
            i++;
            while (true)
            {
                if (i >= t.Length) throw Viga(t, i);
                char c = t[i++];
                if (c == '"') return sb.ToString();
                if (c < ' ') throw Viga(t, i - 1);
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= t.Length) throw Viga(t, i);
                char e = t[i++];
                switch (e)
                {
                    case '"': case '\\': case '/': sb.Append(e); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        int kood;
                        if (i + 4 > t.Length || !int.TryParse(t.Substring(i, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out kood))
                            throw Viga(t, i);
                        sb.Append((char)kood);
                        i += 4;
                        break;
                    default: throw Viga(t, i - 1);
                }
            }
        }

        /// <summary>
        /// pretty adds newlines and two-space indentation; trailingNewline appends one '\n' after
        /// the whole document.
        /// </summary>
        public static string Write(JsonNode n, bool pretty, bool trailingNewline)
        {
            var sb = new System.Text.StringBuilder();
            Kirjuta(sb, n, pretty, 0);
            if (trailingNewline) sb.Append('\n');
            return sb.ToString();
        }

        private static void Reavahetus(System.Text.StringBuilder sb, bool pretty, int tase)
        {
            if (pretty) sb.Append('\n').Append(' ', tase * 2);
        }

        /// <summary>
        /// Empty objects and arrays come out as {} and [] because the closing line break is added
        /// only after at least one member. Any node that is not an object, array, string, number or
        /// boolean, such as JsonNull, is written as null.
        /// </summary>
        private static void Kirjuta(System.Text.StringBuilder sb, JsonNode n, bool pretty, int tase)
        {
            if (n is JsonObject o)
            {
                sb.Append('{');
                bool esimene = true;
                foreach (var kv in o)
                {
                    if (!esimene) sb.Append(',');
                    esimene = false;
                    Reavahetus(sb, pretty, tase + 1);
                    KirjutaTekst(sb, kv.Key);
                    sb.Append(pretty ? ": " : ":");
                    Kirjuta(sb, kv.Value, pretty, tase + 1);
                }
                if (!esimene) Reavahetus(sb, pretty, tase);
                sb.Append('}');
            }
            else if (n is JsonArray a)
            {
                sb.Append('[');
                for (int i = 0; i < a.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    Reavahetus(sb, pretty, tase + 1);
                    Kirjuta(sb, a[i], pretty, tase + 1);
                }
                if (a.Count > 0) Reavahetus(sb, pretty, tase);
                sb.Append(']');
            }
            else if (n is JsonString s) KirjutaTekst(sb, s.Value);
            else if (n is JsonNumber x) sb.Append(x.Raw);
            else if (n is JsonBool b) sb.Append(b.Value ? "true" : "false");
            else sb.Append("null");
        }

        private static void KirjutaTekst(System.Text.StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                if (c == '"') sb.Append("\\\"");
                else if (c == '\\') sb.Append("\\\\");
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else sb.Append(c);
            }
            sb.Append('"');
        }
    }

    public sealed class JsonException : Exception
    {
        /// <summary>
        /// Raised by the parser for missing, malformed or trailing text.
        /// </summary>
        public JsonException(string msg) : base(msg) { }
    }
}
