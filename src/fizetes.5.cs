/*
 * Reads and prepares the data that the fizetes payment object needs for a checkout and its printed
 * receipt. forgalommezofeltolt reads, for the current gepid, the highest id already used in each
 * of twenty tables inside that terminal's block of 100000000 ids, and munnkanap data comes from
 * munkanapfeltolt with the matching arfolyam row. afabontas groups basket lines into afabonttype
 * rows by afa_ertek and spreads a charge derived from aktszerviz over those rates in proportion to
 * their totals, and afaosszevonas merges such rows again by rate and szervizdije. getvonalkod
 * builds a barcode digit string with a mod-10 check digit in one of two layouts chosen by
 * penztartipus, and szamlakepcsere fills !:name:! tokens in a receipt template, querying the
 * database only for tokens that occur in it. Each method catches its own exceptions, passes them
 * to Program.SelviDor.hiba, and ends with null, an empty string or partly replaced text instead of
 * throwing.
 */
using System;
using System.Collections.ObjectModel;
using MySql.Data.MySqlClient;
using System.Linq;
using System.Net.Sockets;
using System.Data.SqlClient;
using System.IO.Ports;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.Serialization.Json;
using System.Globalization;
using RJCP.IO.Ports;

namespace SelviDor
{
    public partial class fizetes
    {

