/*
 * Tests add a server entry to a binary NBT server list and compare the result byte for byte. Nbt
 * builds expected bytes by hand, and Fail wraps entries in a root compound with a servers list
 * followed by an extra int tag. Adding the same server twice changes nothing, and null or
 * truncated input restarts from a fresh file holding only the new entry.
 */
using System.Collections.Generic;
using System.Text;
using Jaldarel.Core;
using Xunit;

namespace Jaldarel.Testid
{
    public class ServersDatTestid
    {
        // NBT baidid: byte jääb baidiks, string on NBT tekst, int ja long big-endian.
        private static byte[] Nbt(params object[] osad)
        {
            var b = new List<byte>();
            foreach (object o in osad)
            {
                if (o is byte x) b.Add(x);
                else if (o is string s) { b.Add((byte)(s.Length >> 8)); b.Add((byte)s.Length); b.AddRange(Encoding.ASCII.GetBytes(s)); }
                else if (o is int i) for (int n = 3; n >= 0; n--) b.Add((byte)(i >> (8 * n)));
                else if (o is long l) for (int n = 7; n >= 0; n--) b.Add((byte)(l >> (8 * n)));
            }
            return b.ToArray();
        }

        /// <summary>
        /// The old entry carries an extra byte tag and a long-array tag, so unknown tags inside an
        /// entry must survive.
        /// </summary>
        private static readonly object[] VanaKirje = { (byte)8, "name", "Vana", (byte)8, "ip", "vana.example", (byte)1, "hidden", (byte)0, (byte)12, "x", 1, 7L, (byte)0 };
        private static readonly object[] UusKirje = { (byte)8, "name", "Jaldarel", (byte)8, "ip", "mc.jaldarel.example", (byte)0 };

        private static byte[] Fail(int arv, params object[][] kirjed)
        {
            // A root compound with an empty name, then a list tag whose element type is compound
            // and whose length is arv.
            var osad = new List<object> { (byte)10, "", (byte)9, "servers", (byte)10, arv };
            foreach (object[] k in kirjed) osad.AddRange(k);
            // An int tag after the list and the end tag that closes the root, both of which must
            // be preserved.
            osad.AddRange(new object[] { (byte)3, "muu", 5, (byte)0 });
            return Nbt(osad.ToArray());
        }

        [Fact]
        public void LisabKorraJaHoiabTeisiKirjeidJaSilte()
        {
            bool muutus;
            byte[] uus = ServersDat.LisaServer(Fail(1, VanaKirje), "Jaldarel", "mc.jaldarel.example", out muutus);
            Assert.True(muutus);
            Assert.Equal(Fail(2, VanaKirje, UusKirje), uus);

            byte[] teist = ServersDat.LisaServer(uus, "Jaldarel", "mc.jaldarel.example", out muutus);
            Assert.False(muutus);
            Assert.Equal(uus, teist);
        }

        [Fact]
        public void LoetamatuSisendAlustabUueFailiga()
        {
            bool muutus;
            byte[] tyhjast = ServersDat.LisaServer(null, "Jaldarel", "mc.jaldarel.example", out muutus);
            Assert.True(muutus);
            Assert.Equal(Nbt((byte)10, "", (byte)9, "servers", (byte)10, 1, (byte)8, "name", "Jaldarel", (byte)8, "ip", "mc.jaldarel.example", (byte)0, (byte)0), tyhjast);
            byte[] katki = Fail(1, VanaKirje);
            // Dropping the last nine bytes cuts into the root's tail, so the input is unreadable
            // and yields the same fresh file as null.
            Assert.Equal(tyhjast, ServersDat.LisaServer(new List<byte>(katki).GetRange(0, katki.Length - 9).ToArray(), "Jaldarel", "mc.jaldarel.example", out muutus));
            Assert.True(muutus);
        }
    }
}
