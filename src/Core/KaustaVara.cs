/*
 * Opens named files from disk through a name-to-path dictionary, and defines an installation
 * exception that carries an error code. The dictionary passed to the constructor is stored without
 * copying, so Lisa changes the caller's dictionary too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Jaldarel.Core
{
    /// <summary>
    /// Vara, mille failid asuvad kettal: nimi viitab failiteele.
    /// </summary>
    public sealed class KaustaVara : IVara
    {
        private readonly System.Collections.Generic.Dictionary<string, string> failid;

        public KaustaVara(System.Collections.Generic.Dictionary<string, string> failid)
        {
            this.failid = failid;
        }

        public System.IO.Stream Ava(string nimi)
        {
            string tee;
            // An unknown name throws FileNotFoundException, and a null name makes TryGetValue
            // throw. The caller owns the opened stream and must dispose it.
            if (failid.TryGetValue(nimi, out tee)) return System.IO.File.OpenRead(tee);
            throw new System.IO.FileNotFoundException("varas puudub " + nimi);
        }

        /// <summary>
        /// Lisab või asendab nimele vastava faili.
        /// </summary>
        public void Lisa(string nimi, string fail)
        {
            // The indexer overwrites an existing name, where Dictionary.Add would throw.
            failid[nimi] = fail;
        }
    }

    /// <summary>
    /// Paigaldusviga koos veakoodiga.</summary>
    public sealed class PaigaldusViga : System.Exception
    {
        public readonly string Kood;
        public PaigaldusViga(string kood, string msg, System.Exception inner = null)
            : base(msg, inner) { Kood = kood; }
    }
}
