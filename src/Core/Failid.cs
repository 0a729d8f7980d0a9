/*
 * File helpers used across the installer: lowercase hex digests, writes that go to a temporary
 * sibling before replacing the target, encoding-aware text reads, and a probe for files held open
 * elsewhere. KirjutaBaidid and KopeeriVoog both finish through Asenda, the same step the
 * downloader uses to put a finished download in place.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Jaldarel.Core
{
    public static class Failid
    {
        /// <summary>
        /// Writes two lowercase hex digits per byte, so a 20-byte SHA-1 digest becomes 40
        /// characters.
        /// </summary>
        public static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            foreach (var x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        public static string Sha1(byte[] data)
        {
            using (var h = SHA1.Create()) return Hex(h.ComputeHash(data));
        }

        public static string Sha1(string path)
        {
            using (var h = SHA1.Create())
            using (var fs = File.OpenRead(path))
                return Hex(h.ComputeHash(fs));
        }

        public static string Sha256(string path)
        {
            using (var h = SHA256.Create())
            using (var fs = File.OpenRead(path))
                return Hex(h.ComputeHash(fs));
        }

        public static string Sha1(Stream s)
        {
            using (var h = SHA1.Create()) return Hex(h.ComputeHash(s));
        }

        /// <summary>
        /// A missing or unreadable file counts as a mismatch instead of throwing.
        /// </summary>
        public static bool Sha1Klapib(string path, string sha1)
        {
            if (!File.Exists(path)) return false;
            try { return string.Equals(Sha1(path), sha1, StringComparison.OrdinalIgnoreCase); }
            catch (IOException) { return false; }
        }

        /// <summary>
        /// UTF-8 without a byte order mark, used for every text write here and for log lines.
        /// </summary>
        public static readonly Encoding Utf8 = new UTF8Encoding(false);

        /// <summary>
        /// Writes to path plus ".jaldarel-tmp" first, so a write that fails partway leaves the
        /// target as it was.
        /// </summary>
        public static void KirjutaBaidid(string path, byte[] data)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            string tmp = path + ".jaldarel-tmp";
            File.WriteAllBytes(tmp, data);
            Asenda(tmp, path);
        }

        public static void KirjutaTekst(string path, string text)
        {
            KirjutaBaidid(path, Utf8.GetBytes(text));
        }

        /// <summary>
        /// Skips a leading UTF-8 byte order mark (EF BB BF) so it does not show up as a character
        /// in the text.
        /// </summary>
        public static string LoeTekst(string path)
        {
            byte[] b = File.ReadAllBytes(path);
            int i = (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) ? 3 : 0;
            return Utf8.GetString(b, i, b.Length - i);
        }

        /// <summary>
        /// Tries File.Replace first, which swaps the contents in one step. If that is unsupported
        /// or fails with an IOException, the target is deleted and the temp file moved in, which
        /// briefly leaves no target at all.
        /// </summary>
        public static void Asenda(string tmp, string target)
        {
            if (File.Exists(target))
            {
                try { File.Replace(tmp, target, null); return; }
                catch (PlatformNotSupportedException) { File.Delete(target); }
                catch (IOException) { File.Delete(target); }
            }
            File.Move(tmp, target);
        }

        public static void Varunda(string path)
        {
            // Keeps a single backup beside the file with the suffix ".jaldarel.bak", overwriting
            // any earlier one.
            if (File.Exists(path)) File.Copy(path, path + ".jaldarel.bak", true);
        }

        public static void KopeeriVoog(Stream src, string dest)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(dest));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            string tmp = dest + ".jaldarel-tmp";
            using (var fs = File.Create(tmp)) src.CopyTo(fs);
            Asenda(tmp, dest);
        }

        public static readonly Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");

        /// <summary>
        /// Tries strict UTF-8 first, which throws on invalid byte sequences, and falls back to
        /// Latin-1, which accepts any byte. The chosen encoding is returned so that a later write
        /// can keep the file's encoding.
        /// </summary>
        public static string LoeProperties(string path, out Encoding enc)
        {
            byte[] b = File.ReadAllBytes(path);
            try
            {
                var text = new UTF8Encoding(false, true).GetString(b);
                enc = Utf8;
                return text;
            }
            catch (DecoderFallbackException)
            {
                enc = Latin1;
                return Latin1.GetString(b);
            }
        }

        /// <summary>
        /// Opening read-write with no sharing fails while another process holds the file. The low
        /// 16 bits of HResult are the Windows error code, where 32 and 33 are the sharing and lock
        /// violations. Any other failure, including access denied, is reported as not locked.
        /// </summary>
        public static bool OnLukus(string path)
        {
            if (!File.Exists(path)) return false;
            try
            {
                using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                return false;
            }
            catch (IOException e)
            {
                int kood = e.HResult & 0xFFFF;
                return kood == 32 || kood == 33;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Returns true when every character is at or below '~', so control characters count as
        /// ASCII and an empty string yields true.
        /// </summary>
        public static bool OnAscii(string s)
        {
            foreach (char c in s) if (c > '~') return false;
            return true;
        }
    }
}
