using System;
using System.Collections.Generic;
using System.IO;

namespace Jaldarel.Core
{
    /// <summary>
    /// Minecrafti servers.dat (pakkimata big-endian NBT) lugemine ja serveri lisamine.
    /// Olemasolevad kirjed ja sildid jäävad täpselt samaks (järjekord, tüübid, väärtused).
    /// </summary>
    public static class ServersDat
    {
        // Üks NBT silt: tüüp 0–12 ja väärtus. Float/Double hoitakse bittidena (int/long),
        // et NaN-id jm jääksid baidi pealt samaks.
        private sealed class Silt
        {
            public byte Tyyp;
            public object Vaartus;
            public byte ListiTyyp; // ainult tüübi 9 (List) puhul: elementide tüüp
        }

        /// <summary>
        /// Lisab serveri {name, ip}, kui ühelgi kirjel pole sama ip-d (täpne võrdlus).
        /// Tühi, puuduv või loetamatu sisend annab uue faili. Kui midagi ei muutu,
        /// tagastatakse vana massiiv ise.
        /// </summary>
        public static byte[] LisaServer(byte[] vana, string nimi, string aadress, out bool muutus)
        {
            // The root name is written back unchanged.
            string juureNimi = "";
            List<KeyValuePair<string, Silt>> juur = null;
            Silt serverid = null;
            if (vana != null && vana.Length > 0)
            {
                try
                {
                    // Juursildi järel olevad lisabaidid lubatakse ja jäetakse vahele:
                    // kirjed jäävad alles, kuid serveri lisamisel lisabaite tagasi ei kirjutata.
                    var r = new BinaryReader(new MemoryStream(vana, false));
                    if (r.ReadByte() != 10) throw new InvalidDataException("juur pole Compound");
                    juureNimi = LoeTekst(r);
                    juur = (List<KeyValuePair<string, Silt>>)LoeSilt(r, 10).Vaartus;
                    foreach (var kv in juur)
                        if (kv.Key == "servers") serverid = kv.Value;
                    if (serverid != null)
                    {
                        if (serverid.Tyyp != 9) throw new InvalidDataException("servers pole List");
                        var el = (List<Silt>)serverid.Vaartus;
                        // An empty End-typed list is retyped to Compound so a server can be added.
                        // It is then written back as a Compound list.
                        if (serverid.ListiTyyp == 0 && el.Count == 0) serverid.ListiTyyp = 10;
                        if (serverid.ListiTyyp != 10) throw new InvalidDataException("servers pole Compoundide List");
                    }
                }
                catch (Exception e) when (e is InvalidDataException || e is EndOfStreamException || e is InvalidCastException)
                {
                    // loetamatu: alusta uuest failist
                    juureNimi = "";
                    // Exception types other than the three caught above still reach the caller.
                    juur = null;
                    serverid = null;
                }
            }
            if (juur == null) juur = new List<KeyValuePair<string, Silt>>();
            if (serverid == null)
            {
                serverid = new Silt { Tyyp = 9, ListiTyyp = 10, Vaartus = new List<Silt>() };
                juur.Add(new KeyValuePair<string, Silt>("servers", serverid));
            }

            // kas sama ip on juba olemas?
            var kirjed = (List<Silt>)serverid.Vaartus;
            // Every entry is a Compound, because the list type was checked above. An ip that is
            // not a string is ignored.
            foreach (Silt kirje in kirjed)
                foreach (var kv in (List<KeyValuePair<string, Silt>>)kirje.Vaartus)
                    if (kv.Key == "ip" && kv.Value.Tyyp == 8 && string.Equals((string)kv.Value.Vaartus, aadress, StringComparison.Ordinal))
                    {
                        muutus = false;
                        return vana;
                    }

            var uus = new List<KeyValuePair<string, Silt>>
            {
                new KeyValuePair<string, Silt>("name", new Silt { Tyyp = 8, Vaartus = nimi ?? "" }),
                new KeyValuePair<string, Silt>("ip", new Silt { Tyyp = 8, Vaartus = aadress }),
            };
            kirjed.Add(new Silt { Tyyp = 10, Vaartus = uus });
            muutus = true;

            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
            {
                w.Write((byte)10);
                KirjutaTekst(w, juureNimi);
                // Writes the root's children followed by its End tag, the same layout LoeSilt
                // reads.
                KirjutaSisu(w, new Silt { Tyyp = 10, Vaartus = juur });
            }
            return ms.ToArray();
        }

        // --- lugemine (big-endian käsitsi) ---

        private static byte[] Loe(BinaryReader r, int n)
        {
            byte[] b = r.ReadBytes(n);
            // ReadBytes returns fewer bytes at the end of the stream instead of throwing.
            if (b.Length != n) throw new EndOfStreamException();
            return b;
        }

        private static long LoeArv(BinaryReader r, int n)
        {
            long v = 0;
            // Big-endian and unsigned. Callers cast to the signed width, so FF FE read as 2 bytes
            // becomes (short)-2.
            foreach (byte x in Loe(r, n)) v = (v << 8) | x;
            return v;
        }

        private static int Pikkus(BinaryReader r, int elemendiSuurus)
        {
            int n = (int)LoeArv(r, 4);
            // Rejects negative counts and counts that need more bytes than remain, so a corrupt
            // length cannot force a huge allocation. 1000 longs need 8000 bytes left.
            if (n < 0 || (long)n * elemendiSuurus > r.BaseStream.Length - r.BaseStream.Position)
                throw new InvalidDataException("vigane pikkus");
            return n;
        }