        /// <summary>
        /// Loads the per-terminal id high-water marks into forgalommezok through the caller's open
        /// connection DB2. It does not open or close DB2, so the caller must hand over a usable
        /// connection.
        /// </summary>
        public void forgalommezofeltolt(MySqlConnection DB2)
        {

            try
            {
                // Every field of the new object keeps its type default until the reader assigns it
                // below.
                forgalommezok = new forgalommezoktype();
                //itt kérdezem le a max mezőket

                string MySQLcommand = "SELECT (select IFNULL(max(tranzakcioid), " + ((gepid - 1) * 100000000).ToString() + ") FROM vip_tranzakcio WHERE tranzakcioid> " + ((gepid - 1) * 100000000).ToString() + " AND tranzakcioid < " + ((gepid) * 100000000).ToString() + ") as vip_tranzakcio,(select IFNULL(max(asztalrendelesid), " + ((gepid - 1) * 100000000).ToString() + ") FROM asztal_rendeles WHERE asztalrendelesid> " + ((gepid - 1) * 100000000).ToString() + " AND asztalrendelesid < " + ((gepid) * 100000000).ToString() + ") as asztal_rendeles, (select IFNULL(max(rendelesid), " + ((gepid - 1) * 100000000).ToString() + ") FROM rendeles WHERE rendelesid> " + ((gepid - 1) * 100000000).ToString() + " AND rendelesid < " + ((gepid) * 100000000).ToString() + ") as rendeles, (select IFNULL(max(rendkifid), " + ((gepid - 1) * 100000000).ToString() + ") FROM rendeles_kifizetes WHERE rendkifid> " + ((gepid - 1) * 100000000).ToString() + " AND rendkifid < " + ((gepid) * 100000000).ToString() + ") as rendeles_kifizetes, (select IFNULL(max(asztrend_szamlak), " + ((gepid - 1) * 100000000).ToString() + ") FROM asztal_rendeles_szamlak WHERE asztrend_szamlak> " + ((gepid - 1) * 100000000).ToString() + " AND asztrend_szamlak < " + ((gepid) * 100000000).ToString() + ") as asztal_rendeles_szamlak, (select IFNULL(max(borravaloid), " + ((gepid - 1) * 100000000).ToString() + ") FROM borravalo WHERE borravaloid> " + ((gepid - 1) * 100000000).ToString() + " AND borravaloid < " + ((gepid) * 100000000).ToString() + ") as borravalo, (select IFNULL(max(asztalrendeleskuponid), " + ((gepid - 1) * 100000000).ToString() + ") FROM asztal_rendeles_kupon WHERE asztalrendeleskuponid> " + ((gepid - 1) * 100000000).ToString() + " AND asztalrendeleskuponid < " + ((gepid) * 100000000).ToString() + ") as asztal_rendeles_kupon, (select IFNULL(max(rendelesblokkid), " + ((gepid - 1) * 100000000).ToString() + ") FROM rendeles_blokk WHERE rendelesblokkid> " + ((gepid - 1) * 100000000).ToString() + " AND rendelesblokkid < " + ((gepid) * 100000000).ToString() + ") as rendeles_blokk, (select IFNULL(max(stornoid), " + ((gepid - 1) * 100000000).ToString() + ") FROM storno WHERE stornoid> " + ((gepid - 1) * 100000000).ToString() + " AND stornoid < " + ((gepid) * 100000000).ToString() + ") as storno, (select IFNULL(max(asztrendnevid), " + ((gepid - 1) * 100000000).ToString() + ") FROM asztal_rendeles_nevek WHERE asztrendnevid> " + ((gepid - 1) * 100000000).ToString() + " AND asztrendnevid < " + ((gepid) * 100000000).ToString() + ") as asztal_rendeles_nevek, (select IFNULL(max(tulajdonsagvendegid), " + ((gepid - 1) * 100000000).ToString() + ") FROM tulajdonsag_vendeg WHERE tulajdonsagvendegid> " + ((gepid - 1) * 100000000).ToString() + " AND tulajdonsagvendegid < " + ((gepid) * 100000000).ToString() + ") as tulajdonsag_vendeg, (select IFNULL(max(errorlog), " + ((gepid - 1) * 100000000).ToString() + ") FROM errorlog WHERE errorlog> " + ((gepid - 1) * 100000000).ToString() + " AND errorlog < " + ((gepid) * 100000000).ToString() + ") as errorlog, (select IFNULL(max(szamlakid), " + ((gepid - 1) * 100000000).ToString() + ") FROM rendeles_szamlak WHERE szamlakid> " + ((gepid - 1) * 100000000).ToString() + " AND szamlakid < " + ((gepid) * 100000000).ToString() + ") as rendeles_szamlak, (select IFNULL(max(futartranzakcioid), " + ((gepid - 1) * 100000000).ToString() + ") FROM hazhoz_futartranzakcio WHERE futartranzakcioid> " + ((gepid - 1) * 100000000).ToString() + " AND futartranzakcioid < " + ((gepid) * 100000000).ToString() + ") as hazhoz_futartranzakcio, (select IFNULL(max(szamlakafaid), " + ((gepid - 1) * 100000000).ToString() + ") FROM rendeles_szamlak_afa WHERE szamlakafaid> " + ((gepid - 1) * 100000000).ToString() + " AND szamlakafaid < " + ((gepid) * 100000000).ToString() + ") as rendeles_szamlak_afa, (select IFNULL(max(hazhoznetpincerid), " + ((gepid - 1) * 100000000).ToString() + ") FROM hazhoz_netpincer WHERE hazhoznetpincerid> " + ((gepid - 1) * 100000000).ToString() + " AND hazhoznetpincerid < " + ((gepid) * 100000000).ToString() + ") as hazhoz_netpincer, (select IFNULL(max(hazhozhonlapid), " + ((gepid - 1) * 100000000).ToString() + ") FROM hazhoz_honlap WHERE hazhozhonlapid> " + ((gepid - 1) * 100000000).ToString() + " AND hazhozhonlapid < " + ((gepid) * 100000000).ToString() + ") as hazhoz_honlap, (select IFNULL(max(hazhozwoltid), " + ((gepid - 1) * 100000000).ToString() + ") FROM hazhoz_wolt WHERE hazhozwoltid> " + ((gepid - 1) * 100000000).ToString() + " AND hazhozwoltid < " + ((gepid) * 100000000).ToString() + ") as hazhoz_wolt, (select IFNULL(max(rendelesmodositokid), " + ((gepid - 1) * 100000000).ToString() + ") FROM rendeles_modositok WHERE rendelesmodositokid> " + ((gepid - 1) * 100000000).ToString() + " AND rendelesmodositokid < " + ((gepid) * 100000000).ToString() + ") as rendeles_modositok, (select IFNULL(max(fruitlogid), " + ((gepid - 1) * 100000000).ToString() + ") FROM fruitlog WHERE fruitlogid> " + ((gepid - 1) * 100000000).ToString() + " AND fruitlogid < " + ((gepid) * 100000000).ToString() + ") as fruitlog";


                // Each scalar subquery looks only at ids strictly between (gepid-1)*100000000 and
                // gepid*100000000 and falls back to the lower bound when none exist. For example,
                // with gepid 3 a table whose ids in that range top out at 200000457 yields
                // 200000457, and a table with none there yields 200000000. One SELECT gathers all
                // twenty tables in a single round trip.
                using (var cmd = new MySqlCommand(MySQLcommand, DB2))
                {
                   

                    // itt a reader-el egyesével végig haladok és adatokat változóba teszem
                    using (var reader = cmd.ExecuteReader())
                    {


                        // The outer SELECT has no FROM clause and only scalar subqueries, so it
                        // yields exactly one row and this loop body runs once.
                        while (reader.Read())
                        {

                            // IFNULL always supplies a number, so Convert.ToInt64 gets no DBNull
                            // here. Columns are read by alias, so their order in this block does
                            // not matter.
                            forgalommezok.rendeles_szamlak_afa = Convert.ToInt64(reader["rendeles_szamlak_afa"]);
                            forgalommezok.rendeles = Convert.ToInt64(reader["rendeles"]);
                            forgalommezok.asztal_rendeles = Convert.ToInt64(reader["asztal_rendeles"]);
                            forgalommezok.asztal_rendeles_szamlak = Convert.ToInt64(reader["asztal_rendeles_szamlak"]);
                            forgalommezok.rendeles_kifizetes = Convert.ToInt64(reader["rendeles_kifizetes"]);
                            forgalommezok.borravalo = Convert.ToInt64(reader["borravalo"]);
                            forgalommezok.asztal_rendeles_kupon = Convert.ToInt64(reader["asztal_rendeles_kupon"]);
                            forgalommezok.rendeles_szamlak = Convert.ToInt64(reader["rendeles_szamlak"]);
                            forgalommezok.storno = Convert.ToInt64(reader["storno"]);
                            forgalommezok.rendeles_blokk = Convert.ToInt64(reader["rendeles_blokk"]);
                            forgalommezok.tulajdonsag_vendeg = Convert.ToInt64(reader["tulajdonsag_vendeg"]);
                            forgalommezok.asztal_rendeles_nevek = Convert.ToInt64(reader["asztal_rendeles_nevek"]);
                            forgalommezok.errorlog = Convert.ToInt64(reader["errorlog"]);
                            forgalommezok.vip_tranzakcio = Convert.ToInt64(reader["vip_tranzakcio"]);
                            forgalommezok.fruitlog = Convert.ToInt64(reader["fruitlog"]);
                            forgalommezok.hazhoz_netpincer = Convert.ToInt64(reader["hazhoz_netpincer"]);
                            forgalommezok.hazhoz_honlap = Convert.ToInt64(reader["hazhoz_honlap"]);
                            forgalommezok.hazhoz_wolt = Convert.ToInt64(reader["hazhoz_wolt"]);
                            forgalommezok.rendeles_modositok = Convert.ToInt64(reader["rendeles_modositok"]);
                            forgalommezok.hazhoz_futartranzakcio = Convert.ToInt64(reader["hazhoz_futartranzakcio"]);

                        }
                    }

                }


            }
            catch (Exception ee)
            {
                // After a failure forgalommezok remains the freshly created, unfilled object,
                // outside this terminal's block, so the checkout is marked failed.
                Program.SelviDor.hiba(ee.Message + ee.StackTrace, 1);
                fizetesvalasz.mindenok = 0;



            }


        }


