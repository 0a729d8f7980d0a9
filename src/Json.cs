using System;
using System.Collections.Generic;
using System.Globalization;

namespace Jaldarel.Core
{
    /// <summary>Minimaalne JSON mudel. Võtmete järjekord säilib.</summary>
    public abstract class JsonNode
    {
        public virtual string AsString { get { throw new InvalidOperationException("JSON väärtus ei ole string"); } }
        public JsonObject AsObject { get { var o = this as JsonObject; return o ?? throw new InvalidOperationException("JSON väärtus ei ole objekt"); } }
        public JsonArray AsArray { get { var a = this as JsonArray; return a ?? throw new InvalidOperationException("JSON väärtus ei ole massiiv"); } }
        public override string ToString() { return Json.Write(this, true, true); }
        public abstract JsonNode Clone();
    }

    public sealed class JsonObject : JsonNode, IEnumerable<KeyValuePair<string, JsonNode>>
    {
        private readonly List<KeyValuePair<string, JsonNode>> items = new List<KeyValuePair<string, JsonNode>>();
        public int Count { get { return items.Count; } }
        public IEnumerable<string> Keys { get { foreach (var kv in items) yield return kv.Key; } }

        private int IndexOf(string key)
        {
            for (int i = 0; i < items.Count; i++) if (items[i].Key == key) return i;
            return -1;
        }

        public bool ContainsKey(string key) { return IndexOf(key) >= 0; }

        public JsonNode this[string key]
        {
            get { int i = IndexOf(key); return i < 0 ? null : items[i].Value; }
            set
            {
                // C# null salvestatakse JsonNull-ina, et väärtused poleks kunagi null
                if (value == null) value = JsonNull.Instance;
                int i = IndexOf(key);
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

        public string GetString(string key) { var n = this[key] as JsonString; return n == null ? null : n.Value; }
        public JsonObject GetObject(string key) { return this[key] as JsonObject; }
        public JsonArray GetArray(string key) { return this[key] as JsonArray; }

        public JsonObject Obj(string key)
        {
            var o = this[key] as JsonObject;
            if (o != null) return o;
            o = new JsonObject();
            this[key] = o;
            return o;
        }

        public JsonObject Set(string key, string value) { this[key] = new JsonString(value); return this; }
        public JsonObject Set(string key, long value) { this[key] = new JsonNumber(value.ToString(CultureInfo.InvariantCulture)); return this; }
        public JsonObject Set(string key, bool value) { this[key] = value ? JsonBool.True : JsonBool.False; return this; }
        public JsonObject Set(string key, JsonNode value) { this[key] = value; return this; }

        public IEnumerator<KeyValuePair<string, JsonNode>> GetEnumerator() { return items.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return items.GetEnumerator(); }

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
        public JsonString(string v) { Value = v ?? throw new ArgumentNullException("v"); }
        public override string AsString { get { return Value; } }
        public override JsonNode Clone() { return this; }
    }

    public sealed class JsonNumber : JsonNode
    {
        public readonly string Raw;
        public JsonNumber(string raw) { Raw = raw; }
        public long AsLong { get { return long.Parse(Raw, NumberStyles.Integer, CultureInfo.InvariantCulture); } }
        public override JsonNode Clone() { return this; }
    }

    public sealed class JsonBool : JsonNode
    {
        public readonly bool Value;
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

    public sealed class JsonException : Exception
    {
        public JsonException(string msg) : base(msg) { }
    }
}
