using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace SelviDor.Tests
{
    public class AzonnaliTest
    {
        /// <summary>The service started in this process, so that the test can reach its lists.</summary>
        class Inditott : SelviDor
        {
            public Inditott() { OnStart(null); }
            public void Leallit() { OnStop(); }
        }

        static TcpClient Terminal(string gepid)
        {
            var c = new TcpClient("127.0.0.1", 4547) { ReceiveTimeout = 5000 };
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
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "selvidor-registry"));
            var szerviz = new Inditott();
            try
            {
                TcpClient elso = Terminal("5");
                Szerviz.Varakozik(() => szerviz.azonnalisocketek.Any(a => a.gepid == 5), 10, "terminal 5");
                azonnalisocket a5 = szerviz.azonnalisocketek.Single();
                a5.kuldes("hello é");
                Assert.Equal("\x02hello é\x03", Olvas(elso));
                elso.GetStream().WriteByte(6);
                a5.kuldes("masodik");
                Assert.Equal("\x02masodik\x03", Olvas(elso));
                elso.GetStream().WriteByte(6);

                TcpClient masodik = Terminal("5");
                Szerviz.Varakozik(() => szerviz.azonnalisocketek.Count == 1 && szerviz.azonnalisocketek[0] != a5, 10, "the second terminal 5");
                Assert.Equal(0, elso.GetStream().Read(new byte[8], 0, 8));

                TcpClient nulla = Terminal("0");
                Assert.Equal(0, nulla.GetStream().Read(new byte[8], 0, 8));
                Assert.Single(szerviz.azonnalisocketek);
            }
            finally { szerviz.Leallit(); }
        }
    }
}