        /// <summary>
        /// Merges afabonttype rows that share both afa_ertek and szervizdije into one row each,
        /// summing brutto, netto and afa. Rows keep the order in which each key first appears. An
        /// empty list gives an empty collection. A null list throws on Count, which the catch turns
        /// into a null result.
        /// </summary>
        public ObservableCollection<afabonttype> afaosszevonas(ObservableCollection<afabonttype> afalist)
        {
            try
            {
                ObservableCollection<afabonttype> afabontas = new ObservableCollection<afabonttype>();
                //végigmegyek a számlaafa-kon
                for (int i = 0; i < afalist.Count; i++)
                {
                    int van = 0;
                    // The van == 0 test ends the scan at the first match, so each input row is
                    // added to at most one merged row.
                    for (int j = 0; j < afabontas.Count && van == 0; j++)
                    {
                        // Rows with the same rate but different szervizdije stay apart, so
                        // service-charge portions are never mixed into ordinary rate rows.
                        if (afabontas[j].afa_ertek == afalist[i].afa_ertek && afabontas[j].szervizdije == afalist[i].szervizdije)
                        {
                            //ha már volt az afa kulcs, akkor hozzáadom azt
                            van = 1;
                            afabontas[j].brutto = afabontas[j].brutto + afalist[i].brutto;
                            afabontas[j].netto = afabontas[j].netto + afalist[i].netto;
                            afabontas[j].afa = afabontas[j].afa + afalist[i].afa;

                        }
                    }
                    //ha nem volt az ÁFA kulcs  új sort rakok hozzá
                    if (van == 0)
                    {
                        // A new merged row copies only the rate, the three amounts and
                        // szervizdije. Its afaid keeps its default value.
                        afabonttype afa = new afabonttype();
                        afa.afa_ertek = afalist[i].afa_ertek;
                        afa.brutto = afalist[i].brutto;
                        afa.netto = afalist[i].netto;
                        afa.afa = afalist[i].afa;
                        // For example, an afa_ertek of 27 gives the label "27%" for an ordinary
                        // row and szerviznev + " (27%)" for a service-charge row.
                        if (afalist[i].szervizdije == 0)
                        {
                            afa.afanev = afalist[i].afa_ertek.ToString() + "%";
                        }
                        else
                        {
                            afa.afanev = this.szerviznev + " (" + afa.afa_ertek.ToString() + "%)";
                        }
                        afa.szervizdije = afalist[i].szervizdije;

                        afabontas.Add(afa);
                    }
                }
                return afabontas;
            }
            catch (Exception ee) { Program.SelviDor.hiba(ee.Message + ee.StackTrace, 1); }

            // This is reached only when an exception was caught and reported, so callers must be
            // ready for a null result.
            return null;
        }


