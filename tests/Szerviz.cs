using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security;
using System.Threading;
using MySql.Data.MySqlClient;

namespace SelviDor.Tests
{
    /// <summary>
    /// The service as it runs in production: a copy of the build started by mono-service, with its
    /// own registry folder and a fresh test database made by sql/setup.sh.
    /// </summary>
    public sealed class Szerviz : IDisposable
    {
        public const string DB = "selvidor_teszt";
        public const string Kapcsolat = "Server=127.0.0.1;Port=3306;uid=etterem;pwd=DB_PASSWORD;database=" + DB + ";Allow User Variables=True;convert zero datetime=True";
        public static readonly string Gyoker = Gyokerkeres();
        public static readonly HttpClient Http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:4546/"), Timeout = TimeSpan.FromSeconds(60) };
        public readonly string Mappa = Path.Combine(Path.GetTempPath(), "selvidor-" + Guid.NewGuid().ToString("N"));
        private readonly Process folyamat;

        static string Gyokerkeres()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "sql", "setup.sh"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
            return d;
        }

        /// <summary>Starts the service with these values in HKLM\Software\CydaRel\SelviDor (and FruitSync).</summary>
        public Szerviz(Dictionary<string, string> beallitasok = null, Dictionary<string, string> fruitsync = null, bool ujadatbazis = true)
        {
            string reg = Path.Combine(Mappa, "registry");
            if (ujadatbazis) Futtat("bash", Path.Combine(Gyoker, "sql", "setup.sh") + " " + DB, reg);
            Directory.CreateDirectory(Mappa);
            foreach (string f in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                File.Copy(f, Path.Combine(Mappa, Path.GetFileName(f)));
            var sd = new Dictionary<string, string> { { "DBname", DB } };
            foreach (var b in beallitasok ?? new Dictionary<string, string>()) sd[b.Key] = b.Value;
            Registry(reg, "software/cydarel/selvidor", sd);
            if (fruitsync != null) Registry(reg, "software/fruitsync", fruitsync);
            var psi = new ProcessStartInfo("mono-service", "--no-daemon -l:" + Path.Combine(Mappa, "lock") + " -d:" + Mappa + " SelviDor.exe")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Mappa };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = reg;
            folyamat = Process.Start(psi);
            Varakozik(() => Nyitott(4546), 30, "the service to listen on 4546");
        }

        static void Registry(string reg, string kulcs, Dictionary<string, string> ertekek)
        {
            string d = Path.Combine(reg, "LocalMachine", kulcs);
            Directory.CreateDirectory(d);
            File.WriteAllText(Path.Combine(d, "values.xml"), "<values>\n" + string.Concat(ertekek.Select(e =>
                "<value name=\"" + SecurityElement.Escape(e.Key) + "\" type=\"string\">" + SecurityElement.Escape(e.Value) + "</value>\n")) + "</values>\n");
        }

        public static void Futtat(string program, string argumentumok, string registry = null)
        {
            var psi = new ProcessStartInfo(program, argumentumok) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
            if (registry != null) psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            using (Process p = Process.Start(psi))
            {
                string hiba = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new Exception(program + " " + argumentumok + ": " + hiba);
            }
        }

        public static bool Nyitott(int port)
        {
            try { using (var c = new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }

        public static void Varakozik(Func<bool> feltetel, int masodperc, string mire)
        {
            DateTime hatar = DateTime.Now.AddSeconds(masodperc);
            while (!feltetel())
            {
                if (DateTime.Now > hatar) throw new TimeoutException("waited for " + mire);
                Thread.Sleep(200);
            }
        }

        public bool Fut { get { return !folyamat.HasExited; } }
        public string Naplo { get { string f = Path.Combine(Mappa, "hiba.log"); return File.Exists(f) ? File.ReadAllText(f) : ""; } }

        public static void Sql(string sql, params object[] ertekek)
        {
            using (var conn = new MySqlConnection(Kapcsolat))
            {
                conn.Open();
                using (var cmd = new MySqlCommand(sql, conn))
                {
                    for (int i = 0; i < ertekek.Length; i++) cmd.Parameters.AddWithValue("@p" + i, ertekek[i]);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public static object Ertek(string sql)
        {
            using (var conn = new MySqlConnection(Kapcsolat))
            {
                conn.Open();
                using (var cmd = new MySqlCommand(sql, conn)) return cmd.ExecuteScalar();
            }
        }

        public static List<object[]> Sorok(string sql)
        {
            var sorok = new List<object[]>();
            using (var conn = new MySqlConnection(Kapcsolat))
            {
                conn.Open();
                using (var cmd = new MySqlCommand(sql, conn))
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) { var s = new object[r.FieldCount]; r.GetValues(s); sorok.Add(s); }
            }
            return sorok;
        }

        public void Dispose()
        {
            if (!folyamat.HasExited) { folyamat.Kill(); folyamat.WaitForExit(); }
            Varakozik(() => !Nyitott(4546), 30, "port 4546 to close");
        }
    }
}
