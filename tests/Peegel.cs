/*
 * Test helpers find the repository root by walking up from the test binary's folder until one
 * holds a stubs directory. They also load the launcher settings from the embedded seadistus.json
 * and build a log whose lines go into a caller's list. Peegel takes the host and port of the first
 * JRE URL in those settings and listens there. A background thread serves files from stubs/peegel
 * until Dispose closes the listener, and xUnit shares one instance across the peegel collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using Jaldarel.Core;
using Xunit;

namespace Jaldarel.Testid
{
    /// <summary>Testide abi: repo kaustad, seadistus ja logi.</summary>
    public static class Abi
    {
        public static string Repo(params string[] osad)
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd(Path.DirectorySeparatorChar));
            var tee = new List<string> { d };
            tee.AddRange(osad);
            return Path.Combine(tee.ToArray());
        }

        public static Seadistus Seadistus()
        {
            using (var r = new StreamReader(new ManusVara().Ava("seadistus.json"), Failid.Utf8)) return Jaldarel.Core.Seadistus.Parse(r.ReadToEnd());
        }

        public static Logi Logi(List<string> read)
        {
            var logi = new Logi();
            // Locking the list keeps adds from colliding if the log raises Rida on more than one
            // thread.
            logi.Rida += r => { lock (read) read.Add(r); };
            return logi;
        }
    }

    /// <summary>Allalaadimispeeglid: stubs/peegel seadistuse pordil, nagu README käsk seda teenindab.</summary>
    public sealed class Peegel : IDisposable
    {
        private readonly HttpListener kuulaja = new HttpListener();

        public Peegel()
        {
            var uri = new Uri(Abi.Seadistus().JreUrlid[0]);
            kuulaja.Prefixes.Add("http://" + uri.Host + ":" + uri.Port + "/");
            kuulaja.Start();
            // As a background thread it does not keep the test process alive once the tests
            // finish.
            new Thread(Teeninda) { IsBackground = true }.Start();
        }

        private void Teeninda()
        {
            while (true)
            {
                HttpListenerContext c;
                // Closing the listener in Dispose makes GetContext throw, which ends this loop and
                // the thread.
                try { c = kuulaja.GetContext(); }
                catch (Exception) { return; }
                // The unescaped URL path is taken relative to stubs/peegel, so /jre/a.zip maps to
                // stubs/peegel/jre/a.zip.
                string fail = Abi.Repo("stubs", "peegel", Uri.UnescapeDataString(c.Request.Url.AbsolutePath.TrimStart('/')));
                if (File.Exists(fail))
                {
                    byte[] b = File.ReadAllBytes(fail);
                    c.Response.ContentLength64 = b.Length;
                    c.Response.OutputStream.Write(b, 0, b.Length);
                }
                else c.Response.StatusCode = 404;
                // Close sends the response in both cases, body or 404, and frees the connection
                // for the next request.
                c.Response.Close();
            }
        }

        public void Dispose() { kuulaja.Close(); }
    }

    [CollectionDefinition("peegel")]
    public class PeegliKogu : ICollectionFixture<Peegel> { }
}