        /// <summary>
        /// Builds the per-rate breakdown from fizetgrid.termekek. First come szervizdije 0 rows
        /// keyed by afaid and afa_ertek. If the computed charge is positive, szervizdije 1 rows
        /// follow, one per distinct afa_ertek, which share that charge. Only brutto is filled here;
        /// netto and afa stay at their defaults.
        /// </summary>
        public ObservableCollection<afabonttype> afabontas(termekgridtype fizetgrid,double aktszerviz)
        {
            try
            {
                // itt a tételekből párosítom össze az AFA kulcsokat, azok lesznek az ÁFA sorok későbbi nyomtatásánál vagy ebből lesz az áfás táblázat gridbe feltöltve

                ObservableCollection<afabonttype> afabontas = new ObservableCollection<afabonttype>();

                //végigmegyek a kosáron és folyamatosan összesítem az afa kulcs alapján
                double pluszbrutto = 0;
                for (int i = 0; i < fizetgrid.termekek.Count; i++) {
                    // A line whose menu_id has a value different from its own rendelesid is
                    // skipped entirely. Lines with no menu_id, or whose menu_id equals their
                    // rendelesid, are counted in both the charge and the rate totals.
                    if (fizetgrid.termekek[i].menu_id.HasValue && fizetgrid.termekek[i].menu_id != fizetgrid.termekek[i].rendelesid) { continue; }



                   

                    // Only lines with a positive unit price add to the charge base. Zero or
                    // negative lines still enter the rate totals below.
                    if (fizetgrid.termekek[i].termekarmod > 0)
                    {
                        // Each line is rounded to alappenzkerek decimals before the percentage is
                        // applied. For example, termekarmod 1250, termekdarab 2, alappenzkerek 0
                        // and aktszerviz 12 gives round(2500) * 12 / 100 = 300 added to
                        // pluszbrutto.
                        pluszbrutto = pluszbrutto+Math.Round (fizetgrid.termekek[i].termekarmod * fizetgrid.termekek[i].termekdarab,alappenzkerek,MidpointRounding.AwayFromZero) * aktszerviz / 100;
                    }


                    int van = 0;
                    // The match needs the same afaid and the same afa_ertek on a row with
                    // szervizdije 0. Since rows are added only when nothing matched, at most one
                    // row can match.
                    for (int j = 0; j < afabontas.Count; j++)
                    {

                        //ha van már olyan ÁFA kulcs akkor hozzáadom az áfás összeghez
                        if (afabontas[j].afaid == fizetgrid.termekek[i].afaid && afabontas[j].afa_ertek == fizetgrid.termekek[i].afa_ertek && afabontas[j].szervizdije == 0)
                        {



                            van = 1;
                            // Here brutto collects the unrounded price times quantity. Rounding
                            // applies only to the charge.
                            afabontas[j].brutto = afabontas[j].brutto + (fizetgrid.termekek[i].termekarmod * fizetgrid.termekek[i].termekdarab); 
                        }
                    }

                    //ha nincs akkor csinálok egy ilyet
                    if (van == 0)
                    {
                        // The new row starts with this line's price times quantity. szervizdije is
                        // set to 0 explicitly so that later lines can match it.
                        afabonttype afaosszevont = new afabonttype();
                        afaosszevont.szervizdije = 0;
                        afaosszevont.brutto =  (fizetgrid.termekek[i].termekarmod * fizetgrid.termekek[i].termekdarab);
                        afaosszevont.afa_ertek = fizetgrid.termekek[i].afa_ertek;
                        afaosszevont.afaid = fizetgrid.termekek[i].afaid;
                        afabontas.Add(afaosszevont);
                    }
                }

                //és ami a plusz áfánk amit szerviz költségre számítottam ki azt tolom bele ha nagyobb mint 0
                if (pluszbrutto > 0)
                {
                    // The total charge is rounded once to alappenzkerek decimals with midpoint
                    // away from zero. The split below must add up to exactly this rounded figure.
                    pluszbrutto = Math.Round(pluszbrutto, alappenzkerek, MidpointRounding.AwayFromZero);
                    ObservableCollection<afabonttype> afasszervisz = new ObservableCollection<afabonttype>();

                    //végigmegyek az afabontáson  bruttóval összeadom, ami van

                    //És még is kell tudnom a különböző afa kulcsokat is egy szervizes listába



                    double osszesitett = 0;
                    //végigmegyek az ámla afa bontásán
                    for (int i = 0; i < afabontas.Count; i++)
                    {
                        // osszesitett is the gross total over all rate rows and is the denominator
                        // of each rate's share below.
                        osszesitett = osszesitett + afabontas[i].brutto;
                        int van = 0;



                        //és hozzáteszem az áfa szervíz listához és ugyanilyen afa kulcsra összesítem
                        for (int j = 0; j < afasszervisz.Count; j++)
                        {
                            // This second grouping uses afa_ertek alone, so rows that differ only
                            // in afaid share one charge row.
                            if (afasszervisz[j].afa_ertek == afabontas[i].afa_ertek)
                            {
                                van = 1;
                                afasszervisz[j].brutto = afasszervisz[j].brutto + afabontas[i].brutto;

                            }
                        }
                        //ha még nem volt ilyen

                        if (van == 0)
                        {
                            afabonttype afa = new afabonttype();
                            afa.afa_ertek = afabontas[i].afa_ertek;
                            afa.brutto = afabontas[i].brutto;
                            afasszervisz.Add(afa);
                        }

                    }

                    //leosztuk a bruttó szervízköltséget az egyes afa kulcsokra, ráfordítva azt arányosan
                    double osztottbrutto = 0;
                    // Each distinct rate gets one szervizdije 1 row, appended after the ordinary
                    // rows. For example, a pluszbrutto of 150 with 1000 at 27% and 500 at 5%
                    // (osszesitett 1500, alappenzkerek 0) gives 27% round(150*1000/1500) = 100 and
                    // 5% the remaining 50.
                    for (int i = 0; i < afasszervisz.Count; i++)
                    {
                        afabonttype afa = new afabonttype();
                        afa.szervizdije = 1;
                        afa.afa_ertek = afasszervisz[i].afa_ertek;

                        //az utolsó kulcs kapja a kerekítés után megmaradt részt
                        if (i < afasszervisz.Count - 1)
                        {
                            // This Math.Round overload uses the default midpoint rule, rounding to
                            // even, unlike the away-from-zero rounding used for pluszbrutto.
                            afa.brutto = Math.Round(pluszbrutto * afasszervisz[i].brutto / osszesitett,alappenzkerek);
                            osztottbrutto = osztottbrutto + afa.brutto;
                        }
                        else
                        {
                            // Giving the remainder to the last rate makes the shares add up to the
                            // rounded pluszbrutto even when the rounded shares before it do not
                            // divide evenly.
                            afa.brutto = pluszbrutto - osztottbrutto;
                        }
                        afabontas.Add(afa);
                    }


                }
                // The ordinary rows come first and the service-charge rows after them.
                // afaosszevonas can later merge such a list by rate and szervizdije.
                return afabontas;
            }
            catch (Exception ee) { Program.SelviDor.hiba(ee.Message + ee.StackTrace, 1); }

            // Reached only after a caught and reported exception, so the caller gets null rather
            // than a partial breakdown.
            return null;

        }


        
   

        /// <summary>
        /// Sets aktmunkanap and then euroar from the caller's open connection DB2. The second query
        /// depends on the first result, so the two must run in this order.
        /// </summary>
        public void munkanapfeltolt(MySqlConnection DB2)
        {
            try
            {
                // hogy melyik munkanapon vagyunk, arról adatot atrólni  a mySQL szerverről
                string MySQLcommand = "SELECT m1.munkanapid , m1.nyitas_ido, 1 as tipp, '' FROM munkanap  m1 WHERE m1.status =0 AND m1.tipus = 1 ORDER BY tipp, nyitas_ido DESC ";
                // tipp is the constant 1, so the order is effectively nyitas_ido descending. The
                // newest row with status 0 and tipus 1 comes first.
                using (var cmd = new MySqlCommand(MySQLcommand, DB2))
                {
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            // Only the first row is read. Older rows that also match are ignored.
                            reader.Read();
                            this.aktmunkanap = Convert.ToInt64(reader["munkanapid"]);
                        }
                        else
                        {
                            // -1 marks that no matching munkanap row exists, and it also stops the
                            // arfolyam query below.
                            this.aktmunkanap = -1;
                        }
                    }
                }

