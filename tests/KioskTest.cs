/*
 * Checks how kiosk orders are stored and priced. The first test posts an order to the running
 * service and reads back the order, line, modifier and log rows. The second calls the period-price
 * lookup of SelviDor in process, against rules inserted straight into a fresh database. Period
 * rules are keyed to a weekday from 1 to 7 and a window in minutes of the day, so both tests build
 * these values from the current time.
 */
using System;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SelviDor.Tests
{
    public class KioskTest
    {
        [Fact]
        public void KioskorderWritesTheOrderWithPricesAndPeriodPrice()
        {
            using (new Szerviz())
            {
                Szerviz.Torzsadatok();
                // Monday gives 1 and Sunday gives 7: Sunday is 0 in DayOfWeek, and (0 + 6) % 7 + 1
                // = 7.
                int nap = ((int)DateTime.Now.DayOfWeek + 6) % 7 + 1;
                // A rule covering all of today (minutes 0 to 1440) sets product 200, the cola, to
                // a fixed 700.
                Szerviz.Sql("INSERT INTO idoszakos (id_kedv_id, idoszaknev, nap, idoszak_kezdete, idoszak_vege, termek_id, fix_ar) VALUES (1, 'happy hour', @p0, 0, 1440, 200, 700)", nap.ToString());
                // An OPTIONS request is answered with an empty body.
                Assert.Equal("", Szerviz.Http.SendAsync(new System.Net.Http.HttpRequestMessage(new System.Net.Http.HttpMethod("OPTIONS"), "kioskorder")).Result.Content.ReadAsStringAsync().Result);
                Assert.Equal(404, (int)Szerviz.Http.GetAsync("semmi").Result.StatusCode);

                JObject valasz = JObject.Parse(Szerviz.Post("kioskorder", Szerviz.Rendeles()));
                Assert.Equal(0, (int)valasz["vanhiba"]);
                Assert.Equal("1", (string)valasz["tranzakcioszam"]);
                // The order is placed on table 5, the asztalid in the request.
                Assert.Equal(5L, Szerviz.Ertek("SELECT asztal_id FROM asztal_rendeles WHERE asztalrendelesid = 1"));
                var sorok = Szerviz.Sorok("SELECT rendelesid, termek_nev, termek_ar, termek_db, idoszakos_ar, modosito_osszeg, rkapcsid FROM rendeles ORDER BY rendelesid");
                Assert.Equal(new object[] { 1L, "Margherita pizza", 2490.0, 1.0, DBNull.Value, 200.0, DBNull.Value }, sorok[0]);
                Assert.Equal(new object[] { 2L, "Pizzadoboz", 100.0, 1.0, DBNull.Value, 0.0, 1L }, sorok[1]);
                // The colas keep their 990 list price and carry the rule's 700 as idoszakos_ar.
                Assert.Equal(new object[] { 3L, "Kóla", 990.0, 2.0, 700.0, 0.0, DBNull.Value }, sorok[2]);
                Assert.Equal(200.0, Szerviz.Ertek("SELECT mod_ar FROM rendeles_modositok WHERE rendeles_id = 1 AND modosito_id = 7"));
                // the pizza's audit row points at the pizza, not at its linked box
                Assert.Equal(1L, Szerviz.Ertek("SELECT hivatkozas_id FROM fruitlog WHERE tipus = 'termekfelutes' AND field2 = 'Margherita pizza'"));

                // Status 1 closes the workday, so the next order is refused with an error message.
                Szerviz.Sql("UPDATE munkanap SET status = 1");
                valasz = JObject.Parse(Szerviz.Post("kioskorder", Szerviz.Rendeles()));
                Assert.Equal(1, (int)valasz["vanhiba"]);
                Assert.Equal("Nincs nyitott munkanap!", (string)valasz["hibauzenet"]);
            }
        }

        [Fact]
        public void PeriodPriceRules()
        {
            // No service runs here; only a fresh database is needed.
            Szerviz.UjAdatbazis();
            DateTime most = DateTime.Now;
            // holnap is the next weekday in the same 1-to-7 scheme, e.g. Sunday (0) gives 1 and
            // Saturday (6) gives 7.
            string ma = (((int)most.DayOfWeek + 6) % 7 + 1).ToString(), holnap = (((int)most.DayOfWeek + 7) % 7 + 1).ToString();
            // Minutes since midnight, e.g. 14:30 gives 870; rules 5 and 6 split today at this
            // minute.
            int perc = most.Hour * 60 + most.Minute;
            // (nap, start, end, termek_id, termekkiszereles_id, kategoria_id, fix_ar, osszeg, szazalekos)
            Szerviz.Sql(@"INSERT INTO idoszakos (id_kedv_id, nap, idoszak_kezdete, idoszak_vege, termek_id, termekkiszereles_id, kategoria_id, fix_ar, osszeg, szazalekos) VALUES
                (1, @p0, 0, 1440, NULL, 11, NULL, 500, NULL, NULL),
                (2, @p0, 0, 1440, 22, NULL, NULL, NULL, 100, NULL),
                (3, @p0, 0, 1440, NULL, NULL, 33, NULL, NULL, 10),
                (4, @p1, 0, 1440, 44, NULL, NULL, 1, NULL, NULL),
                (5, @p0, 0, @p2, 55, NULL, NULL, 1, NULL, NULL),
                (6, @p0, @p2, 1440, 66, NULL, NULL, 2, NULL, NULL)", ma, holnap, perc);
            // The service class is created in process, without starting its listener.
            var szerviz = new SelviDor();
            using (var conn = new MySqlConnection(Szerviz.Kapcsolat))
            {
                conn.Open();
                szerviz.idoszakosfeltolt(conn);
                // A second command on the same connection would fail if the load had left a reader
                // open.
                using (var cmd = new MySqlCommand("SELECT 1", conn)) cmd.ExecuteScalar();
            }
            // Rule 1 sets packaging 11 to a fixed 500.
            Assert.Equal(500.0, szerviz.idoszakos_ar(1000, 11, 1, 0, 0));
            // Rule 2 takes 100 off product 22: 1000 - 100 = 900.
            Assert.Equal(900.0, szerviz.idoszakos_ar(1000, 12, 22, 0, 0));
            // Rule 3 takes 10% off for category 33 given as the fourth argument; the next line
            // reaches the same rule through 33 as the fifth argument.
            Assert.Equal(900.0, szerviz.idoszakos_ar(1000, 12, 2, 33, 0));
            Assert.Equal(900.0, szerviz.idoszakos_ar(1000, 12, 2, 34, 33));
            // Rule 4 is for tomorrow, so nothing applies today.
            Assert.Null(szerviz.idoszakos_ar(1000, 12, 44, 0, 0));
            // Rule 5 ends at the current minute and no longer applies, while rule 6 starts at that
            // minute and does.
            Assert.Null(szerviz.idoszakos_ar(1000, 12, 55, 0, 0));
            Assert.Equal(2.0, szerviz.idoszakos_ar(1000, 12, 66, 0, 0));
            // No rule matches these keys.
            Assert.Null(szerviz.idoszakos_ar(0, 999, -1, 0, 0));
        }
    }
}