        private static Silt LoeSilt(BinaryReader r, byte tyyp)
        {
            var s = new Silt { Tyyp = tyyp };
            switch (tyyp)
            {
                case 1: s.Vaartus = r.ReadByte(); break;
                case 2: s.Vaartus = (short)LoeArv(r, 2); break;
                case 3: case 5: s.Vaartus = (int)LoeArv(r, 4); break;
                case 4: case 6: s.Vaartus = LoeArv(r, 8); break;
                case 7: s.Vaartus = Loe(r, Pikkus(r, 1)); break;
                case 8: s.Vaartus = LoeTekst(r); break;
                case 9:
                    s.ListiTyyp = r.ReadByte();
                    int n = Pikkus(r, 1); // iga element on vähemalt 1 bait
                    // Element types above 12 are invalid, as is an End-typed list that has
                    // elements.
                    if (s.ListiTyyp > 12 || (s.ListiTyyp == 0 && n > 0)) throw new InvalidDataException("vigane List");
                    var el = new List<Silt>(n);
                    for (int i = 0; i < n; i++) el.Add(LoeSilt(r, s.ListiTyyp));
                    s.Vaartus = el;
                    break;
                case 10:
                    var c = new List<KeyValuePair<string, Silt>>();
                    // Each child is a type byte, a name and a payload. Type 0 ends the Compound.
                    for (byte t; (t = r.ReadByte()) != 0;)
                        c.Add(new KeyValuePair<string, Silt>(LoeTekst(r), LoeSilt(r, t)));
                    s.Vaartus = c;
                    break;
                case 11:
                    var ia = new int[Pikkus(r, 4)];
                    for (int i = 0; i < ia.Length; i++) ia[i] = (int)LoeArv(r, 4);
                    s.Vaartus = ia;
                    break;
                case 12:
                    var la = new long[Pikkus(r, 8)];
                    for (int i = 0; i < la.Length; i++) la[i] = LoeArv(r, 8);
                    s.Vaartus = la;
                    break;
                default: throw new InvalidDataException("tundmatu silt " + tyyp);
            }
            return s;
        }

        // Javas modified UTF-8: U+0000 kui C0 80, UTF-16 koodiühikud eraldi 1–3 baidina
        private static string LoeTekst(BinaryReader r)
        {
            // The length prefix is an unsigned 16-bit byte count.
            byte[] b = Loe(r, (int)LoeArv(r, 2));
            var sb = new System.Text.StringBuilder(b.Length);
            for (int i = 0; i < b.Length;)
            {
                int x = b[i++];
                if (x < 0x80) { sb.Append((char)x); continue; }
                // Only the 1- to 3-byte forms are accepted. Characters outside the BMP arrive as
                // two 3-byte surrogates.
                int lisa = (x & 0xE0) == 0xC0 ? 1 : (x & 0xF0) == 0xE0 ? 2 : -1;
                if (lisa < 0 || i + lisa > b.Length) throw new InvalidDataException("vigane tekst");
                int c = x & (lisa == 1 ? 0x1F : 0x0F);
                for (int k = 0; k < lisa; k++, i++)
                {
                    if ((b[i] & 0xC0) != 0x80) throw new InvalidDataException("vigane tekst");
                    c = (c << 6) | (b[i] & 0x3F);
                }
                sb.Append((char)c);
            }
            return sb.ToString();
        }

        // --- kirjutamine ---

        private static void KirjutaArv(BinaryWriter w, long v, int n)
        {
            // Writes the low n bytes big-endian, so v=258 with n=2 gives 01 02.
            for (int i = n - 1; i >= 0; i--) w.Write((byte)(v >> (8 * i)));
        }

        private static void KirjutaSisu(BinaryWriter w, Silt s)
        {
            object v = s.Vaartus;
            switch (s.Tyyp)
            {
                case 1: w.Write((byte)v); break;
                case 2: KirjutaArv(w, (short)v, 2); break;
                case 3: case 5: KirjutaArv(w, (int)v, 4); break;
                case 4: case 6: KirjutaArv(w, (long)v, 8); break;
                case 7: KirjutaArv(w, ((byte[])v).Length, 4); w.Write((byte[])v); break;
                case 8: KirjutaTekst(w, (string)v); break;
                case 9:
                    // The element type is written even for an empty list.
                    w.Write(s.ListiTyyp);
                    KirjutaArv(w, ((List<Silt>)v).Count, 4);
                    foreach (Silt e in (List<Silt>)v) KirjutaSisu(w, e);
                    break;
                case 10:
                    foreach (var kv in (List<KeyValuePair<string, Silt>>)v)
                    {
                        // Same order as the reader: type byte, then name, then payload.
                        w.Write(kv.Value.Tyyp);
                        KirjutaTekst(w, kv.Key);
                        KirjutaSisu(w, kv.Value);
                    }
                    w.Write((byte)0);
                    break;
                case 11: KirjutaArv(w, ((int[])v).Length, 4); foreach (int x in (int[])v) KirjutaArv(w, x, 4); break;
                case 12: KirjutaArv(w, ((long[])v).Length, 4); foreach (long x in (long[])v) KirjutaArv(w, x, 8); break;
            }
        }

        private static void KirjutaTekst(BinaryWriter w, string s)
        {
            var b = new List<byte>(s.Length);
            foreach (char c in s)
            {
                // U+0000 falls through to the two-byte branch and is written as C0 80, as the
                // reader expects.
                if (c != 0 && c < 0x80) b.Add((byte)c);
                else if (c < 0x800) { b.Add((byte)(0xC0 | (c >> 6))); b.Add((byte)(0x80 | (c & 0x3F))); }
                else { b.Add((byte)(0xE0 | (c >> 12))); b.Add((byte)(0x80 | ((c >> 6) & 0x3F))); b.Add((byte)(0x80 | (c & 0x3F))); }
            }
            KirjutaArv(w, b.Count, 2);
            w.Write(b.ToArray());
        }
    }
}