                // hogy mennyi az euró árfolyam

                if (this.aktmunkanap != -1)
                {
                    // Reads the arfolyam stored for this munkanap and fizetoeszkoz_id 3. With
                    // several matching rows only the first one read is used.
                    MySQLcommand = "select arfolyam from munkanap_arfolyam where munkanap_id = " + this.aktmunkanap + " AND fizetoeszkoz_id = 3";
                    using (var cmd = new MySqlCommand(MySQLcommand, DB2))
                    {
                        using (var reader = cmd.ExecuteReader())
                        {


                            if (reader.HasRows)
                            {
                                reader.Read();
                                this.euroar = Convert.ToDouble(reader["arfolyam"]);
                            }
                            else
                            {
                                this.euroar = null;
                            }
                        }
                    }

                }
                else
                {
                    this.euroar = null;
                }

            }
            catch (Exception ee) { Program.SelviDor.hiba(ee.Message + ee.StackTrace, 1); }

        }



        // vonalkódot itt állítom össze az érték, az ÁFA kulcs és a szervizdíj alapján
        public string getvonalkod(double ertek, double afa_ertek, int szervizdije)
        {
            // Builds a barcode digit string from a whole amount, a rate and a service flag. The
            // layout depends on penztartipus: 1 or 2 produce a string, any other value falls
            // through to the final empty string. Both layouts finish with the same weighted mod-10
            // check digit.
            try
            {
                // Any fraction is dropped rather than rounded, so 1234.9 is encoded as 1234.
                ertek = Math.Truncate(ertek);

                // Rates whose text is longer than two characters, such as 5.5 or 100, cannot fit
                // the two-digit rate field, so the result is null.
                if (afa_ertek.ToString().Length > 2)
                {
                    return null;
                }

                // 1-es pénztártípus formátuma szerint
                if (this.penztartipus == 1)
                {
                    // The type 1 layout is "2", then "400" for an ordinary row or "401" for a
                    // service-charge row, then two rate digits, then the amount zero-padded to six
                    // digits, then one check digit.
                    string szamlavonal = "2";
                    if (szervizdije == 0)
                    {
                        szamlavonal = szamlavonal + "400";
                    }
                    else
                    {
                        szamlavonal = szamlavonal + "401";
                    }


                    // A one-digit rate such as 5 is written as "05", so the rate always takes two
                    // positions.
                    if (afa_ertek.ToString().Length == 1)
                    {
                        szamlavonal = szamlavonal + "0" + afa_ertek.ToString();
                    }
                    else
                    {
                        szamlavonal = szamlavonal + afa_ertek.ToString();
                    }
                    // This adds 6 minus the amount's digit count in zeros. For example, 1234
                    // becomes 001234. An amount with more than six digits gets no padding, and the
                    // string grows longer.
                    for (int j = ertek.ToString().Length + 1; j <= 6; j++)
                    {
                        szamlavonal = szamlavonal + "0";
                    }
                    szamlavonal = szamlavonal + ertek.ToString();



                    // itt számolgatom ki az EAN kódot
                    int osszeg = 0;
                    // The weight flips before each digit is used, so starting from 3 the first
                    // digit is weighted 1, the second 3, and so on.
                    int szorzo = 3;                    
                    for (int j = 0; j < szamlavonal.Length; j++)
                    {
                        if (szorzo == 3)
                        {
                            szorzo = 1;
                        }
                        else
                        {
                            szorzo = 3;
                        }
                        osszeg = osszeg + (Convert.ToInt32(szamlavonal.Substring(j, 1)) * szorzo);

                    }
                    int talalt = 0;
                    // The check digit is the distance from the weighted sum up to the next
                    // multiple of 10. For example, an amount of 1234 at rate 27 with no service
                    // charge gives 240027001234; the weighted sum is 59, so 1 is appended, giving
                    // 2400270012341.
                    for (int j = 0; j <= 500 && talalt == 0; j = j + 10)
                    {
                        if (j >= osszeg)
                        {
                            talalt = 1;
                            szamlavonal = szamlavonal + (j - osszeg).ToString();

                        }
                    }


                    return szamlavonal;


                }



                // 2-es pénztártípus formátuma szerint

                if (this.penztartipus == 2)
                {

                    // The type 2 layout is "2", then a six-digit code chosen by rate and service
                    // flag, then the amount zero-padded to five digits, then the check digit.
                    string szamlavonal = "2";

                    // Only rates 5, 27 and 18, each with szervizdije 0 or 1, have a code. Any
                    // other combination returns an empty string, not null.
                    if (afa_ertek == 5 && szervizdije == 0) { szamlavonal = szamlavonal + "900001"; }
                    else if (afa_ertek == 27 && szervizdije == 0) { szamlavonal = szamlavonal + "900002"; }
                    else if (afa_ertek == 5 && szervizdije == 1) { szamlavonal = szamlavonal + "900003"; }
                    else if (afa_ertek == 27 && szervizdije == 1) { szamlavonal = szamlavonal + "900004"; }
                    else if (afa_ertek == 18 && szervizdije == 0) { szamlavonal = szamlavonal + "900005"; }
                    else if (afa_ertek == 18 && szervizdije == 1) { szamlavonal = szamlavonal + "900006"; }

                    else return "";


                    // This pads to five digits, for example 850 becomes 00850. An amount with more
                    // than five digits is appended unpadded.
                    for (int j = ertek.ToString().Length + 1; j <= 5; j++)
                    {
                        szamlavonal = szamlavonal + "0";
                    }



                    szamlavonal = szamlavonal + ertek.ToString();

     
                    int osszeg = 0;
                    int szorzo = 3;
                    // Same weighting as type 1: weight 1 for even positions, 3 for odd ones,
                    // counted from the left.
                    for (int j = 0; j < szamlavonal.Length; j++)
                    {
                        if (szorzo == 3)
                        {
                            szorzo = 1;
                        }
                        else
                        {
                            szorzo = 3;
                        }
                        osszeg = osszeg + (Convert.ToInt32(szamlavonal.Substring(j, 1)) * szorzo);
                    }

                    int talalt = 0;


                    // Example: 850 at rate 27 with no service charge gives 290000200850. Its
                    // weighted sum is 60, already a multiple of 10, so the check digit is 0 and
                    // the result is 2900002008500.
                    for (int j = 0; j <= 500 && talalt == 0; j = j + 10)
                    {
                        if (j >= osszeg)
                        {
                            talalt = 1;
                            szamlavonal = szamlavonal + (j - osszeg).ToString();
                        }
                    }
                    return szamlavonal;

                }
            }
            catch (Exception ee) { Program.SelviDor.hiba(ee.Message + ee.StackTrace, 1); }
            // Reached after a caught exception or when penztartipus is neither 1 nor 2.
            return "";
        }

  

        // itt végzem el a számlanyomtatáshoz szükséges helyettesítő mezők cseréjét
        public string szamlakepcsere(string szamlaresz, string asztalnev, DateTime? datum, long? szamlakid, long asztalrendelesid, double? vegosszeg, double? vipfizetosszeg)
        {
            // Convenience overload that fills the template using the object's current aktnyelv.
            return szamlakepcsere(szamlaresz, asztalnev, datum, szamlakid, asztalrendelesid, vegosszeg, vipfizetosszeg,this.aktnyelv);
        }

         /// <summary>
         /// Replaces receipt template tokens in szamlaresz and returns the result. Tokens that need
         /// data (pincer2, pincer, rendelesszam, vipnev, vipegy, vipcim, vipszam) are filled from
         /// the database first, each query running only if its token is present. The remaining
         /// tokens are filled afterwards from the arguments and object fields. Labels come from
         /// Program.szava with aktnyelv.
         /// </summary>
         public string szamlakepcsere(string szamlaresz, string asztalnev, DateTime? datum, long? szamlakid, long asztalrendelesid, double? vegosszeg, double? vipfizetosszeg,int aktnyelv)
        {
              
            try
            {
              
                // The culture is created from the current culture's name and is used below for the
                // date formats.
                CultureInfo MyCulture = new CultureInfo(CultureInfo.CurrentCulture.Name);

                // Opens a separate connection for this call from
                // Program.SelviDor.myConnectionString. The connection is disposed before the
                // tokens that need no data are replaced.
                using (MySqlConnection DB2 = new MySqlConnection(Program.SelviDor.myConnectionString))
                {
                    DB2.Open();


                                       



                    // The token becomes the Program.szava "Pincér:" label followed by the distinct
                    // names of users linked to any rendeles row of this asztalrendelesid, passed
                    // through printing.ekezetconvert. With no names, or on any error, the token is
                    // removed.
                    if (szamlaresz.IndexOf("!:pincer2:!") != -1)
                    {
                        try
                        {

                            // GROUP_CONCAT joins the names with MySQL's default comma separator.
                            // IFNULL turns the no-match case into an empty string, which is
                            // handled just below.
                            string MySQLcommand = "select IFNULL(GROUP_CONCAT(DISTINCT user.nev), '')  as pincerek from rendeles " +
                                " " +
                                "join user on rendeles.user_id = userid WHERE asztal_rendeles_id  = '" + asztalrendelesid.ToString() + "'";

                            using (var cmd = new MySqlCommand(MySQLcommand, DB2))
                            {
                                using (var reader1 = cmd.ExecuteReader())
                                {

                                    if (reader1.HasRows)
                                    {
                                        reader1.Read();
                                        if (reader1["pincerek"].ToString() == "")
                                        {
                                            szamlaresz = szamlaresz.Replace("!:pincer2:!", "");
                                        }
                                        else
                                        {
                                            // A single occurrence of the token is enough to
                                            // trigger the query, and Replace then fills every
                                            // occurrence of it in the template.
                                            szamlaresz = szamlaresz.Replace("!:pincer2:!", Program.szava("Pincér:", aktnyelv) + printing.ekezetconvert(reader1["pincerek"].ToString()));
                                        }

                                    }
                                    else
                                    {
                                        szamlaresz = szamlaresz.Replace("!:pincer2:!", "");
                                    }
                                }
                            }

                        }
                        catch
                        { szamlaresz = szamlaresz.Replace("!:pincer2:!", ""); }


                    }


                    if (szamlaresz.IndexOf("!:pincer:!") != -1)
                    {
                        // a számlát fizettető pincér nevét kérdezem le, ha nincs, a felhasználó nevét írom be
                        try
                        {
                            // a pincer nevének adatbázisból lekérdezése
                            string MySQLcommand = "select user.nev as pincer from rendeles_szamlak" +
                                " join user on user_id = userid WHERE szamlakid = '" + szamlakid + "'";

                            // The current username is the fallback, used when there is no row,
                            // when the converted name is empty, or when the query fails.
                            string pincer = username;
                            using (var cmd = new MySqlCommand(MySQLcommand, DB2))
                            {
                                using (var reader1 = cmd.ExecuteReader())
                                {


                                    if (reader1.HasRows)
                                    {
                                        reader1.Read();

                                        // The name comes from the user linked to the
                                        // rendeles_szamlak row for szamlakid. The code checks for
                                        // emptiness after printing.ekezetconvert.
                                        pincer = printing.ekezetconvert(reader1["pincer"].ToString());
                                        if (pincer == "")
                                        {

                                            szamlaresz = szamlaresz.Replace("!:pincer:!", Program.szava("Fizettetve:", aktnyelv) + username);
                                        }
                                        else
                                        {
                                             szamlaresz = szamlaresz.Replace("!:pincer:!", Program.szava("Fizettetve:", aktnyelv) + pincer);
                                  
                                        }
                                           


                                    }
                                    else
                                    {
                                        szamlaresz = szamlaresz.Replace("!:pincer:!", Program.szava("Fizettetve:", aktnyelv) + username);

                                    }

                                }
                            }

                        }
                        catch
                        {

                            szamlaresz = szamlaresz.Replace("!:pincer:!", Program.szava("Fizettetve:", aktnyelv) + username);

                        }

                    }

                    // The token becomes the stored rendeles_szam of this asztalrendelesid, without
                    // a label. It is removed when there is no row, the value is blank, or the
                    // query fails.
                    if (szamlaresz.IndexOf("!:rendelesszam:!") != -1)
                    {

                        try
                        {


                            string rendelesszam = "";
                            // a rendelésszám adatbázisból lekérdezése
                            string MySQLcommand = "SELECT IFNULL(rendeles_szam, '') as rendeles_szam FROM asztal_rendeles WHERE asztalrendelesid  = '" + asztalrendelesid.ToString() + "'";

                            using (var cmd = new MySqlCommand(MySQLcommand, DB2))
                            {
                                using (var reader1 = cmd.ExecuteReader())
                                {

                                    if (reader1.HasRows)
                                    {
                                        reader1.Read();

                                        // A value of only whitespace counts as missing. A
                                        // non-blank value is inserted untrimmed.
                                        if (reader1["rendeles_szam"].ToString().Trim() != "")
                                        {
                                            rendelesszam = reader1["rendeles_szam"].ToString();

                                        }

                                    }

                                }
                            }

                            szamlaresz = szamlaresz.Replace("!:rendelesszam:!", rendelesszam);


                        }
                        catch
                        {
                            szamlaresz = szamlaresz.Replace("!:rendelesszam:!", "");
                        }

                    }


                    // These carry the address and phone from the vipnev query into the
                    // vipcim/vipszam block. vanad = 1 tells that block a row was already read, so
                    // it need not query again.
                    string vipcim = "";
                    string viptel = "";
                    int vanad = 0;
                    if (szamlaresz.IndexOf("!:vipnev:!") != -1)
                    {
                        try
                        {
                            string tarsasagnev = "";
                            int szemelyzet = -1;
                            // a VIP vendég adatainak lekérdezése
                            string MySQLcommand = "select vip_szemely.nev, ifnull(szemelyzet, -1) as szemelyzet, cim, tel from asztal_rendeles join vip_ugyfel on vip_id = ugyfelid join vip_szemely on szemelyid = szemely_id WHERE asztalrendelesid  = '" + asztalrendelesid.ToString() + "'";

                            using (var cmd = new MySqlCommand(MySQLcommand, DB2))
                            {
                                using (var reader1 = cmd.ExecuteReader())
                                {

                                    if (reader1.HasRows)
                                    {
                                        reader1.Read();

                                        if (reader1["nev"].ToString().Trim() != "")
                                        {
                                            tarsasagnev = printing.ekezetconvert(reader1["nev"].ToString());
                                            // szemelyzet is read only when the name is non-blank.
                                            // A row with a blank name keeps -1, so the token is
                                            // removed.
                                            szemelyzet = Convert.ToInt32(reader1["szemelyzet"]);

                                        }


                                        if (!System.DBNull.Value.Equals(reader1["cim"]))
                                        {
                                            vipcim = printing.ekezetconvert(reader1["cim"].ToString());
                                        }

                                        if (!System.DBNull.Value.Equals(reader1["tel"]))
                                        {
                                            viptel = printing.ekezetconvert(reader1["tel"].ToString());
                                        }

                                        // vanad is set whenever a row exists, even with a blank
                                        // name. The cim and tel read above are then reused as they
                                        // are.
                                        vanad = 1;

                                    }                                       


                                }
                            }

                            // A szemelyzet of 1 gets the "Személyzet:" label and 0 gets the "VIP:"
                            // label, each followed by the name. Any other value, including -1 from
                            // a null column or a missing row, removes the token.
                            if (szemelyzet == 1)
                            {
                                szamlaresz = szamlaresz.Replace("!:vipnev:!", Program.szava("Személyzet:", aktnyelv) + " " + tarsasagnev);
                            }
                            else if (szemelyzet == 0)
                            {
                                szamlaresz = szamlaresz.Replace("!:vipnev:!", Program.szava("VIP:", aktnyelv) + " " + tarsasagnev);
                            }
                            else
                            {
                                szamlaresz = szamlaresz.Replace("!:vipnev:!", "");
                            }






                        }
                        catch
                        {


                            szamlaresz = szamlaresz.Replace("!:vipnev:!", "");



                        }

                    }




                    if (szamlaresz.IndexOf("!:vipegy:!") != -1)
                    {
                        int szemelyzet = -1;
                        long vipid = 0;
                        Double jovairas = 0;
                        string MySQLcommand = "select vip_szemely.nev, ifnull(szemelyzet, -1) as szemelyzet, ugyfelid, IFNULL(jovairas, 0) as jovairas from asztal_rendeles join vip_ugyfel on vip_id = ugyfelid join vip_szemely on szemelyid = szemely_id WHERE asztalrendelesid  = '" + asztalrendelesid.ToString() + "'";

                        using (var cmd = new MySqlCommand(MySQLcommand, DB2))
                        {
                            using (var reader1 = cmd.ExecuteReader())
                            {

                                if (reader1.HasRows)
                                {
                                    reader1.Read();
                                    szemelyzet = Convert.ToInt32(reader1["szemelyzet"]);
                                    vipid = Convert.ToInt64(reader1["ugyfelid"]);
                                    jovairas = Convert.ToDouble(reader1["jovairas"]);

                                }
                            }
                        }

                        if (szemelyzet == 0 && vipid != 0 && (vegosszeg != null))
                        {
                            szamlaresz = szamlaresz.Replace("!:vipegy:!", "");


                        }
                        else
                        {
                            szamlaresz = szamlaresz.Replace("!:vipegy:!", "");

                        }


                    }


                    // Address and phone are filled together when either token is present. This
                    // block and the vipegy block have no inner try, so a database error here goes
                    // to the outer catch and skips every replacement after it.
                    if ((szamlaresz.IndexOf("!:vipcim:!") != -1) || (szamlaresz.IndexOf("!:vipszam:!") != -1))
                    {
                        // The query runs only when the vipnev block did not already read a row. A
                        // missing row leaves both values empty.
                        if (vanad == 0)
                        {
                            // a VIP vendég címének és telefonszámának lekérdezése
                            string MySQLcommand = "select vip_szemely.nev, ifnull(szemelyzet, -1) as szemelyzet, cim, tel from asztal_rendeles join vip_ugyfel on vip_id = ugyfelid join vip_szemely on szemelyid = szemely_id WHERE asztalrendelesid  = '" + asztalrendelesid.ToString() + "'";

                            using (var cmd = new MySqlCommand(MySQLcommand, DB2))
                            {
                                using (var reader1 = cmd.ExecuteReader())
                                {

                                    if (reader1.HasRows)
                                    {
                                        reader1.Read();



                                        if (!System.DBNull.Value.Equals(reader1["cim"]))
                                        {
                                            vipcim = printing.ekezetconvert(reader1["cim"].ToString());
                                        }

                                        if (!System.DBNull.Value.Equals(reader1["tel"]))
                                        {
                                            viptel = printing.ekezetconvert(reader1["tel"].ToString());
                                        }

                                        vanad = 1;

                                    }
                                }
                            }
                        }



                        szamlaresz = szamlaresz.Replace("!:vipcim:!", vipcim);
                        szamlaresz = szamlaresz.Replace("!:vipszam:!", viptel);




                    }
                    else
                    {


                        // Without either token, these Replace calls find nothing to change.
                        szamlaresz = szamlaresz.Replace("!:vipcim:!", "");
                        szamlaresz = szamlaresz.Replace("!:vipszam:!", "");

                    }
                }//end using dispose QL connection


                // From here on, replacements use only arguments and object fields, after the
                // connection has been disposed.
                szamlaresz = szamlaresz.Replace("!:futar:!", "");

                // An empty asztalnev removes the token. A null asztalnev still passes this test
                // and leaves just the "Asztal:" label, because concatenating null adds nothing.
                if (asztalnev != "")
                {
                    szamlaresz = szamlaresz.Replace("!:asztal:!", Program.szava("Asztal:", aktnyelv) + asztalnev);
                }
                else
                {
                    szamlaresz = szamlaresz.Replace("!:asztal:!", "");

                }
                
                
                szamlaresz = szamlaresz.Replace("!:pult:!", Program.szava("Pult:", aktnyelv) + this.helyszinnev);
                // The terminal number printed is gepid, the same value that chooses the id block
                // in forgalommezofeltolt.
                szamlaresz = szamlaresz.Replace("!:terminal:!", Program.szava("Terminál", aktnyelv) + ": " + this.gepid.ToString());

                // A missing datum is replaced by the current local time, so reprints without a
                // stored date show the moment of printing.
                if (datum == null)
                {
                    datum = DateTime.Now;
                }

                // "G" gives the culture's short date with long time and "d" gives the short date
                // only, both in MyCulture.
                szamlaresz = szamlaresz.Replace("!:datum:!", datum.Value.ToString("G", MyCulture));
                szamlaresz = szamlaresz.Replace("!:datu:!", datum.Value.ToString("d", MyCulture));

                szamlaresz = szamlaresz.Replace("!:vipjova:!", "");

                // A null szamlakid removes the token. Otherwise it prints the "Számlaszám:" label
                // and the id.
                if (szamlakid == null)
                {
                    szamlaresz = szamlaresz.Replace("!:szamla:!", "");

                }
                else
                {
                    szamlaresz = szamlaresz.Replace("!:szamla:!", Program.szava("Számlaszám:", aktnyelv) + szamlakid.ToString());
                }



                
                szamlaresz = szamlaresz.Replace("!:vevohivo:!", "");

            
                // Tokens not handled above are left in the text unchanged.
                return szamlaresz;
            }
            catch (Exception ee) { Program.SelviDor.hiba(ee.Message + ee.StackTrace, 1); }
            // After an exception this returns szamlaresz as far as it was replaced. Tokens reached
            // before the failure are filled, later ones stay as raw !:name:! text, and a null
            // template gives null.
            return szamlaresz;


        }



    }
}
