/*
 * Runs the service for each test as its own mono-service process and gives the tests blocking
 * helpers around it: SQL against the test database, HTTP to port 4546, node scripts from stubs/,
 * and polling waits. Each instance owns a temp folder holding a copy of the build and a registry
 * tree that Mono reads through MONO_REGISTRY_PATH, so settings are written as values.xml files
 * before the process starts. The constructor waits for the port to be free and then for it to
 * listen, and Dispose kills the process and waits for the port to close. Instances must therefore
 * run one after another, and the assembly turns off test parallelization.
 */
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
        /// <summary>
        /// Allow User Variables lets SQL that uses @ variables run through the connector, and
        /// convert zero datetime turns zero dates into DateTime values.
        /// </summary>
        public const string Kapcsolat = "Server=127.0.0.1;Port=3306;uid=etterem;pwd=DB_PASSWORD;database=" + DB + ";Allow User Variables=True;convert zero datetime=True";
        public static readonly string Gyoker = Gyokerkeres();
        /// <summary>
        /// ConnectionClose makes every request open a new connection, so no connection stays open
        /// to a service process that a test has already killed.
        /// </summary>
        public static readonly HttpClient Http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:4546/"), Timeout = TimeSpan.FromSeconds(60), DefaultRequestHeaders = { ConnectionClose = true } };
        /// <summary>
        /// Each instance gets a new folder name.
        /// </summary>
        public readonly string Mappa = Path.Combine(Path.GetTempPath(), "selvidor-" + Guid.NewGuid().ToString("N"));
        private readonly Process folyamat;

        /// <summary>
        /// Walks up from the test binaries until it reaches the folder that holds sql/setup.sh.
        /// </summary>
        static string Gyokerkeres()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "sql", "setup.sh"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
            return d;
        }

        /// <summary>Starts the service with these values in HKLM\Software\CydaRel\SelviDor (and FruitSync).</summary>
        public Szerviz(Dictionary<string, string> beallitasok = null, Dictionary<string, string> fruitsync = null, bool ujadatbazis = true)
        {
            // A previous instance's process may still hold the port.
            Varakozik(() => !Nyitott(4546), 30, "port 4546 to be free");
            string reg = Path.Combine(Mappa, "registry");
            // The database is rebuilt before the service starts, so the service connects to the
            // fresh one; passing false keeps the existing data.
            if (ujadatbazis) UjAdatbazis();
            Directory.CreateDirectory(Mappa);
            // Log files are not copied.
            foreach (string f in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory).Where(f => !f.EndsWith(".log")))
                File.Copy(f, Path.Combine(Mappa, Path.GetFileName(f)));
            // the vendor's status address points at a closed local port unless a test sets it
            var sd = new Dictionary<string, string> { { "DBname", DB }, { "statusurl", "http://127.0.0.1:9/" } };
            // Values from the test override these defaults.
            foreach (var b in beallitasok ?? new Dictionary<string, string>()) sd[b.Key] = b.Value;
            Registry(reg, "software/cydarel/selvidor", sd);
            Registry(reg, "software/fruitsync", fruitsync ?? new Dictionary<string, string> { { "Apikey", "" } });
            // --no-daemon keeps mono-service as a child of this process, which Fut and Dispose
            // depend on; -l sets the lock file and -d the working folder.
            var psi = new ProcessStartInfo("mono-service", "--no-daemon -l:" + Path.Combine(Mappa, "lock") + " -d:" + Mappa + " SelviDor.exe")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Mappa };
            // MONO_IOMAP=all lets Mono resolve Windows-style paths regardless of case and
            // backslashes.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Mono's registry emulation reads the values written above from this folder.
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = reg;
            folyamat = Process.Start(psi);
            // The service counts as ready only once the port accepts connections.
            Varakozik(() => Nyitott(4546), 30, "the service to listen on 4546");
        }

        /// <summary>
        /// Writes one values.xml per key under LocalMachine, with each value typed as a string and
        /// XML-escaped, e.g. the name a&amp;b becomes a&amp;amp;b.
        /// </summary>
        static void Registry(string reg, string kulcs, Dictionary<string, string> ertekek)
        {
            string d = Path.Combine(reg, "LocalMachine", kulcs);
            Directory.CreateDirectory(d);
            File.WriteAllText(Path.Combine(d, "values.xml"), "<values>\n" + string.Concat(ertekek.Select(e =>
                "<value name=\"" + SecurityElement.Escape(e.Key) + "\" type=\"string\">" + SecurityElement.Escape(e.Value) + "</value>\n")) + "</values>\n");
        }

        /// <summary>
        /// Runs a program to completion and throws, with its standard error in the message, on a
        /// non-zero exit code; the optional folder becomes MONO_REGISTRY_PATH.
        /// </summary>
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

        public static void UjAdatbazis()
        {
            // setup.sh gets the database name as its argument and a shared registry folder in
            // temp.
            Futtat("bash", Path.Combine(Gyoker, "sql", "setup.sh") + " " + DB, Path.Combine(Path.GetTempPath(), "selvidor-registry"));
        }

        /// <summary>
        /// An open workday, a menu (pizza with a linked box, cola) priced at location 16, table 5.
        /// </summary>
        public static void Torzsadatok()
        {
            // All statements run as one command; termekkiszkapcs 301 links the pizza's packaging
            // 101 to the box, and pult_ar_16 prices each packaging at location 16.
            Sql(@"INSERT INTO munkanap VALUES (1, 1, 0, NOW());
                INSERT INTO afa VALUES (1, '27%', 27, 5), (2, '5%', 5, 5);
                INSERT INTO kategoria VALUES (10, 0), (11, 10);
                INSERT INTO kiszereles VALUES (1, 'db'), (2, 'adag');
                INSERT INTO termek (termekid, nev, afa_id, szulo, termekszerviz, repohar, drs) VALUES
                  (100, 'Margherita pizza', 1, 11, 0, 0, 0), (200, 'Kóla', 1, 10, 0, 0, 0), (300, 'Pizzadoboz', 2, 10, 0, 0, 0);
                INSERT INTO termek_kiszereles (termekkiszerelesid, termek_id, kiszereles_id, termekkiszkapcs, pult_ar_16) VALUES
                  (101, 100, 2, 301, 2490), (202, 200, 1, -1, 990), (301, 300, 1, -1, 100);
                INSERT INTO asztal (asztalid, nev, szek) VALUES (5, 'Terasz 5', 4);
                INSERT INTO user VALUES (1, 'Pincér Péter');
                INSERT INTO helyszin (helyszinid, helyszinnev, fejlec, szamlarendez) VALUES (16, 'Étterem', '', '0000\n\n0,0');
                INSERT INTO fizetoeszkoz VALUES (0, 'Készpénz', 'Ft', 1, ''), (1, 'Bankkártya', 'Ft', 0, '');");
        }

        /// <summary>A kiosk order for table 5: a pizza with a modifier and two colas.</summary>
        public static string Rendeles(int asztalid = 5, string extra = "")
        {
            // extra is inserted verbatim before rendelesek, so a non-empty value must be a JSON
            // member followed by a comma.
            return "{\"asztalid\": " + asztalid + ", \"helyszinid\": 16, \"userid\": 1, \"kioszk\": 1, \"fizetve\": 2, \"uuid\": \"u-1\", " + extra +
                "\"rendelesek\": [{\"termekkiszerelesid\": 101, \"darab\": 1, \"vendeg\": 1, \"kor\": 0, \"extra_modos\": \"\", " +
                "\"modositok\": [{\"modositoid\": 7, \"modcsoportid\": 3, \"darab\": 1, \"felar\": 200}]}, " +
                "{\"termekkiszerelesid\": 202, \"darab\": 2, \"vendeg\": 1, \"kor\": 0, \"extra_modos\": \"\", \"modositok\": []}]}";
        }

        public static string Post(string ut, string torzs)
        {
            // Blocks until the reply arrives and returns its body whatever the status code.
            return Http.PostAsync(ut, new StringContent(torzs)).Result.Content.ReadAsStringAsync().Result;
        }

        /// <summary>Starts a stand-in from stubs/ with node, collects what it prints and waits for its port.</summary>
        public static Process Csonk(string script, int port, string argumentumok, List<string> kimenet = null)
        {
            // The script gets the port first and then the remaining arguments, and it runs in the
            // stubs folder.
            var psi = new ProcessStartInfo("node", Path.Combine(Gyoker, "stubs", script) + " " + port + " " + argumentumok)
            { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Path.Combine(Gyoker, "stubs") };
            Process p = Process.Start(psi);
            // Each output line is added under a lock on the list, the same lock Hany takes; a null
            // Data value marks the end of output and is skipped.
            p.OutputDataReceived += (o, e) => { if (e.Data != null && kimenet != null) lock (kimenet) kimenet.Add(e.Data); };
            p.BeginOutputReadLine();
            // Returns only after the script accepts connections on its port.
            Varakozik(() => Nyitott(port), 30, script);
            return p;
        }

        public static void Leallit(params Process[] folyamatok)
        {
            // Kills the processes that are still running, without waiting for them to exit.
            foreach (Process p in folyamatok) if (!p.HasExited) p.Kill();
        }

        public static int Hany(List<string> sorok, string mi) { lock (sorok) return sorok.Count(s => s.Contains(mi)); }

        public static bool Nyitott(int port)
        {
            // A completed TCP connect means something is listening on the port.
            try { using (var c = new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }

        /// <summary>
        /// Checks the condition every 200 ms until it holds, returning at once if it already does;
        /// once the deadline has passed, a false check throws TimeoutException naming what was
        /// awaited.
        /// </summary>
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
        /// <summary>
        /// Returns the service's hiba.log from its folder, or an empty string if no log was
        /// written.
        /// </summary>
        public string Naplo { get { string f = Path.Combine(Mappa, "hiba.log"); return File.Exists(f) ? File.ReadAllText(f) : ""; } }

        public static void Sql(string sql, params object[] ertekek)
        {
            using (var conn = new MySqlConnection(Kapcsolat))
            {
                conn.Open();
                using (var cmd = new MySqlCommand(sql, conn))
                {
                    // Values bind by position: the first is @p0, the second @p1, and so on.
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
                // Returns the first column of the first row: null when there are no rows, DBNull
                // for an SQL NULL, and a long for COUNT.
                using (var cmd = new MySqlCommand(sql, conn)) return cmd.ExecuteScalar();
            }
        }

        public static List<object[]> Sorok(string sql)
        {
            // Each row is copied into its own array, with columns in the order of the SELECT.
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
            // The process is killed and then awaited, so it is gone before the port check.
            if (!folyamat.HasExited) { folyamat.Kill(); folyamat.WaitForExit(); }
            // The next instance's constructor needs the port closed.
            Varakozik(() => !Nyitott(4546), 30, "port 4546 to close");
        }
    }
}
