using System.IO;

namespace Jaldarel.Core
{
    /// <summary>Paigaldaja failid nime järgi.</summary>
    public interface IVara
    {
        Stream Ava(string nimi);
    }

    /// <summary>
    /// Vara, mille failid on exe sisse manustatud: nimi on ressursi nimi.
    /// </summary>
    public sealed class ManusVara : IVara
    {
        public Stream Ava(string nimi)
        {
            // Never returns null: a missing resource becomes FileNotFoundException naming it. The
            // caller disposes the stream.
            Stream s = typeof(ManusVara).Assembly.GetManifestResourceStream(nimi);
            if (s == null) throw new FileNotFoundException("varas puudub " + nimi);
            return s;
        }
    }
}
