/*
 * Runs as a ServiceBase service. OnStart builds the database connection string from a registry
 * setting, starts an HTTP server on port 4546 that sends the requests it does not handle itself to
 * valasz, and opens a TCP listener whose accept loop gives every terminal connection its own
 * thread. beallitas reads every setting, valasz routes by the first path segment to the kiosk
 * order and payment handlers, and idoszakosfeltolt replaces the periodic price rules that
 * idoszakos_ar searches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;

namespace SelviDor
{
    /// <summary>
    /// Az étterem szerver szolgáltatása: a HTTP végpontok, a terminálok, a platform és a
    /// háttérfeladatok gazdája. Beállításai a HKLM\Software\CydaRel\SelviDor kulcsban vannak.
    /// </summary>
    public partial class SelviDor : ServiceBase
    {
        public string myConnectionString;
        public string brandappapi;
        public int vanupdate;
        public update update;
        internal mohu mohu;
        public List<geplist> gepek = new List<geplist>();
        public List<azonnalisocket> azonnalisocketek = new List<azonnalisocket>();
        private WebServer webserver;
        private okeokesocket okeoke;
        private TcpListener azonnali;
        private static readonly object naplozar = new object();
        private List<idoszakostype> idoszakosok = new List<idoszakostype>();

        public SelviDor()
        {
            ServiceName = "SelviDor";
        }

        /// <summary>
        /// Egy beállítás a szolgáltatás registry kulcsából, vagy az alapérték, ha nincs megadva.
        /// </summary>
        public static string beallitas(string nev, string alap)
        {
            object ertek;
            // The key is opened and disposed on every call, so the next call sees a value changed
            // while the service runs. A missing key, a missing value or an empty string gives the
            // default, and other value types come back through ToString, so a DWORD 4547 reads as
            // "4547".
            using (RegistryKey kulcs = Registry.LocalMachine.OpenSubKey(@"Software\CydaRel\SelviDor"))
                ertek = kulcs == null ? null : kulcs.GetValue(nev);
            return ertek == null || ertek.ToString() == "" ? alap : ertek.ToString();
        }

        protected override void OnStart(string[] args)
        {
            // This is set first because static code such as printing.konyhanyomtato reaches the
            // connection string through Program.SelviDor.
            Program.SelviDor = this;
            myConnectionString = "Server=127.0.0.1;Port=3306;" + "uid=etterem;pwd=DB_PASSWORD;" + "database=" + beallitas("DBname", "") + ";Allow User Variables=True;Connection Timeout=4;default command timeout=30;convert zero datetime=True";
            webserver = new WebServer(valasz, "http://*:4546/");
            webserver.Run();
            azonnali = new TcpListener(IPAddress.Any, int.Parse(beallitas("azonnaliport", "4547")));
            azonnali.Start();
            new Thread(azonnalifogadas) { IsBackground = true }.Start();
            vanupdate = int.Parse(beallitas("vanupdate", "0"));
            // update and mohu are built on a background thread, so OnStart does not wait for their
            // constructors, and both fields stay null until that thread has run them.
            new Thread(() => { update = new update(); mohu = new mohu(); }) { IsBackground = true }.Start();
            brandappapi = beallitas("brandappapi", "");
            if (brandappapi != "")
            {
                okeoke = new okeokesocket();
            }
        }

        protected override void OnStop()
        {
            webserver.Stop();
            azonnali.Stop();
        }

        /// <summary>
        /// A terminálok azonnali csatornái: minden elfogadott kapcsolat saját szálon egy
        /// azonnalisocket lesz, amely a kézfogás után az azonnalisocketek listába kerül.
        /// </summary>
        private void azonnalifogadas()
        {
            try
            {
                while (true)
                {
                    Socket socket = azonnali.AcceptSocket();
                    // szal is declared before the lambda that captures it, because C# forbids
                    // reading a local inside its own initializer. This way the azonnalisocket
                    // receives the thread that runs it.
                    Thread szal = null;
                    szal = new Thread(() => new azonnalisocket(socket, this, szal)) { IsBackground = true };
                    szal.Start();
                }
            }
            catch (Exception)
            {
                // a leállításkor bezárt figyelő itt áll meg
            }
        }

        /// <summary>
        /// A WebServer által saját maga nem kiszolgált kérések válasza.
        /// </summary>
        private response valasz(HttpListenerRequest keres)
        {
            // AbsolutePath always starts with a slash, so ut[1] exists even for "/" and holds the
            // first path segment. Deeper paths such as /kioskorder/x take the same route.
            string[] ut = keres.Url.AbsolutePath.Split('/');
            if (ut[1] == "kioskorder" && keres.HttpMethod == "OPTIONS")
            {
                return new response { status = 200, body = "", contenttype = "" };
            }
            if (ut[1] == "kioskorder" && keres.HttpMethod == "POST")
            {
                termekfelutestypeokeoke rendeles = JsonConvert.DeserializeObject<termekfelutestypeokeoke>(torzs(keres));
                return new response { status = 200, body = JsonConvert.SerializeObject(okeokesocket.kioskorder(rendeles)), contenttype = "" };
            }
            if (ut[1] == "fizettetes" && keres.HttpMethod == "POST")
            {
                return fizettetes(JsonConvert.DeserializeObject<fruitorderfizettetes>(torzs(keres)));
            }
            return new response { status = 404, body = "", contenttype = "" };
        }

        private static string torzs(HttpListenerRequest keres)
        {
            using (StreamReader olvaso = new StreamReader(keres.InputStream, Encoding.UTF8))
            {
                return olvaso.ReadToEnd();
            }
        }

        /// <summary>
        /// Betölti az időszakos árak szabályait a hívó kapcsolatán (tranzakción belül is).
        /// </summary>
        public void idoszakosfeltolt(MySqlConnection conn)
        {
            // Rows are collected into a new list that one assignment swaps in at the end.
            // idoszakos_ar, which iterates the field, therefore sees either the whole old set or
            // the whole new one, never a half-filled list.
            List<idoszakostype> uj = new List<idoszakostype>();
            using (MySqlCommand cmd = new MySqlCommand("SELECT * FROM idoszakos", conn))
            using (MySqlDataReader rdr = cmd.ExecuteReader())
            {
                while (rdr.Read())
                {
                    uj.Add(new idoszakostype
                    {
                        idoszak_kezdete = Convert.ToInt32(rdr["idoszak_kezdete"]),
                        idoszak_vege = Convert.ToInt32(rdr["idoszak_vege"]),
                        nap = rdr["nap"].ToString(),
                        termek_id = rdr["termek_id"] as long?,
                        termekkiszereles_id = rdr["termekkiszereles_id"] as long?,
                        kategoria_id = rdr["kategoria_id"] as long?,
                        fix_ar = rdr["fix_ar"] as double?,
                        osszeg = rdr["osszeg"] as double?,
                        szazalekos = rdr["szazalekos"] as double?,
                        id_kedv_id = Convert.ToInt64(rdr["id_kedv_id"]),
                        idoszaknev = rdr["idoszaknev"].ToString()
                    });
                }
            }
            idoszakosok = uj;
        }

        /// <summary>
        /// Az éppen érvényes időszakos ár: a mai nap (1 = hétfő) szerepel a szabály napjai között,
        /// a nap perce a kezdet és a vég közé esik, és a szabály a kiszerelésre, a termékre vagy a
        /// két kategória egyikére szól. null, ha nincs ilyen szabály.
        /// </summary>
        public double? idoszakos_ar(double termekar, long termekkiszerelesid, long termekid, long alkat, long fokat)
        {
            DateTime most = DateTime.Now;
            // DayOfWeek counts Sunday as 0, and mapping it to 7 gives 1 for Monday through 7 for
            // Sunday. Contains matches this digit against nap, so nap "67" covers Saturday and
            // Sunday.
            string nap = ((int)most.DayOfWeek == 0 ? 7 : (int)most.DayOfWeek).ToString();
            // This is the minute of the day: 13:30 gives 810, which falls inside a rule with
            // kezdete 720 and vege 840, while vege itself is excluded.
            int perc = most.Hour * 60 + most.Minute;
            foreach (idoszakostype sz in idoszakosok)
            {
                if (!sz.nap.Contains(nap) || perc < sz.idoszak_kezdete || perc >= sz.idoszak_vege) continue;
                // A null target in the rule compares unequal to any id, so a rule is skipped only
                // when none of its set targets match. A rule with all four targets null never
                // applies.
                if (sz.termekkiszereles_id != termekkiszerelesid && sz.termek_id != termekid && sz.kategoria_id != alkat && sz.kategoria_id != fokat) continue;
                // The first matching rule in list order wins. Within it, a fixed price beats an
                // amount off, which beats a percentage: price 1000 with szazalekos 10 gives 900. A
                // matching rule with none of the three set is passed over.
                if (sz.fix_ar.HasValue) return sz.fix_ar;
                if (sz.osszeg.HasValue) return termekar - sz.osszeg;
                if (sz.szazalekos.HasValue) return termekar - termekar * sz.szazalekos / 100;
            }
            return null;
        }

        public void hiba(string uzenet, long gepid = 1)
        {
            // The line holds the machine id, a space and the message, so hiba(x) without a gepid
            // writes "1 x".
            naplo("hiba.log", gepid + " " + uzenet);
        }

        public void serverlogs(string uzenet)
        {
            naplo("server.log", uzenet);
        }

        private static void naplo(string fajl, string sor)
        {
            try
            {
                lock (naplozar)
                {
                    // Each line gets a yyyy-MM-dd HH:mm:ss timestamp, the files sit next to the
                    // program, and any I/O error is swallowed, so logging never throws into the
                    // caller.
                    File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fajl), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + sor + Environment.NewLine);
                }
            }
            catch (Exception) { }
        }
    }
}
