/*
 * Gives each test its own folder under the system temp path, plus a Keskkond whose folders all
 * live inside it. The PATH value is empty and the clock is fixed, so results do not depend on the
 * machine.
 */
using System;
using System.IO;
using Jaldarel.Core;

namespace Jaldarel.Testid
{
    /// <summary>Testi ajutine kaust ja sellele suunatud keskkond.</summary>
    public sealed class AjutineKaust : IDisposable
    {
        public readonly string Tee = Path.Combine(Path.GetTempPath(), "jaldarel-test-" + Guid.NewGuid().ToString("N"));

        public Keskkond Keskkond()
        {
            string local = Path.Combine(Tee, "Local");
            return new Keskkond
            {
                AppData = Path.Combine(Tee, "Roaming"),
                LocalAppData = local,
                JaldarelLocal = Path.Combine(local, "Jaldarel"),
                OmaJreKaust = Path.Combine(local, "Jaldarel", "jre21"),
                AjutineKaust = Path.Combine(local, "Jaldarel", "ajutine"),
                PathMuutuja = "",
                Kell = () => new DateTime(2026, 12, 11, 12, 0, 0),
            };
        }

        public void Dispose()
        {
            // Deletes recursively and ignores any failure, so a still-locked file leaves the
            // folder behind instead of failing the test.
            try { Directory.Delete(Tee, true); } catch (Exception) { }
        }
    }
}
