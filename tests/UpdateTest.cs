/*
 * Runs the service twice against a local stub started from a temporary folder on port 9393, and
 * checks how it handles a status feed and a checksum list. In the first run the listed files match
 * the service's own copies, so it should log the update start but keep running, and store each
 * status value in settings under its machine id. Before the second run the feed, both files and
 * the checksum list all change. The service is then expected to stop after copying the new files
 * into its update folder. The stub is stopped in the finally block whether or not the test passes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace SelviDor.Tests
{
    public class UpdateTest
    {
        /// <summary>
        /// Lowercase hex with two characters per byte gives a 32-character hash, the same form
        /// written into the selvidor.md5 lines.
        /// </summary>
        static string Md5(byte[] adat) { using (var md5 = MD5.Create()) return string.Concat(md5.ComputeHash(adat).Select(b => b.ToString("x2"))); }

        [Fact]
        public void StatusLandsInSettingsAndAChangedFileIsStagedBeforeTheServiceStops()
        {
            // A new GUID-named folder for each run keeps files from earlier runs away from the
            // stub.
            string mappa = Path.Combine(Path.GetTempPath(), "vendor-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(mappa, "selvidor", "sub"));
            // Two entries for machines 2 and 3 let the test check that each value is stored under
            // its own gep_id.
            File.WriteAllText(Path.Combine(mappa, "status.json"), "{\"ido\": \"2026-05-01 12:00:00\", \"siker\": 1, \"adatok\": [{\"gepid\": 2, \"value\": \"A\"}, {\"gepid\": 3, \"value\": \"B\"}]}");
            byte[] szavak = File.ReadAllBytes(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "szavak.txt"));
            // a file in a subfolder that the service already has is no reason to update
            File.WriteAllBytes(Path.Combine(mappa, "selvidor", "sub", "szavak.txt"), szavak);
            // Each line is a hash, a space and a path relative to the service folder, with a
            // backslash for the subfolder entry.
            File.WriteAllText(Path.Combine(mappa, "selvidor", "selvidor.md5"), Md5(szavak) + " szavak.txt\n" + Md5(szavak) + " sub\\szavak.txt\n");
            var sorok = new List<string>();
            var beallitasok = new Dictionary<string, string> { { "vanupdate", "1" },
                { "statusurl", "http://127.0.0.1:9393/sys20/get_status.php" }, { "updateurl", "http://127.0.0.1:9393/selvidor/" },
                { "mohutokenurl", "http://127.0.0.1:9393/oauth/access-token" }, { "mohubarcodeurl", "http://127.0.0.1:9393/refillables/new" },
                { "mohuforwardurl", "http://127.0.0.1:9393/mohu/newbarcodes.php" } };
            var fruitsync = new Dictionary<string, string> { { "Apikey", "KEY1" } };
            File.WriteAllText(Path.Combine(mappa, "barcodes.json"), "[]");
            var vendor = Szerviz.Csonk("vendor.js", 9393, mappa, sorok);
            try
            {
                using (var szerviz = new Szerviz(beallitasok, fruitsync))
                {
                    // The service's own copy of the subfolder file is written after construction,
                    // so the first run finds every hash unchanged.
                    Directory.CreateDirectory(Path.Combine(szerviz.Mappa, "sub"));
                    File.WriteAllBytes(Path.Combine(szerviz.Mappa, "sub", "szavak.txt"), szavak);
                    Szerviz.Varakozik(() => Szerviz.Hany(sorok, "GET /selvidor/selvidor.md5") > 0, 60, "the checksum list");
                    Szerviz.Varakozik(() => szerviz.Naplo.Contains("UPDATE START"), 10, "the update");
                    // The pause lets the comparison finish before the test checks that the service
                    // is still running.
                    System.Threading.Thread.Sleep(2000);
                    Assert.True(szerviz.Fut);
                    Assert.Equal("A", Szerviz.Ertek("SELECT value FROM settings WHERE var = 'statust' AND gep_id = 2"));
                    Assert.Equal("B", Szerviz.Ertek("SELECT value FROM settings WHERE var = 'statust' AND gep_id = 3"));
                }

                // Only machine 2 is sent, with a new value, so the second run must replace the
                // earlier A.
                File.WriteAllText(Path.Combine(mappa, "status.json"), "{\"ido\": \"2026-05-01 12:05:00\", \"siker\": 1, \"adatok\": [{\"gepid\": 2, \"value\": \"C\"}]}");
                byte[] uj = System.Text.Encoding.UTF8.GetBytes("2\tTétel\tLine\n");
                File.WriteAllBytes(Path.Combine(mappa, "selvidor", "szavak.txt"), uj);
                File.WriteAllBytes(Path.Combine(mappa, "selvidor", "sub", "szavak.txt"), uj);
                // Both hashes now differ from the service's copies, which should lead it to copy
                // the files and stop.
                File.WriteAllText(Path.Combine(mappa, "selvidor", "selvidor.md5"), Md5(uj) + " szavak.txt\n" + Md5(uj) + " sub\\szavak.txt\n");
                using (var szerviz = new Szerviz(beallitasok, fruitsync, false))
                {
                    Szerviz.Varakozik(() => !szerviz.Fut, 60, "the service to stop for the update");
                    // The copied files keep their relative paths, so the subfolder file is
                    // expected under update/sub.
                    Assert.Equal(Md5(uj), Md5(File.ReadAllBytes(Path.Combine(szerviz.Mappa, "update", "szavak.txt"))));
                    Assert.Equal(Md5(uj), Md5(File.ReadAllBytes(Path.Combine(szerviz.Mappa, "update", "sub", "szavak.txt"))));
                    Assert.Equal("C", Szerviz.Ertek("SELECT value FROM settings WHERE var = 'statust' AND gep_id = 2"));
                }
            }
            finally { Szerviz.Leallit(vendor); }
        }
    }
}
