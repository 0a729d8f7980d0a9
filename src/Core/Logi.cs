/*
 * Formats log lines with a local timestamp and a level, then hands them to the subscribers of
 * Rida. Faili builds an instance whose subscriber appends each line to a file, under a lock so
 * that concurrent lines do not interleave.
 */
using System;
using System.IO;

namespace Jaldarel.Core
{
    /// <summary>
    /// Annab logirea edasi kuulajatele (logifail, UI).
    /// </summary>
    public sealed class Logi
    {
        public event Action<string> Rida;

        public void Info(string s) { Kirjuta("INFO", s); }
        public void Hoiatus(string s) { Kirjuta("HOIATUS", s); }
        public void Viga(string s) { Kirjuta("VIGA", s); }

        private void Kirjuta(string tase, string s)
        {
            // A line with no subscribers is dropped.
            string rida = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + tase + "] " + s;
            var h = Rida;
            if (h != null) h(rida);
        }

        /// <summary>
        /// A log file larger than 2,000,000 bytes is deleted at creation so it starts again empty.
        /// Errors during setup and while writing are swallowed, so a failing file does not break
        /// the caller.
        /// </summary>
        public static Logi Faili(string path)
        {
            var logi = new Logi();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                if (File.Exists(path) && new FileInfo(path).Length > 2 * 1000 * 1000)
                    File.Delete(path);
            }
            catch (Exception) { }
            object lukk = new object();
            logi.Rida += r =>
            {
                lock (lukk)
                {
                    try { File.AppendAllText(path, r + Environment.NewLine, Failid.Utf8); }
                    catch (Exception) { }
                }
            };
            return logi;
        }
    }
}
