/*
 * Reads and updates plain text made of "key:value" lines. Both methods turn CRLF into LF before
 * splitting, and both match a key only against the text before a line's first colon. Loe returns
 * the rest of the first matching line. Uhenda rewrites matching lines or appends new ones.
 */
using System.Collections.Generic;
using System.Text;

namespace Jaldarel.Core
{
    public static class OptionsTxt
    {
        public static string Loe(string text, string key)
        {
            if (string.IsNullOrEmpty(text)) return null;
            foreach (string r in text.Replace("\r\n", "\n").Split('\n'))
            {
                int i = r.IndexOf(':');
                // A line that has no colon, or starts with one, is skipped. The value is
                // everything after the first colon, so for key "a" the line "a:b:c" yields "b:c".
                if (i > 0 && r.Substring(0, i) == key) return r.Substring(i + 1);
            }
            return null;
        }

        public static string Uhenda(string olemasolev, IList<KeyValuePair<string, string>> muudatused)
        {
            var read = new List<string>();
            if (!string.IsNullOrEmpty(olemasolev))
            {
                string t = olemasolev.Replace("\r\n", "\n");
                // Only one trailing newline is removed, so the split does not produce an empty
                // last line.
                if (t.EndsWith("\n")) t = t.Substring(0, t.Length - 1);
                if (t.Length > 0) read.AddRange(t.Split('\n'));
            }
            foreach (var paar in muudatused)
            {
                bool leitud = false;
                for (int i = 0; i < read.Count; i++)
                {
                    int p = read[i].IndexOf(':');
                    // Every matching line is rewritten, not just the first, so duplicate keys all
                    // get the new value.
                    if (p > 0 && read[i].Substring(0, p) == paar.Key)
                    {
                        read[i] = paar.Key + ":" + paar.Value;
                        leitud = true;
                    }
                }
                if (!leitud) read.Add(paar.Key + ":" + paar.Value);
            }
            var sb = new StringBuilder();
            // Each line gets a trailing '\n'. Empty input with no changes returns an empty string.
            foreach (string r in read) sb.Append(r).Append('\n');
            return sb.ToString();
        }
    }
}
