/*
 * xUnit tests that run the service inside the test process. BelsoSzerviz, shared as a class
 * fixture, points the registry settings at a helper process on port 9494, writes the files that
 * helper serves, and calls OnStart; Dispose stops the service and then the helper. One test drives
 * the terminal channel on port 4547 through framing, acknowledgement, replacement and rejection.
 * The other checks that new barcodes are forwarded once each, that a failed forward is sent again,
 * and that a 401 reply lands in hiba.log.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace SelviDor.Tests
{
    /// <summary>
    /// The service started once in this process, so that its lists and pollers can be reached; the
    /// vendor and MOHU stand-in serves it on port 9494.
    /// </summary>
    public sealed class BelsoSzerviz : SelviDor, IDisposable
    {
        /// <summary>
        /// A fresh temp folder per fixture holds the redirected registry and the helper's files.
        /// </summary>
        public readonly string Vendor = Path.Combine(Path.GetTempPath(), "belso-" + Guid.NewGuid().ToString("N"));
        private readonly Process vendor;

        public BelsoSzerviz()
        {
            // This is set before any Registry call, so Mono keeps the keys written below under the
            // temp folder.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Vendor, "registry"));
            RegistryKey kulcs = Registry.LocalMachine.CreateSubKey(@"Software\CydaRel\SelviDor");
            kulcs.SetValue("DBname", Szerviz.DB);
            kulcs.SetValue("statusurl", "http://127.0.0.1:9494/sys20/get_status.php");
            kulcs.SetValue("mohutokenurl", "http://127.0.0.1:9494/oauth/access-token");
            kulcs.SetValue("mohubarcodeurl", "http://127.0.0.1:9494/refillables/new");
            kulcs.SetValue("mohuforwardurl", "http://127.0.0.1:9494/mohu/newbarcodes.php");
            Registry.LocalMachine.CreateSubKey(@"Software\FruitSync").SetValue("Apikey", "KEY1");
            Directory.CreateDirectory(Vendor);
            // The file is cleared so that the hiba.log assertion sees only lines written during
            // this run.
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hiba.log"));
            File.WriteAllText(Path.Combine(Vendor, "status.json"), "{\"siker\": 0}");
            File.WriteAllText(Path.Combine(Vendor, "barcodes.json"), "[{\"pocId\": \"P1\", \"value\": 1.5}, {\"pocId\": \"P2\", \"value\": 2}]");
            vendor = Szerviz.Csonk("vendor.js", 9494, Vendor);
            // OnStart binds the fixed ports 4546 and 4547, so only one fixture can run at a time.
            OnStart(null);
        }

        public void Dispose()
        {
            OnStop();
            Szerviz.Leallit(vendor);
        }
    }

    public class BelsoSzervizTest : IClassFixture<BelsoSzerviz>
    {
        private readonly BelsoSzerviz szerviz;
        public BelsoSzervizTest(BelsoSzerviz szerviz) { this.szerviz = szerviz; }

        static TcpClient Terminal(string gepid)
        {
            var c = new TcpClient("127.0.0.1", 4547) { ReceiveTimeout = 5000 };
            // A terminal introduces itself with its machine id between STX and ETX.
            byte[] b = Encoding.ASCII.GetBytes("\x02" + gepid + "\x03");
            c.GetStream().Write(b, 0, b.Length);
            return c;
        }

        static string Olvas(TcpClient c)
        {
            var buf = new byte[256];
            int n = c.GetStream().Read(buf, 0, buf.Length);
            return Encoding.UTF8.GetString(buf, 0, n);
        }

        [Fact]
        public void TerminalsJoinReceiveFramedMessagesAndAreReplaced()
        {
            TcpClient elso = Terminal("5");
            Szerviz.Varakozik(() => szerviz.azonnalisocketek.Any(a => a.gepid == 5), 10, "terminal 5");
            azonnalisocket a5 = szerviz.azonnalisocketek.Single();
            // Messages arrive framed in STX and ETX as UTF-8, and the test answers each with ACK
            // (6).
            a5.kuldes("hello é");
            Assert.Equal("\x02hello é\x03", Olvas(elso));
            elso.GetStream().WriteByte(6);
            a5.kuldes("masodik");
            Assert.Equal("\x02masodik\x03", Olvas(elso));
            elso.GetStream().WriteByte(6);

            TcpClient masodik = Terminal("5");
            Szerviz.Varakozik(() => szerviz.azonnalisocketek.Count == 1 && szerviz.azonnalisocketek[0] != a5, 10, "the second terminal 5");
            // A second terminal with the same id replaces the first, whose connection the service
            // closes, so Read returns 0.
            Assert.Equal(0, elso.GetStream().Read(new byte[8], 0, 8));

            TcpClient nulla = Terminal("0");
            // Machine id 0 is refused: the connection is closed and the list keeps its single
            // entry.
            Assert.Equal(0, nulla.GetStream().Read(new byte[8], 0, 8));
            Assert.Single(szerviz.azonnalisocketek);

            // a terminal that never says who it is gets dropped after the handshake's 2 s
            var nema = new TcpClient("127.0.0.1", 4547) { ReceiveTimeout = 5000 };
            Assert.Equal(0, nema.GetStream().Read(new byte[8], 0, 8));

            // one that answers a message with anything but ACK leaves the list
            szerviz.azonnalisocketek[0].kuldes("harmadik");
            Assert.Equal("\x02harmadik\x03", Olvas(masodik));
            masodik.GetStream().WriteByte(0x15);
            Szerviz.Varakozik(() => szerviz.azonnalisocketek.Count == 0, 10, "the terminal that refused to leave");
        }

        [Fact]
        public void MohuForwardsNewBarcodesOnceAndLogsA401()
        {
            string forward = Path.Combine(szerviz.Vendor, "forward.txt");
            // The first forward comes from the service's own poller, hence the 90 s wait.
            Szerviz.Varakozik(() => File.Exists(forward), 90, "the first forward");
            // The forwarded JSON is serialized again, so the integer value 2 comes out as 2.0.
            Assert.Equal("apikey=KEY1&barcodes=[{\"pocId\":\"P1\",\"value\":1.5},{\"pocId\":\"P2\",\"value\":2.0}]\n", File.ReadAllText(forward));

            File.WriteAllText(forward, "");
            File.WriteAllText(Path.Combine(szerviz.Vendor, "barcodes.json"), "[{\"pocId\": \"P3\", \"value\": 3}]");
            szerviz.mohu.mohucheck(null, null);
            szerviz.mohu.mohucheck(null, null);
            // Two polls in a row produce one line, because the second finds no barcode that has
            // not already been forwarded.
            Assert.Equal("apikey=KEY1&barcodes=[{\"pocId\":\"P3\",\"value\":3.0}]\n", File.ReadAllText(forward));

            // a forward that fails is made again on the next poll
            File.WriteAllText(forward, "");
            File.WriteAllText(Path.Combine(szerviz.Vendor, "barcodes.json"), "[{\"pocId\": \"P4\", \"value\": 4}]");
            RegistryKey kulcs = Registry.LocalMachine.CreateSubKey(@"Software\CydaRel\SelviDor");
            // Port 9 on the loopback address refuses the connection, which makes this poll's
            // forward fail.
            kulcs.SetValue("mohuforwardurl", "http://127.0.0.1:9/mohu/newbarcodes.php");
            szerviz.mohu.mohucheck(null, null);
            kulcs.SetValue("mohuforwardurl", "http://127.0.0.1:9494/mohu/newbarcodes.php");
            szerviz.mohu.mohucheck(null, null);
            Assert.Equal("apikey=KEY1&barcodes=[{\"pocId\":\"P4\",\"value\":4.0}]\n", File.ReadAllText(forward));

            File.WriteAllText(Path.Combine(szerviz.Vendor, "revoke"), "");
            szerviz.mohu.mohucheck(null, null);
            // The helper answers 401 once the revoke file exists, and the error body is logged
            // through hiba with its default machine id 1.
            Assert.Contains("1 {\"error\":\"invalid token\"}", File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hiba.log")));
        }
    }
}
