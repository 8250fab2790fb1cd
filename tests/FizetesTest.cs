/*
 * Drives the payment endpoint of a running service end to end: each test starts the service,
 * places a kiosk order, posts a payment through Fizet, then checks the database rows, the bill
 * written to the printer script's file and the commands a register received. Penztar must run
 * after the service is up, because it loads the base data and posts the kiosk order whose order id
 * 1 and line ids 1 to 3 the payments name. Order and line ids keep counting up through a test, so
 * later payments use the ids that earlier steps produced. The third test answers register commands
 * from an in-process HttpListener with replies queued per command.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SelviDor.Tests
{
    public class FizetesTest
    {
        /// <summary>
        /// Builds a payment for user 1, location 16 and terminal 1 that settles the listed lines
        /// with one amount in payment method 0 at rate 1, puts the rounding in kerekitesosszeg, and
        /// posts it to fizettetes, blocking on the result.
        /// </summary>
        static HttpResponseMessage Fizet(long asztalrendelesid, long[] rendelesek, double osszeg, double kerekites = 0, string apikey = null)
        {
            var kert = new JObject { ["userid"] = 1, ["helyszinid"] = 16, ["gepid"] = 1, ["asztalrendelesid"] = asztalrendelesid, ["kerekitesosszeg"] = kerekites, ["apikey"] = apikey,
                ["rendelesek"] = new JArray(System.Linq.Enumerable.Select(rendelesek, r => new JObject { ["rendelesid"] = r })),
                ["penznemek"] = new JArray(new JObject { ["fizetoeszkozid"] = 0, ["arfolyam"] = 1, ["aktosszeg"] = osszeg }) };
            return Szerviz.Http.PostAsync("fizettetes", new StringContent(kert.ToString())).Result;
        }

        /// <summary>
        /// Reads the whole reply body and parses it as one JSON object; payment replies carry
        /// mindenok and, for some printer types, nyomtatkep.
        /// </summary>
        static JObject Valasz(HttpResponseMessage v) { return JObject.Parse(v.Content.ReadAsStringAsync().Result); }

        /// <summary>A kiosk order on table 5, the bill printer of terminal 1 and its fiscal register.</summary>
        static void Penztar(string port)
        {
            // Base data comes first, because the rows below reference terminal 1 and the kiosk
            // order needs the menu and table 5.
            Szerviz.Torzsadatok();
            // Printer 2 is a type-1 printer at the address the printer script listens on, linked
            // as terminal 1's bill printer; the settings give terminal 1 register type 3 and a
            // register address built from the port argument, bound as @p0.
            Szerviz.Sql(@"INSERT INTO modosito VALUES (7, 'Extra sajt');
                INSERT INTO printer (printerid, printernev, tipus, ip, karakterszam) VALUES (2, 'szamla', 1, '127.0.0.1:9191', 42);
                INSERT INTO printer_gep_szamla VALUES (1, 2);
                INSERT INTO settings (settingsid, gep_id, var, value) VALUES (1, 1, 'penztartipus', '3'), (2, 1, 'vonalkodpenztarport', @p0);", "127.0.0.1:" + port);
            Szerviz.Post("kioskorder", Szerviz.Rendeles());
        }

        [Fact]
        public void PayingAnOrderClosesItPrintsTheBillAndSendsTheSale()
        {
            // Two temp files receive what the printer and register scripts are sent.
            string nyomtatas = Path.GetTempFileName(), penztar = Path.GetTempFileName();
            // The second dictionary sets the API key, so every payment in this test must carry the
            // same key.
            using (new Szerviz(null, new Dictionary<string, string> { { "Apikey", "KEY1" } }))
            {
                // The printer script listens on 9191, the address in the printer row, and the
                // register script on 9595, the port passed to Penztar.
                Process nyomtato = Szerviz.Csonk("nyomtato.js", 9191, nyomtatas), penztargep = Szerviz.Csonk("penztargep.js", 9595, penztar);
                try
                {
                    Penztar("9595");
                    Szerviz.Sql("UPDATE helyszin SET fejlec = '<p><b>Bisztro</b> Kft<br></p>'");
                    // A wrong key gets 403 before anything is paid, so the next call still finds
                    // order 1 open.
                    Assert.Equal(HttpStatusCode.Forbidden, Fizet(1, new long[] { 1, 2, 3 }, 4770, apikey: "rossz").StatusCode);
                    // 4770 is the order's full gross: 2490 pizza + 200 modifier + 100 box + 2 ×
                    // 990 colas.
                    Assert.Equal(1, (int)Valasz(Fizet(1, new long[] { 1, 2, 3 }, 4770, apikey: "KEY1"))["mindenok"]);
                    Assert.Equal(2, Szerviz.Ertek("SELECT status FROM asztal_rendeles WHERE asztalrendelesid = 1"));
                    // The bill keeps the total and the transaction number the register handed
                    // back.
                    Assert.Equal(new object[] { 4770.0, "2026/000-000001/A00000001" }, Szerviz.Sorok("SELECT szamla_vegosszeg, prior_tranzakcioszam FROM rendeles_szamlak WHERE sz_asztal_rendeles_id = 1")[0]);
                    // Two VAT rows, because the pizza and the colas share the 27% rate and the box
                    // has 5%.
                    Assert.Equal(2L, Szerviz.Ertek("SELECT COUNT(*) FROM rendeles_szamlak_afa WHERE szamla_afaasztalrendelesid = 1"));
                    Assert.Equal(4770.0, Szerviz.Ertek("SELECT rendkifiz_osszeg FROM rendeles_kifizetes WHERE asztal_rendeles_id = 1 AND penznem = 0"));
                    Assert.Equal(1L, Szerviz.Ertek("SELECT COUNT(*) FROM fruitlog WHERE tipus = 'fizetes' AND asztal_rendeles_id = 1"));
                    // Decoding as ASCII turns every accented letter into '?', so the checks below
                    // use only unaccented text.
                    string szamla = File.ReadAllText(nyomtatas, Encoding.ASCII);
                    Assert.Contains("Margherita pizza adag", szamla);
                    Assert.Contains("1x Extra sajt (200)", szamla);
                    Assert.Contains("4770 Ft", szamla);
                    // The header's company name appears only once, and its bold markup arrives as
                    // printer control bytes around it.
                    Assert.Single(System.Text.RegularExpressions.Regex.Matches(szamla, "Bisztro"));
                    Assert.Contains("\x1b!\bBisztro\x1b!\0\x1d!\0 Kft", szamla);
                    string eladas = File.ReadAllText(penztar);
                    // The pizza goes to the register at 2690, its 2490 price plus the 200
                    // modifier.
                    Assert.Contains("Command=sbd\tMargherita pizza adag\t\t\t\t3\t2690\t1\t0", eladas);
                    Assert.Contains("Command=pmt\t\t\t0\t4770", eladas);

                    // two of three lines: they move to a paid copy, the third stays open on the order
                    Szerviz.Post("kioskorder", Szerviz.Rendeles());
                    Assert.Equal(1, (int)Valasz(Fizet(2, new long[] { 4, 5 }, 2790))["mindenok"]);
                    Assert.Equal(new object[] { 2L, System.DBNull.Value }, Szerviz.Sorok("SELECT asztal_rendeles_id, fizetve FROM rendeles WHERE rendelesid = 6")[0]);
                    Assert.Equal(System.DBNull.Value, Szerviz.Ertek("SELECT status FROM asztal_rendeles WHERE asztalrendelesid = 2"));
                    // The paid lines now belong to another order, and that order has status 2.
                    Assert.Equal(2, Szerviz.Ertek("SELECT status FROM asztal_rendeles JOIN rendeles ON asztal_rendeles_id = asztalrendelesid WHERE rendelesid = 4"));

                    // an xpdp80 printer gets nothing: the bill comes back in the answer
                    Szerviz.Sql("UPDATE printer SET tipus = 2");
                    // The file is emptied first, so any write to the printer would show in the
                    // check below.
                    File.WriteAllText(nyomtatas, "");
                    Assert.Contains("1980", (string)Valasz(Fizet(2, new long[] { 6 }, 1980))["nyomtatkep"]);
                    Assert.Equal("", File.ReadAllText(nyomtatas));

                    // This order gets id 4, because the paid copy took id 3, and its lines are 7
                    // to 9.
                    Szerviz.Post("kioskorder", Szerviz.Rendeles());
                    // Status 1 closes the workday, so the payment below reports mindenok 0.
                    Szerviz.Sql("UPDATE munkanap SET status = 1");
                    Assert.Equal(0, (int)Valasz(Fizet(4, new long[] { 7, 8, 9 }, 4770))["mindenok"]);
                    // Still only the three bills from the earlier payments, so the refused payment
                    // wrote no bill.
                    Assert.Equal(3L, Szerviz.Ertek("SELECT COUNT(*) FROM rendeles_szamlak"));
                }
                finally { Szerviz.Leallit(nyomtato, penztargep); }
            }
        }

        [Fact]
        public void ServiceIsSplitByTheGoodsGrossAndCashIsRoundedToFive()
        {
            string penztar = Path.GetTempFileName();
            using (new Szerviz())
            {
                Process penztargep = Szerviz.Csonk("penztargep.js", 9595, penztar);
                try
                {
                    Penztar("9595");
                    // A 10% service fee on order 1: 10% of 4770 is 477.
                    Szerviz.Sql("UPDATE asztal_rendeles SET szervizdij = 10");
                    // goods 4670 at 27% and 100 at 5%, service 477, rounding -2; the 5247 cash goes to the register as 5245
                    Assert.Equal(1, (int)Valasz(Fizet(1, new long[] { 1, 2, 3 }, 5247, -2))["mindenok"]);
                    var szerviz = Szerviz.Sorok("SELECT szamla_afa_ertek, szamla_afa_osszeg FROM rendeles_szamlak_afa WHERE szamla_afa_tipus = 1 ORDER BY szamla_afa_ertek");
                    // The fee is split by the gross of the goods: 10 falls on the 100 of goods at
                    // 5%.
                    Assert.Equal(new object[] { 5.0, 10.0 }, szerviz[0]);
                    // 467 falls on the 4670 of goods at 27%, and 10 + 467 = 477.
                    Assert.Equal(new object[] { 27.0, 467.0 }, szerviz[1]);
                    Assert.Equal(new object[] { 5245.0, -2.0 }, Szerviz.Sorok("SELECT szamla_vegosszeg, szamla_kerekites FROM rendeles_szamlak")[0]);
                    // The fee's 27% share goes to the register as a sold line of its own.
                    Assert.Contains("Command=sbd\tSzervizdíj\t\t\t\t3\t467\t1\t0", File.ReadAllText(penztar));
                    Assert.Contains("Command=pmt\t\t\t0\t5245", File.ReadAllText(penztar));
                }
                finally { Szerviz.Leallit(penztargep); }
            }
        }

        /// <summary>A register on port 9696 whose replies the test sets per command.</summary>
        static List<string> Penztargep(Dictionary<string, Queue<string>> valaszok, HttpListener figyelo)
        {
            // Commands are recorded in the order they arrive; the listener thread adds each one
            // under a lock on the list.
            var kapott = new List<string>();
            figyelo.Prefixes.Add("http://127.0.0.1:9696/");
            figyelo.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext c = figyelo.GetContext();
                        // The body is read as UTF-8, and a leading byte order mark is dropped
                        // before the command is parsed.
                        string torzs = new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd().TrimStart('\uFEFF');
                        // The command is the text after Command= up to the first tab, e.g.
                        // "Command=ofr\t..." gives "ofr".
                        string parancs = torzs.Replace("Command=", "").Split('\t')[0];
                        lock (kapott) kapott.Add(parancs);
                        // Default data: ofr answers with receipt number R1 and rd with ApNum A1,
                        // which later show up together as R1/A1.
                        string adat = parancs == "ofr" ? "<Data><RequestLine1><ReceiptNo>R1</ReceiptNo></RequestLine1></Data>" : parancs == "rd" ? "<Data><RequestLine1><ApNum>A1</ApNum></RequestLine1></Data>" : "";
                        // A queued reply for the command is used until its queue runs out; after
                        // that the reply is F000 plus the default data.
                        string valasz = valaszok.ContainsKey(parancs) && valaszok[parancs].Count > 0 ? valaszok[parancs].Dequeue() : "<ErrorCode>F000</ErrorCode>" + adat;
                        byte[] b = Encoding.UTF8.GetBytes("<Response>" + valasz + "</Response>");
                        c.Response.OutputStream.Write(b, 0, b.Length);
                        c.Response.Close();
                    }
                }
                catch (HttpListenerException) { }
            }) { IsBackground = true }.Start();
            return kapott;
        }

        [Fact]
        public void RegisterBusyIsRetriedAndAnErrorCancelsTheSaleButNotThePayment()
        {
            // ofr answers busy (F092) once and then falls back to the default reply.
            var valaszok = new Dictionary<string, Queue<string>> { { "ofr", new Queue<string>(new[] { "<ErrorCode>F092</ErrorCode>" }) } };
            using (var figyelo = new HttpListener())
            using (new Szerviz())
            {
                List<string> kapott = Penztargep(valaszok, figyelo);
                Penztar("9696");
                Fizet(1, new long[] { 1, 2, 3 }, 4770);
                // Two ofr commands show the service tried again after the busy reply.
                Assert.Equal(2, kapott.FindAll(k => k == "ofr").Count);
                Assert.Equal("R1/A1", Szerviz.Ertek("SELECT prior_tranzakcioszam FROM rendeles_szamlak"));

                kapott.Clear();
                // The first sbd fails with F031 and a message.
                valaszok["sbd"] = new Queue<string>(new[] { "<ErrorCode>F031</ErrorCode><Data>Hibas afa</Data>" });
                Szerviz.Post("kioskorder", Szerviz.Rendeles());
                Fizet(2, new long[] { 4, 5, 6 }, 4770);
                // The failed sale is cancelled with celfr and never closed with cfr.
                Assert.Contains("celfr", kapott);
                Assert.DoesNotContain("cfr", kapott);
                // The register error is logged with its code and message against order 2.
                Assert.StartsWith("F031 Hibas afa", (string)Szerviz.Ertek("SELECT field1 FROM fruitlog WHERE tipus = 'PenztarGepHiba' AND asztal_rendeles_id = 2"));
                // The payment still stands: order 2 is paid.
                Assert.Equal(2, Szerviz.Ertek("SELECT status FROM asztal_rendeles WHERE asztalrendelesid = 2"));

                // the batched register (6): busy on every try printed nothing, and a refused sale
                // sends no return document for its negative line
                Szerviz.Sql("UPDATE settings SET value = '6' WHERE var = 'penztartipus'");
                kapott.Clear();
                // Four busy replies in a row for ofr.
                valaszok["ofr"] = new Queue<string>(System.Linq.Enumerable.Repeat("<ErrorCode>F092</ErrorCode>", 4));
                Szerviz.Post("kioskorder", Szerviz.Rendeles());
                Fizet(3, new long[] { 7, 8, 9 }, 4770);
                // Exactly four tries are made before the service gives up.
                Assert.Equal(4, kapott.FindAll(k => k == "ofr").Count);
                Assert.DoesNotContain("rd", kapott);

                kapott.Clear();
                valaszok["ofr"] = new Queue<string>(new[] { "<ErrorCode>F031</ErrorCode>" });
                Szerviz.Post("kioskorder", Szerviz.Rendeles());
                Szerviz.Sql("UPDATE rendeles SET termek_ar = -50, idoszakos_ar = NULL WHERE rendelesid = 12");
                Fizet(4, new long[] { 10, 11, 12 }, 2690);
                // One ofr, refused with F031, and nothing is sent after it.
                Assert.Single(kapott.FindAll(k => k == "ofr"));
            }
        }
    }
}
