/*
 * Holds two members of the partial fizetes class. One writes a single row into the fruitlog table
 * inside a transaction the caller already owns. The other builds a pipe-delimited string from a
 * product grid, payments, tips, a futardij amount and a service percentage. getfiscatstring merges
 * the payment and tip lists by penznem, writes a header picked by penztartipus, then writes either
 * per-afa_ertek-rate totals (penztargyujto 1) or one line per product, and ends with payment
 * codes, some of them looked up through DB2. It reads penztartipus, penztargyujto, borravaloqr,
 * alappenzkerek and FisCat1 to FisCat4 from class members, so they must be set before the call.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net.Sockets;
using System.ServiceProcess;
using MySql.Data.MySqlClient;
using HtmlAgilityPack;

namespace SelviDor
{
    public partial class fizetes
    {
        /// <summary>
        /// Inserts one fruitlog row through the transaction's own connection, so the row commits or
        /// rolls back with the rest of the caller's work in tr. The row id comes from
        /// maxfruitlogid, not from ujlog, so the caller chooses the stored id. Any exception from
        /// building or running the command is caught and dropped, so the method returns the same
        /// way whether or not the row was written.
        /// </summary>
        public static void fruigloginsert(fruitlogtype ujlog, MySql.Data.MySqlClient.MySqlTransaction tr, long maxfruitlogid)
        {
            try
            {
                // The command must run on the connection that tr belongs to, so it takes that
                // connection from tr rather than opening one.
                MySql.Data.MySqlClient.MySqlConnection conn = tr.Connection;
                String sqlstring = "";
                sqlstring = "INSERT INTO fruitlog (fruitlogid, user_id, helyszin_id, gep_id, munkanap_id, asztal_id, hivatkozas_id, datum, tipus, field1, field2, field3, asztal_rendeles_id) VALUES (" +
                    "@fruitlogid, @user_id, @helyszin_id, @gep_id, @munkanap_id, @asztal_id, @hivatkozas_id, @datum, @tipus, @field1, @field2, @field3, @asztal_rendeles_id)";

                using (MySqlCommand cmd = new MySqlCommand(sqlstring, conn, tr))
                {
                    // Parameters are bound by name, so adding them in a different order from the
                    // column list (as with @asztal_rendeles_id here) does not change which column
                    // gets which value.
                    cmd.Parameters.AddWithValue("@fruitlogid", maxfruitlogid);
                    cmd.Parameters.AddWithValue("@user_id", ujlog.user_id);
                    cmd.Parameters.AddWithValue("@helyszin_id", ujlog.helyszin_id);
                    cmd.Parameters.AddWithValue("@gep_id", ujlog.gep_id);
                    cmd.Parameters.AddWithValue("@asztal_rendeles_id", ujlog.asztal_rendeles_id);
                    cmd.Parameters.AddWithValue("@munkanap_id", ujlog.munkanap_id);
                    // A nullable id without a value is bound as DBNull, so the column gets SQL
                    // NULL. For example, asztal_id null stores NULL and asztal_id 12 stores 12;
                    // hivatkozas_id below works the same way.
                    if (!ujlog.asztal_id.HasValue)
                    {
                        cmd.Parameters.AddWithValue("@asztal_id", DBNull.Value);
                    }
                    else
                    {
                        cmd.Parameters.AddWithValue("@asztal_id", ujlog.asztal_id.Value);
                    }
                    if (!ujlog.hivatkozas_id.HasValue)
                    {
                        cmd.Parameters.AddWithValue("@hivatkozas_id", DBNull.Value);
                    }
                    else
                    {
                        cmd.Parameters.AddWithValue("@hivatkozas_id", ujlog.hivatkozas_id.Value);
                    }
                    cmd.Parameters.AddWithValue("@datum", ujlog.datum);
                    cmd.Parameters.AddWithValue("@tipus", ujlog.tipus);
                    // An empty field1, field2 or field3 is stored as NULL rather than as an empty
                    // string. The test compares only with "", so any non-empty text, even
                    // whitespace, is stored as given.
                    if (ujlog.field1 == "")
                    {
                        cmd.Parameters.AddWithValue("@field1", DBNull.Value);
                    }
                    else
                    {
                        cmd.Parameters.AddWithValue("@field1", ujlog.field1);
                    }
                    if (ujlog.field2 == "")
                    {
                        cmd.Parameters.AddWithValue("@field2", DBNull.Value);
                    }
                    else
                    {
                        cmd.Parameters.AddWithValue("@field2", ujlog.field2);
                    }
                    if (ujlog.field3 == "")
                    {
                        cmd.Parameters.AddWithValue("@field3", DBNull.Value);
                    }
                    else
                    {
                        cmd.Parameters.AddWithValue("@field3", ujlog.field3);
                    }
                    // Nothing here commits, so the row persists only once the caller commits tr.
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds the result in four stages: it merges payments and tips per penznem, writes a
        /// header, appends the sale lines, and appends the payment codes. Rates other than 27, 18,
        /// 5 and 0 add nothing to any line. Any exception is reported through Program.SelviDor.hiba
        /// and the method returns an empty string, so callers must treat "" as failure.
        /// </summary>
        public string getfiscatstring(termekgridtype fizetgrid, List<fizetestype> fizetoeszkozok, List<fizetestype> borravalo, MySql.Data.MySqlClient.MySqlConnection DB2, double futardij, long? szamlakid, double szamla_szerviz, int visszajaro)
        {
            try
            {
                string penztarstring = "";
                // fioelist holds new fizetestype copies, one per penznem, so summing into them
                // leaves the caller's fizetoeszkozok and borravalo entries unchanged. The first
                // entry of each penznem supplies arfolyam and the names. For example, [{0, 3000},
                // {1, 2000}, {0, 500}] becomes [{0, 3500}, {1, 2000}].
                List<fizetestype> fioelist = new List<fizetestype>();
                for (int i = 0; i < fizetoeszkozok.Count; i++)
                {
                    // Payments with osszeg 0 or below are left out, so a list of zero payments
                    // leaves fioelist empty and the payment section below writes no codes for
                    // types 5, 7 and 12.
                    if (fizetoeszkozok[i].osszeg > 0)
                    {
                        int van1 = 0;
                        foreach (fizetestype fi in fioelist)
                        {
                            if (fizetoeszkozok[i].penznem == fi.penznem)
                            {
                                van1 = 1;
                                fi.osszeg = fi.osszeg + fizetoeszkozok[i].osszeg;
                            }
                        }
                        if (van1 == 0)
                        {
                            fizetestype ujrekord = new fizetestype();
                            ujrekord.osszeg = fizetoeszkozok[i].osszeg;
                            ujrekord.penznem = fizetoeszkozok[i].penznem;
                            ujrekord.arfolyam = fizetoeszkozok[i].arfolyam;
                            ujrekord.hosszunev = fizetoeszkozok[i].hosszunev;
                            ujrekord.rovidnev = fizetoeszkozok[i].rovidnev;
                            fioelist.Add(ujrekord);
                        }
                    }
                }
                // Tips fold into the same per-penznem totals, so a tip in the same penznem as a
                // payment raises that entry instead of adding a new one. For example, payment {0,
                // 3500} and tip {0, 500} give one entry {0, 4000}.
                if (borravaloqr == 1 || visszajaro == 1)
                {
                    // borravalo may be null here. The tip loops under borravaloqr index it
                    // without this check, so they need a non-null list whenever borravaloqr is 1.
                    if (borravalo != null && borravalo.Count > 0)
                    {
                        for (int i = 0; i < borravalo.Count; i++)
                        {
                            if (borravalo[i].osszeg > 0)
                            {
                                int van1 = 0;
                                for (int index2 = 0; index2 < fioelist.Count; index2++)
                                {
                                    if (borravalo[i].penznem == fioelist[index2].penznem)
                                    {
                                        van1 = 1;
                                        fioelist[index2].osszeg = fioelist[index2].osszeg + borravalo[i].osszeg;
                                    }
                                }
                                if (van1 == 0)
                                {
                                    fizetestype ujrekord = new fizetestype();
                                    ujrekord.osszeg = borravalo[i].osszeg;
                                    ujrekord.penznem = borravalo[i].penznem;
                                    ujrekord.arfolyam = borravalo[i].arfolyam;
                                    ujrekord.hosszunev = borravalo[i].hosszunev;
                                    ujrekord.rovidnev = borravalo[i].rovidnev;
                                    fioelist.Add(ujrekord);
                                }
                            }
                        }
                    }
                }
                // The header carries FisCat1 to FisCat4 in a layout chosen by penztartipus. Type 4
                // has its own layout. Types 7 and 12 share one with an extra empty field, a
                // literal 4 and trailing empty fields. Every other value gets the default. Each
                // later line for types 7 and 12 also ends with one extra "|".
                if (penztartipus == 4)
                {
                    penztarstring = "http://www.fiscat.com/AEE|SLD|1|" + FisCat1 + "|" + FisCat2 + "|" + FisCat3 + "|" + FisCat4 + "|";
                }
                else if (penztartipus == 7 || penztartipus == 12)
                {
                    penztarstring = "http://www.fiscat.com/AEE|SLD|1||" + 4 + "|" + FisCat1 + "|" + FisCat2 + "|" + FisCat3 + "|" + FisCat4 + "||||";
                }
                else
                {
                    penztarstring = "http://www.fiscat.com/AEE|SLD|1||" + FisCat1 + "|" + FisCat2 + "|" + FisCat3 + "|" + FisCat4 + "|";
                }
                // gyujtoindex counts tip entries with a nonzero amount. It stays 0 unless
                // borravaloqr is 1 and visszajaro is 0. In the itemized branch it decides whether
                // a tip line is written.
                int gyujtoindex = 0;
                // Collector mode sums amounts per afa_ertek rate instead of writing each product.
                // It writes at most eight lines: four sales totals and four service totals.
                if (penztargyujto == 1)
                {


                    // dbx becomes the line count written right after the header. Each increment
                    // below pairs with a > 0 test that guards one appended line, so adding or
                    // removing a line means changing its count too.
                    int dbx = 0;

                    double sum5 = 0;
                    double sum18 = 0;
                    double sum27 = 0;
                    double sum0 = 0;

                    double sumszerviz = 0;
                    double sumszerviz27 = 0;
                    double sumszerviz18 = 0;
                    double sumszerviz5 = 0;
                    double sumszerviz0 = 0;

                    // In this mode every tip amount, zeros included, goes into the rate-0 total
                    // sum0 rather than into a line of its own.
                    if (borravaloqr == 1 && visszajaro == 0)
                    {
                        for (int i = 0; i < borravalo.Count; i++)
                        {
                            sum0 += borravalo[i].osszeg;
                            if (borravalo[i].osszeg != 0)
                            {
                                gyujtoindex++;
                            }
                        }
                    }
                    // A nonzero futardij is added to the rate-27 total rather than written as a
                    // separate line.
                    if (futardij != 0)
                    {
                        sum27 += futardij;
                    }
                    // Only menu head rows (menu_id equal to rendelesid) and standalone rows
                    // (menu_id null) are processed. Component rows, whose menu_id points at a
                    // head's rendelesid, are reached only through their head.
                    for (int index2 = 0; index2 < fizetgrid.termekek.Count; index2++)
                    {
                        if (fizetgrid.termekek[index2].menu_id == fizetgrid.termekek[index2].rendelesid)
                        {
                            // termekar is the head's rounded unit price. masr is the rounded sum
                            // of price times quantity over the head's components, and masrdb
                            // counts those components. Together they decide how the head's price
                            // is spread over the components' rates.
                            double termekar = Math.Round(fizetgrid.termekek[index2].termekarmod, alappenzkerek);
                            double masr = 0;
                            double masrdb = 0;
                            for (int index3 = 0; index3 < fizetgrid.termekek.Count; index3++)
                            {
                                if (fizetgrid.termekek[index3].menu_id == fizetgrid.termekek[index2].rendelesid && index3 != index2)
                                {
                                    // Each component's line total is rounded before it is summed.
                                    // For example, a head at 2000 over components priced 600 and
                                    // 400 gives masr 1000 and a ratio of exactly 2.
                                    masr += Math.Round(fizetgrid.termekek[index3].termekarmod * fizetgrid.termekek[index3].termekdarab, alappenzkerek);
                                    masrdb++;
                                }
                            }
                            double brutto27 = 0;
                            double brutto18 = 0;
                            double brutto5 = 0;
                            double brutto0 = 0;

                            double bruttoszerviz27 = 0;
                            double bruttoszerviz18 = 0;
                            double bruttoszerviz5 = 0;
                            double bruttoszerviz0 = 0;


                            // When the components carry prices, the head price is split in
                            // proportion to them: masrbrutto = termekar / masr, and each component
                            // adds its own termekarmod times the head's termekdarab times that
                            // ratio. Example: head 2000, head quantity 1, a rate-27 component at
                            // 600 and a rate-5 component at 400 give brutto27 1200 and brutto5
                            // 800.
                            if (masr > 0)
                            {
                                double masrbrutto = termekar / masr;


                                for (int index3 = 0; index3 < fizetgrid.termekek.Count; index3++)
                                {
                                    if (fizetgrid.termekek[index3].menu_id == fizetgrid.termekek[index2].rendelesid && index3 != index2)
                                    {
                                        if (fizetgrid.termekek[index3].afa_ertek == 27)
                                        {
                                            brutto27 += fizetgrid.termekek[index3].termekarmod * fizetgrid.termekek[index2].termekdarab * masrbrutto;
                                            // Only components with a positive price and
                                            // termekszerviz 0 enter the service base. A component
                                            // with termekszerviz set still counts toward its rate
                                            // total but adds no service.
                                            if (fizetgrid.termekek[index3].termekarmod > 0 && fizetgrid.termekek[index3].termekszerviz == 0)
                                            {
                                                bruttoszerviz27 += fizetgrid.termekek[index3].termekarmod * fizetgrid.termekek[index2].termekdarab * masrbrutto;
                                            }
                                        }
                                        else if (fizetgrid.termekek[index3].afa_ertek == 18)
                                        {
                                            brutto18 += fizetgrid.termekek[index3].termekarmod * fizetgrid.termekek[index2].termekdarab * masrbrutto;
                                            if (fizetgrid.termekek[index3].termekarmod > 0 && fizetgrid.termekek[index3].termekszerviz == 0)
                                            {
                                                bruttoszerviz18 += fizetgrid.termekek[index3].termekarmod * fizetgrid.termekek[index2].termekdarab * masrbrutto;
                                            }
                                        }
                                        else if (fizetgrid.termekek[index3].afa_ertek == 5)
                                        {
                                            brutto5 += fizetgrid.termekek[index3].termekarmod * fizetgrid.termekek[index2].termekdarab * masrbrutto;
                                            if (fizetgrid.termekek[index3].termekarmod > 0 && fizetgrid.termekek[index3].termekszerviz == 0)
                                            {
                                                bruttoszerviz5 += fizetgrid.termekek[index3].termekarmod * fizetgrid.termekek[index2].termekdarab * masrbrutto;
                                            }
                                        }
                                        else if (fizetgrid.termekek[index3].afa_ertek == 0)
                                        {
                                            brutto0 += fizetgrid.termekek[index3].termekarmod * fizetgrid.termekek[index2].termekdarab * masrbrutto;
                                            if (fizetgrid.termekek[index3].termekarmod > 0 && fizetgrid.termekek[index3].termekszerviz == 0)
                                            {
                                                bruttoszerviz0 += fizetgrid.termekek[index3].termekarmod * fizetgrid.termekek[index2].termekdarab * masrbrutto;
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // When masr is 0 or less, the head's price times quantity is split
                                // evenly: each component adds head termekarmod times termekdarab
                                // divided by masrdb to its own rate. Example: head 1500, quantity
                                // 2, components at rates 27, 27 and 5 get 1000 each, so brutto27
                                // is 2000 and brutto5 is 1000. masrdb is at least 1 whenever this
                                // body runs, and a head without components adds nothing.
                                for (int index3 = 0; index3 < fizetgrid.termekek.Count; index3++)
                                {

                                    if (fizetgrid.termekek[index3].menu_id == fizetgrid.termekek[index2].rendelesid && index3 != index2)
                                    {
                                        if (fizetgrid.termekek[index3].afa_ertek == 27)
                                        {
                                            brutto27 += fizetgrid.termekek[index2].termekarmod * fizetgrid.termekek[index2].termekdarab / masrdb;
                                            // In this case the head's own price and termekszerviz
                                            // decide whether its share enters the service base.
                                            if (fizetgrid.termekek[index2].termekarmod > 0 && fizetgrid.termekek[index2].termekszerviz == 0)
                                            {
                                                bruttoszerviz27 += fizetgrid.termekek[index2].termekarmod * fizetgrid.termekek[index2].termekdarab / masrdb;
                                            }
                                        }
                                        else if (fizetgrid.termekek[index3].afa_ertek == 18)
                                        {
                                            brutto18 += fizetgrid.termekek[index2].termekarmod * fizetgrid.termekek[index2].termekdarab / masrdb;
                                            if (fizetgrid.termekek[index2].termekarmod > 0 && fizetgrid.termekek[index2].termekszerviz == 0)
                                            {
                                                bruttoszerviz18 += fizetgrid.termekek[index2].termekarmod * fizetgrid.termekek[index2].termekdarab / masrdb;
                                            }
                                        }
                                        else if (fizetgrid.termekek[index3].afa_ertek == 5)
                                        {
                                            brutto5 += fizetgrid.termekek[index2].termekarmod * fizetgrid.termekek[index2].termekdarab / masrdb;
                                            if (fizetgrid.termekek[index2].termekarmod > 0 && fizetgrid.termekek[index2].termekszerviz == 0)
                                            {
                                                bruttoszerviz5 += fizetgrid.termekek[index2].termekarmod * fizetgrid.termekek[index2].termekdarab / masrdb;
                                            }
                                        }
                                        else if (fizetgrid.termekek[index3].afa_ertek == 0)
                                        {
                                            brutto0 += fizetgrid.termekek[index2].termekarmod * fizetgrid.termekek[index2].termekdarab / masrdb;
                                            if (fizetgrid.termekek[index2].termekarmod > 0 && fizetgrid.termekek[index2].termekszerviz == 0)
                                            {
                                                bruttoszerviz0 += fizetgrid.termekek[index2].termekarmod * fizetgrid.termekek[index2].termekdarab / masrdb;
                                            }
                                        }
                                    }
                                }
                            }

                            // Service is szamla_szerviz percent of each rate's service base,
                            // rounded per head row. It is added to both that rate's service total
                            // and the overall sumszerviz. A rate whose brutto is 0 is skipped.
                            // Example: bruttoszerviz27 1200 with szamla_szerviz 10 adds 120 to
                            // both.
                            if (szamla_szerviz != 0)
                            {
                                if (brutto27 != 0)
                                {
                                    sumszerviz27 += Math.Round(bruttoszerviz27 * szamla_szerviz / 100, alappenzkerek);
                                    sumszerviz += Math.Round(bruttoszerviz27 * szamla_szerviz / 100, alappenzkerek);
                                }
                                if (brutto18 != 0)
                                {
                                    sumszerviz18 += Math.Round(bruttoszerviz18 * szamla_szerviz / 100, alappenzkerek);
                                    sumszerviz += Math.Round(bruttoszerviz18 * szamla_szerviz / 100, alappenzkerek);
                                }
                                if (brutto5 != 0)
                                {
                                    sumszerviz5 += Math.Round(bruttoszerviz5 * szamla_szerviz / 100, alappenzkerek);
                                    sumszerviz += Math.Round(bruttoszerviz5 * szamla_szerviz / 100, alappenzkerek);
                                }
                                if (brutto0 != 0)
                                {
                                    sumszerviz0 += Math.Round(bruttoszerviz0 * szamla_szerviz / 100, alappenzkerek);
                                    sumszerviz += Math.Round(bruttoszerviz0 * szamla_szerviz / 100, alappenzkerek);
                                }
                            }

                            // Head amounts are rounded per head row with Math.Round's default
                            // midpoint rule. Standalone rows below round away from zero instead.
                            sum27 += Math.Round(brutto27, alappenzkerek);
                            sum18 += Math.Round(brutto18, alappenzkerek);
                            sum5 += Math.Round(brutto5, alappenzkerek);
                            sum0 += Math.Round(brutto0, alappenzkerek);


                        }
                        else if (fizetgrid.termekek[index2].menu_id == null)
                        {
                            // A standalone row adds its rounded price times quantity to its rate.
                            // Example: price 150.5, quantity 1 and alappenzkerek 0 give 151 with
                            // AwayFromZero, where the default rule would give 150.
                            if (fizetgrid.termekek[index2].afa_ertek == 27)
                            {
                                sum27 += Math.Round(fizetgrid.termekek[index2].termekarmod * fizetgrid.termekek[index2].termekdarab, alappenzkerek, MidpointRounding.AwayFromZero);
                            }
                            else if (fizetgrid.termekek[index2].afa_ertek == 18)
                            {
                                sum18 += Math.Round(fizetgrid.termekek[index2].termekarmod * fizetgrid.termekek[index2].termekdarab, alappenzkerek, MidpointRounding.AwayFromZero);
                            }
                            else if (fizetgrid.termekek[index2].afa_ertek == 5)
                            {
                                sum5 += Math.Round(fizetgrid.termekek[index2].termekarmod * fizetgrid.termekek[index2].termekdarab, alappenzkerek, MidpointRounding.AwayFromZero);
                            }
                            else if (fizetgrid.termekek[index2].afa_ertek == 0)
                            {
                                sum0 += Math.Round(fizetgrid.termekek[index2].termekarmod * fizetgrid.termekek[index2].termekdarab, alappenzkerek, MidpointRounding.AwayFromZero);
                            }
                            // A standalone row adds service only when szamla_szerviz is nonzero,
                            // its price is positive and termekszerviz is 0. The line total is
                            // rounded but the percentage of it is not; the totals are rounded
                            // further down.
                            if (szamla_szerviz != 0 && fizetgrid.termekek[index2].termekarmod > 0)
                            {
                                if (fizetgrid.termekek[index2].afa_ertek == 27 && fizetgrid.termekek[index2].termekszerviz == 0)
                                {
                                    sumszerviz27 += (Math.Round(fizetgrid.termekek[index2].termekarmod * fizetgrid.termekek[index2].termekdarab, alappenzkerek, MidpointRounding.AwayFromZero)) * szamla_szerviz / 100;
                                    sumszerviz += (Math.Round(fizetgrid.termekek[index2].termekarmod * fizetgrid.termekek[index2].termekdarab, alappenzkerek, MidpointRounding.AwayFromZero)) * szamla_szerviz / 100;

                                }
                                else if (fizetgrid.termekek[index2].afa_ertek == 18 && fizetgrid.termekek[index2].termekszerviz == 0)
                                {
                                    sumszerviz18 += (Math.Round(fizetgrid.termekek[index2].termekarmod * fizetgrid.termekek[index2].termekdarab, alappenzkerek, MidpointRounding.AwayFromZero)) * szamla_szerviz / 100;
                                    sumszerviz += (Math.Round(fizetgrid.termekek[index2].termekarmod * fizetgrid.termekek[index2].termekdarab, alappenzkerek, MidpointRounding.AwayFromZero)) * szamla_szerviz / 100;
                                }
                                else if (fizetgrid.termekek[index2].afa_ertek == 5 && fizetgrid.termekek[index2].termekszerviz == 0)
                                {
                                    sumszerviz5 += (Math.Round(fizetgrid.termekek[index2].termekarmod * fizetgrid.termekek[index2].termekdarab, alappenzkerek, MidpointRounding.AwayFromZero)) * szamla_szerviz / 100;
                                    sumszerviz += (Math.Round(fizetgrid.termekek[index2].termekarmod * fizetgrid.termekek[index2].termekdarab, alappenzkerek, MidpointRounding.AwayFromZero)) * szamla_szerviz / 100;
                                }
                                else if (fizetgrid.termekek[index2].afa_ertek == 0 && fizetgrid.termekek[index2].termekszerviz == 0)
                                {
                                    sumszerviz0 += (Math.Round(fizetgrid.termekek[index2].termekarmod * fizetgrid.termekek[index2].termekdarab, alappenzkerek, MidpointRounding.AwayFromZero)) * szamla_szerviz / 100;
                                    sumszerviz += (Math.Round(fizetgrid.termekek[index2].termekarmod * fizetgrid.termekek[index2].termekdarab, alappenzkerek, MidpointRounding.AwayFromZero)) * szamla_szerviz / 100;
                                }
                            }
                        }
                    }
                    // The overall service is rounded once here. The per-rate parts are later
                    // forced to add up to this figure.
                    sumszerviz = Math.Round(sumszerviz, alappenzkerek, MidpointRounding.AwayFromZero);
                    // One line is counted for each positive sales total. A total of 0 or below
                    // writes no line.
                    if (sum0 > 0)
                    {
                        dbx++;
                    }
                    if (sum5 > 0)
                    {
                        dbx++;
                    }
                    if (sum18 > 0)
                    {
                        dbx++;
                    }
                    if (sum27 > 0)
                    {
                        dbx++;
                    }
                    // Per-rate service parts are rounded separately, so their sum can differ from
                    // the rounded sumszerviz. The largest part is then reset to sumszerviz minus
                    // the others, so the written parts add up exactly. Example with alappenzkerek
                    // 0: parts 120.4 and 30.4 round to 120 and 30, the total 150.8 rounds to 151,
                    // and the rate-27 part becomes 151 - 30 = 121.
                    if (sumszerviz > 0)
                    {
                        double maxsum = 0;
                        double maxvalue = -1;
                        double maxbrutto = 0;
                        sumszerviz0 = Math.Round(sumszerviz0, alappenzkerek, MidpointRounding.AwayFromZero);
                        sumszerviz5 = Math.Round(sumszerviz5, alappenzkerek, MidpointRounding.AwayFromZero);
                        sumszerviz18 = Math.Round(sumszerviz18, alappenzkerek, MidpointRounding.AwayFromZero);
                        sumszerviz27 = Math.Round(sumszerviz27, alappenzkerek, MidpointRounding.AwayFromZero);

                        // afabontasok lists the positive parts in rate order 0, 5, 18, 27, which
                        // is the order the tie rule below works on. If every part rounds to 0, the
                        // list stays empty, maxvalue stays -1 and no part is reset.
                        List<afabonttype> afabontasok = new List<afabonttype>();
                        if (sumszerviz0 > 0)
                        {
                            afabonttype afabontas = new afabonttype();
                            afabontas.afa_ertek = 0;
                            afabontas.brutto = sumszerviz0;
                            afabontasok.Add(afabontas);
                        }
                        if (sumszerviz5 > 0)
                        {
                            afabonttype afabontas = new afabonttype();
                            afabontas.afa_ertek = 5;
                            afabontas.brutto = sumszerviz5;
                            afabontasok.Add(afabontas);
                        }
                        if (sumszerviz18 > 0)
                        {
                            afabonttype afabontas = new afabonttype();
                            afabontas.afa_ertek = 18;
                            afabontas.brutto = sumszerviz18;
                            afabontasok.Add(afabontas);
                        }
                        if (sumszerviz27 > 0)
                        {
                            afabonttype afabontas = new afabonttype();
                            afabontas.afa_ertek = 27;
                            afabontas.brutto = sumszerviz27;
                            afabontasok.Add(afabontas);
                        }
                        // This keeps the entry with the largest brutto, the first one on ties,
                        // because maxvalue starts at -1 and later entries replace it only when
                        // larger, so the remainder never drives a small rate to zero.
                        for (int i = 0; i < afabontasok.Count; i++)
                        {
                            if (maxvalue == -1 || maxbrutto < afabontasok[i].brutto)
                            {
                                maxbrutto = afabontasok[i].brutto;
                                maxvalue = afabontasok[i].afa_ertek;
                            }
                        }
                        // maxsum sums every part except the largest; those parts are written
                        // unchanged.
                        for (int i = 0; i < afabontasok.Count; i++)
						{
                            if(afabontasok[i].afa_ertek != maxvalue)
                            {
                                maxsum = maxsum + afabontasok[i].brutto;
                            }
						}

                        // Service lines are counted here, before the reset below, which changes
                        // only the amount of a part already in the list.
                        if (sumszerviz0 > 0)
                        {
                            dbx++;
                        }
                        if (sumszerviz5 > 0)
                        {
                            dbx++;
                        }
                        if (sumszerviz18 > 0)
                        {
                            dbx++;
                        }
                        if (sumszerviz27 > 0)
                        {
                            dbx++;
                        }
                        // When the list is non-empty, maxvalue holds one of the four rates, so
                        // exactly one of these assignments runs.
                        if (maxvalue == 27)
                        {
                            sumszerviz27 = sumszerviz - maxsum;
                        }
                        if (maxvalue == 18)
                        {
                            sumszerviz18 = sumszerviz - maxsum;
                        }
                        if (maxvalue == 5)
                        {
                            sumszerviz5 = sumszerviz - maxsum;
                        }
                        if (maxvalue == 0)
                        {
                            sumszerviz0 = sumszerviz - maxsum;
                        }
                    }
                    // The line count goes right after the header, and each positive total follows
                    // as name|code|amount|1|. Sales totals use codes 5, 1, 2 and 3 for rates 0, 5,
                    // 18 and 27; service totals use 5, 4, 6 and 7.
                    penztarstring = penztarstring + dbx.ToString() + "|";
                    if (sum0 > 0)
                    {
                        // Amounts are formatted with double.ToString(), so the current culture
                        // decides the decimal separator of any fractional amount.
                        penztarstring = penztarstring + "Gyujto5|" + 5 + "|" + sum0.ToString() + "|1|" +
                            (penztartipus == 7 || penztartipus == 12 ? "|" : "");
                    }
                    if (sum5 > 0)
                    {
                        penztarstring = penztarstring + "Gyujto1|" + 1 +
                          "|" + sum5.ToString() + "|1|" +
                        (penztartipus == 7 || penztartipus == 12 ? "|" : "");
                    }
                    if (sum18 > 0)
                    {
                        penztarstring = penztarstring + "Gyujto2|" + 2 +
                          "|" + sum18.ToString() + "|1|" +
                        (penztartipus == 7 || penztartipus == 12 ? "|" : "");
                    }
                    if (sum27 > 0)
                    {
                        penztarstring = penztarstring + "Gyujto3|" + 3 +
                          "|" + sum27.ToString() + "|1|" +
                        (penztartipus == 7 || penztartipus == 12 ? "|" : "");
                    }

                    // For rate 0 this writes a second Gyujto5 line with code 5 next to the sales
                    // one, and dbx counts it separately.
                    if (sumszerviz0 > 0)
                    {
                        penztarstring = penztarstring + "Gyujto5|" + 5 +
                         "|" + sumszerviz0.ToString() + "|1|" +
                       (penztartipus == 7 || penztartipus == 12 ? "|" : "");
                    }
                    if (sumszerviz5 > 0)
                    {
                        penztarstring = penztarstring + "Gyujto4|" + 4 +
                        "|" + sumszerviz5.ToString() + "|1|" +
                        (penztartipus == 7 || penztartipus == 12 ? "|" : "");
                    }
                    if (sumszerviz18 > 0)
                    {
                        penztarstring = penztarstring + "Gyujto6|" + 6 +
                          "|" + sumszerviz18.ToString() + "|1|" +
                        (penztartipus == 7 || penztartipus == 12 ? "|" : "");
                    }
                    if (sumszerviz27 > 0)
                    {
                        penztarstring = penztarstring + "Gyujto7|" + 7 +
                          "|" + sumszerviz27.ToString() + "|1|" +
                        (penztartipus == 7 || penztartipus == 12 ? "|" : "");
                    }
                }
                else
                {

                    // Itemized mode writes one line per head or standalone row whose rate is 27,
                    // 18, 5 or 0. It can add a tip line, a futardij line and per-rate service
                    // lines. dbx counts all of them before any is written.
                    int dbx = 0;
                    for (int index2 = 0; index2 < fizetgrid.termekek.Count; index2++)
                    {
                        if (fizetgrid.termekek[index2].menu_id == fizetgrid.termekek[index2].rendelesid || fizetgrid.termekek[index2].menu_id == null)
                        {
                            if (fizetgrid.termekek[index2].afa_ertek == 27)
                            {
                                dbx = dbx + 1;
                            }
                            else if (fizetgrid.termekek[index2].afa_ertek == 18)
                            {
                                dbx = dbx + 1;
                            }
                            else if (fizetgrid.termekek[index2].afa_ertek == 5)
                            {
                                dbx = dbx + 1;
                            }
                            else if (fizetgrid.termekek[index2].afa_ertek == 0)
                            {
                                dbx = dbx + 1;
                            }
                        }
                    }
                    double sumszerviz = 0;
                    double sumszerviz27 = 0;
                    double sumszerviz18 = 0;
                    double sumszerviz5 = 0;
                    double sumszerviz0 = 0;
                    // Service here is price times quantity times szamla_szerviz / 100, rounded per
                    // row. Unlike collector mode, it includes rows with termekszerviz set and rows
                    // with non-positive prices. A menu head's full price counts under the head's
                    // own rate.
                    if (szamla_szerviz != 0)
                    {
                        for (int i = 0; i < fizetgrid.termekek.Count; i++)
                        {
                            if (fizetgrid.termekek[i].menu_id == fizetgrid.termekek[i].rendelesid || fizetgrid.termekek[i].menu_id == null)
                            {
                                if (fizetgrid.termekek[i].afa_ertek == 27)
                                {
                                    sumszerviz27 += Math.Round(fizetgrid.termekek[i].termekarmod * fizetgrid.termekek[i].termekdarab * szamla_szerviz / 100, alappenzkerek);
                                }
                                else if (fizetgrid.termekek[i].afa_ertek == 18)
                                {
                                    sumszerviz18 += Math.Round(fizetgrid.termekek[i].termekarmod * fizetgrid.termekek[i].termekdarab * szamla_szerviz / 100, alappenzkerek);
                                }
                                else if (fizetgrid.termekek[i].afa_ertek == 5)
                                {
                                    sumszerviz5 += Math.Round(fizetgrid.termekek[i].termekarmod * fizetgrid.termekek[i].termekdarab * szamla_szerviz / 100, alappenzkerek);
                                }
                                else if (fizetgrid.termekek[i].afa_ertek == 0)
                                {
                                    sumszerviz0 += Math.Round(fizetgrid.termekek[i].termekarmod * fizetgrid.termekek[i].termekdarab * szamla_szerviz / 100, alappenzkerek);
                                }
                            }
                        }
                    }
                    // futardij and the tips add one line each. All tips share a single line, so
                    // any gyujtoindex above 0 counts as one line however many tip entries are
                    // nonzero.
                    if (futardij != 0)
                    {
                        dbx++;
                    }
                    if (borravaloqr == 1 && visszajaro == 0)
                    {
                        for (int i = 0; i < borravalo.Count; i++)
                        {
                            if (borravalo[i].osszeg != 0)
                            {
                                gyujtoindex++;
                            }
                        }
                    }
                    if (gyujtoindex > 0)
                    {
                        dbx++;
                    }
                    if (sumszerviz0 > 0)
                    {
                        dbx++;
                    }
                    if (sumszerviz5 > 0)
                    {
                        dbx++;
                    }
                    if (sumszerviz18 > 0)
                    {
                        dbx++;
                    }
                    if (sumszerviz27 > 0)
                    {
                        dbx++;
                    }

                    // Each product line is name|code|unit price|quantity|, with the name passed
                    // through printing.ekezettorles. The code is 3 for rate 27, 2 for 18, 1 for 5
                    // and 5 for 0.
                    penztarstring = penztarstring + dbx.ToString() + "|";

                    for (int index2 = 0; index2 < fizetgrid.termekek.Count; index2++)
                    {
                        if (fizetgrid.termekek[index2].menu_id == fizetgrid.termekek[index2].rendelesid || fizetgrid.termekek[index2].menu_id == null)
                        {
                            if (fizetgrid.termekek[index2].afa_ertek == 27 ||
                                fizetgrid.termekek[index2].afa_ertek == 18 ||
                                fizetgrid.termekek[index2].afa_ertek == 5 ||
                                fizetgrid.termekek[index2].afa_ertek == 0)
                            {
                                string asdstring = "3";
                                if (fizetgrid.termekek[index2].afa_ertek == 18)
                                {
                                    asdstring = "2";
                                }
                                if (fizetgrid.termekek[index2].afa_ertek == 5)
                                {
                                    asdstring = "1";
                                }
                                if (fizetgrid.termekek[index2].afa_ertek == 0)
                                {
                                    asdstring = "5";
                                }
                                penztarstring = penztarstring + printing.ekezettorles(fizetgrid.termekek[index2].termeknev) + "|";
                                penztarstring = penztarstring + asdstring + "|";
                                penztarstring = penztarstring + fizetgrid.termekek[index2].termekarmod.ToString() + "|";
                                penztarstring = penztarstring + fizetgrid.termekek[index2].termekdarab.ToString() + "|" +
                                    (penztartipus == 7 || penztartipus == 12 ? "|" : "");
                            }
                        }
                    }


                    // The tip line sums every borravalo amount, zeros included, and uses code 5
                    // with quantity 1. Example: tips 300 and 200 give one line of 500. gyujtoindex
                    // above 0 already implies borravaloqr 1 and visszajaro 0, which matches the
                    // count above.
                    if (borravalo != null && borravalo.Count > 0 && gyujtoindex > 0 && visszajaro == 0)
                    {
                        double sum = 0;
                        for (int i = 0; i < borravalo.Count; i++)
                        {
                            sum = sum + borravalo[i].osszeg;
                        }
                        penztarstring = penztarstring + printing.ekezettorles("Borravalo") + "|5|" + sum.ToString() + "|1|" +
                            (penztartipus == 7 || penztartipus == 12 ? "|" : "");
                    }

                    // Here futardij gets its own line with code 3, while collector mode folds it
                    // into the rate-27 total.
                    if (futardij != 0)
                    {
                        penztarstring = penztarstring + printing.ekezettorles("Futardij") + "|3|" + futardij.ToString() + "|1|" +
                           (penztartipus == 7 || penztartipus == 12 ? "|" : "");
                    }
                    // Service lines use the same names and codes as collector mode but skip the
                    // remainder adjustment. Their sum is whatever the per-row rounding gives.
                    if (sumszerviz0 > 0)
                    {
                        penztarstring = penztarstring + "Gyujto5|" + 5 + "|" + sumszerviz0.ToString() + "|1|" +
                            (penztartipus == 7 || penztartipus == 12 ? "|" : "");
                    }
                    if (sumszerviz5 > 0)
                    {
                        penztarstring = penztarstring + "Gyujto4|" + 4 + "|" + sumszerviz5.ToString() + "|1|" +
                            (penztartipus == 7 || penztartipus == 12 ? "|" : "");
                    }
                    if (sumszerviz18 > 0)
                    {
                        penztarstring = penztarstring + "Gyujto6|" + 6 + "|" + sumszerviz18.ToString() + "|1|" +
                            (penztartipus == 7 || penztartipus == 12 ? "|" : "");
                    }
                    if (sumszerviz27 > 0)
                    {
                        penztarstring = penztarstring + "Gyujto7|" + 7 + "|" + sumszerviz27.ToString() + "|1|" +
                            (penztartipus == 7 || penztartipus == 12 ? "|" : "");
                    }
                }

                // For penztartipus 5, 7 and 12, every merged payment entry is written as a code,
                // with "|" between entries. Other types get only the code of fizetoeszkozok[0],
                // without an amount.
                if (penztartipus == 5 || penztartipus == 7 || penztartipus == 12)
                {
                    for (int i = 0; i < fioelist.Count; i++)
                    {
                        if (i > 0)
                        {
                            penztarstring += "|";
                        }
                        // penznem 1, 6 and 8 map to N, and 0 maps to P. Any other penznem is
                        // looked up in fizetoeszkoz, and an empty adoparos1 falls back to P.
                        if (fioelist[i].penznem == 1 ||
                                     fioelist[i].penznem == 6 ||
                                     fioelist[i].penznem == 8)
                        {
                            penztarstring = penztarstring + "N";
                        }
                        else if (fioelist[i].penznem == 0)
                        {
                            penztarstring = penztarstring + "P";
                        }
                        else
                        {
                            string Vendor = "";
                            // IFNULL turns a NULL adoparos1 into an empty string, and an id with
                            // no row also leaves Vendor empty, so both cases end as P. If several
                            // rows match, the last one read wins.
                            String SQLvendor = "SELECT IFNULL(adoparos1, '') as adoparos1 FROM fizetoeszkoz WHERE fizetoeszkozid = @fizetoeszkozid";
                            // This command runs on DB2 outside any transaction, so DB2 must be
                            // open at the call. Its reader is disposed before the next entry runs
                            // its own query.
                            using (MySqlCommand SQLcommand = new MySqlCommand(SQLvendor, DB2))
                            {
                                SQLcommand.Parameters.AddWithValue("@fizetoeszkozid", fioelist[i].penznem.ToString());
                                using (var dataReader = SQLcommand.ExecuteReader())
                                {
                                    while (dataReader.Read())
                                    {
                                        Vendor = dataReader["adoparos1"].ToString();
                                    }
                                }
                            }

                            if (Vendor == "")
                            {
                                penztarstring = penztarstring + "P";
                            }
                            else
                            {
                                penztarstring = penztarstring + Vendor;
                            }
                        }
                        // Every entry but the last is followed by its amount; the last gets one
                        // only when visszajaro is nonzero. Example: [{0, 3500}, {1, 2000}] gives
                        // P|3500|N with visszajaro 0 and P|3500|N|2000 with visszajaro 1.
                        if (i == fioelist.Count - 1)
                        {
                            if (visszajaro != 0)
                            {
                                penztarstring = penztarstring + "|" + fioelist[i].osszeg.ToString();
                            }
                        }
                        else
                        {
                            penztarstring = penztarstring + "|" + fioelist[i].osszeg.ToString();
                        }
                    }
                }
                else
                {
                    // Only the first entry of the unmerged fizetoeszkozok is used, even when its
                    // osszeg is 0 and it was left out of fioelist. An empty list throws here, and
                    // the catch turns that into an empty result.
                    if (fizetoeszkozok[0].penznem == 1 ||
                               fizetoeszkozok[0].penznem == 6 ||
                               fizetoeszkozok[0].penznem == 8)
                    {
                        penztarstring = penztarstring + "N";
                    }
                    else if (fizetoeszkozok[0].penznem == 0)
                    {
                        penztarstring = penztarstring + "P";
                    }
                    else
                    {
                        string Vendor = "";
                        // This is the same lookup as in the loop above, keyed by the first
                        // payment's penznem.
                        String SQLvendor = "SELECT IFNULL(adoparos1, '') as adoparos1 FROM fizetoeszkoz WHERE fizetoeszkozid = @fizetoeszkozid";
                        using (MySqlCommand SQLcommand = new MySqlCommand(SQLvendor, DB2))
                        {
                            SQLcommand.Parameters.AddWithValue("@fizetoeszkozid", fizetoeszkozok[0].penznem.ToString());
                            using (var dataReader = SQLcommand.ExecuteReader())
                            {
                                while (dataReader.Read())
                                {
                                    Vendor = dataReader["adoparos1"].ToString();
                                }
                            }
                        }

                        if (Vendor == "")
                        {
                            penztarstring = penztarstring + "P";
                        }
                        else
                        {
                            penztarstring = penztarstring + Vendor;
                        }
                    }
                }



                return penztarstring;
            }
            catch (Exception e)
            {
                // The error text and stack trace go to Program.SelviDor.hiba with the argument 1.
                // The method then falls through to return an empty string, discarding any partly
                // built text.
                Program.SelviDor.hiba(e.Message + e.StackTrace, 1);
            }
            return "";
        }

    }
}
