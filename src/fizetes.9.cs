/*
 * Settles payment for the current table order. It flags the paid order lines, builds the receipt
 * text and the VAT breakdown, and writes the invoice with its VAT rows, payments, tips, link rows
 * and log rows in one MySQL transaction. After that it prints the receipt and feeds a serial
 * register. Register types 3 and 6 are called before the transaction, so their transaction number
 * can be stored with the invoice; other configured registers get their data after commit. Row ids
 * come from in-memory counters in forgalommezok, each raised before its insert and written back
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using MySql.Data.MySqlClient;

namespace SelviDor
{
    public partial class fizetes
    {
        /// <summary>
        /// Returns 0 in three cases: no workday is set, fizetgrid has no lines, or a step inside
        /// the transaction throws (the transaction is then rolled back and fizetesvalasz marked
        /// failed). Otherwise it returns 1. That includes an exception caught outside the
        /// transaction; in that case the failure shows only through fizetesvalasz.mindenok and
        /// hibalista. szamlaosszeg is printed as the payable amount, and kerekitesosszeg is the
        /// rounding part of it.
        /// </summary>
        public Int32 fizetess(termekgridtype fizetgrid, double szamlaosszeg, List<fizetestype> fizetoeszkozok, List<fizetestype> borravalo, Int32 reszfizetes, double kerekitesosszeg, Int32 aktnyelv)
        {
            try
            {
                // With aktmunkanap at -1 the method stops before the kitchen print and before any
                // database access, so no invoice is ever written without a workday id for its
                // munkanap_id columns.
                if (aktmunkanap == -1)
                {
                    return 0;
                }

                // Log row ids come from the instance's counter, seeded from the terminal's id block
                // in the constructor. Every insert path below must bump maxfruitlogid first, or
                // two rows would get the same id.
                String cmd = "";
                String broomguest = "";
                String broomnumber = "";
                Int32 elkerfiz = 0;

                // These are per-code totals of the payment entries. Codes 0, 1, 2, 6, 7, 8 and 9
                // each feed one total, and any other code feeds none. Of these totals, awellness
                // later decides whether the register is called and sets the wellness flag passed
                // to szamlanyomtatas.
                double acash = 0.0;
                double aeurocash = 0.0;
                double acredit = 0.0;
                double aroomcharge = 0.0;
                double awellness = 0.0;
                double aaccredit = 0.0;
                double avoucher = 0.0;

                for (int i = 0; i < fizetoeszkozok.Count; i++)
                {
                    if (fizetoeszkozok[i].penznem == 0) { acash += fizetoeszkozok[i].osszeg; }
                    if (fizetoeszkozok[i].penznem == 1) { aeurocash += fizetoeszkozok[i].osszeg; }
                    if (fizetoeszkozok[i].penznem == 2) { acredit += fizetoeszkozok[i].osszeg; }
                    if (fizetoeszkozok[i].penznem == 6) { aroomcharge += fizetoeszkozok[i].osszeg; }
                    if (fizetoeszkozok[i].penznem == 7) { awellness += fizetoeszkozok[i].osszeg; }
                    if (fizetoeszkozok[i].penznem == 8) { aaccredit += fizetoeszkozok[i].osszeg; }
                    if (fizetoeszkozok[i].penznem == 9) { avoucher += fizetoeszkozok[i].osszeg; }
                }
                // Tips are added into the same totals as payments. A tip under code 7 therefore
                // also makes awellness positive, which suppresses the register call and sets the
                // wellness flag just as a payment would.
                for (int i = 0; i < borravalo.Count; i++)
                {
                    if (borravalo[i].penznem == 0) { acash += borravalo[i].osszeg; }
                    if (borravalo[i].penznem == 1) { aeurocash += borravalo[i].osszeg; }
                    if (borravalo[i].penznem == 2) { acredit += borravalo[i].osszeg; }
                    if (borravalo[i].penznem == 6) { aroomcharge += borravalo[i].osszeg; }
                    if (borravalo[i].penznem == 7) { awellness += borravalo[i].osszeg; }
                    if (borravalo[i].penznem == 8) { aaccredit += borravalo[i].osszeg; }
                    if (borravalo[i].penznem == 9) { avoucher += borravalo[i].osszeg; }
                }

                String prweszamla = "";
                String bokszobrav = "";
                String szamlavendeg = "";
                String kdslist = "";

                for (int i = 0; i < fizetgrid.termekek.Count; i++)
                {
                    kdslist = kdslist + (kdslist != "" ? "," : "") + fizetgrid.termekek[i].rendelesid.ToString();
                }


                // An empty grid ends here, before the kitchen print. An empty list would otherwise
                // produce IN () in the VAT queries, which MySQL rejects as a syntax error.
                if (kdslist == "")
                {
                    return 0;
                }

                // Stays empty unless the register call before the transaction succeeds; an empty
                // value is stored as NULL in prior_tranzakcioszam.
                String priortranzakcioszam = "";
                // The kitchen print for the paid lines runs before any register or database work.
                // It therefore happens even when the payment later fails and the transaction is
                // rolled back.
                printing.konyhanyomtato(asztalrendelesid, kdslist, false, false, asztalnev, false, userid, gepid, asztal_id, helyszinid, null, 0);
                prioreladasvalasztype presult = null;
                // Register types 3 and 6 are handled before the transaction, because their result
                // is needed inside it. A success gives the transaction number stored on the
                // invoice, and a failure is written as a log row. Other register types are fed
                // after commit.
                if (penztartipus == 3 || penztartipus == 6)
                {
                    // The register is only called when a port name is configured, viptipus is not
                    // 1 and no wellness amount was paid or tipped.
                    if ((vonalkodpenztarport != "") && (viptipus != 1) && (awellness == 0) && (elkerfiz == 0))
                    {
                        int rki = 0;
                        String rendelesszam = "";
                        try
                        {
                            rendelesszam = "";
                            // The order number is read on a separate connection before the
                            // transaction opens. A NULL or blank value leaves rendelesszam empty.
                            // A failing read is only logged, and the register is still called,
                            // with an empty number.
                            using (MySqlConnection conn = new MySqlConnection(Program.SelviDor.myConnectionString))
                            {
                                conn.Open();
                                cmd = "SELECT IFNULL(rendeles_szam, '') as rendeles_szam FROM asztal_rendeles WHERE asztalrendelesid  = '" + asztalrendelesid + "'";
                                using (MySqlCommand command = new MySqlCommand(cmd, conn))
                                {
                                    using (MySqlDataReader reader = command.ExecuteReader())
                                    {
                                        if (reader.HasRows == true)
                                        {
                                            reader.Read();
                                            if (reader["rendeles_szam"].ToString().Trim() != "") { rendelesszam = reader["rendeles_szam"].ToString(); }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Program.SelviDor.hiba(e.Message + e.StackTrace, 1);
                        }

                        // Repeats the register call until it reports siker 1 or ujra 0. siker 1
                        // keeps the transaction number. ujra 0 gives up, leaving
                        // priortranzakcioszam empty and presult holding the failure for the error
                        // log. As long as a result carries siker 0 and a nonzero ujra, the loop
                        // keeps calling.
                        while (rki == 0)
                        {
                            String asz = "";
                            // The table name is passed only for real tables; an asztal_id below 0
                            // sends an empty name.
                            if (asztal_id >= 0) { asz = asztalnev; }
                            // The register gets the grid, the payments, a VAT split built by
                            // afabontas with aktszerviz, the amount, the order number, the
                            // rounding and the tip list.
                            presult = priorcasheladas(fizetgrid, fizetoeszkozok, afabontas(fizetgrid, aktszerviz), szamlaosszeg, rendelesszam, kerekitesosszeg, 0.0, asz, 0, penztartipus, borravalo);
                            if (presult.siker == 1)
                            {
                                priortranzakcioszam = presult.transzam;
                                rki = 1;
                            }
                            if (presult.ujra == 0)
                            {
                                rki = 1;
                            }
                        }
                    }
                }

                // Everything up to Commit shares one connection and one transaction. Only commands
                // created with trans are covered by Rollback; the read-only lookups below run on
                // the same connection without it.
                using (MySqlConnection conn = new MySqlConnection(Program.SelviDor.myConnectionString))
                {
                    conn.Open();
                    using (MySqlTransaction trans = conn.BeginTransaction())
                    {
                        try
                        {
                            // ask is the order id that the invoice, VAT rows, payments, tips, link
                            // row and log rows are attached to.
                            long ask = -1;
                            // For a partial payment, the current order row is copied into a new
                            // asztal_rendeles row and the paid lines are moved onto that copy. The
                            // unpaid lines stay on the original order.
                            if (reszfizetes == 1)
                            {
                                String mezoklist = "";
                                MySqlConnection conn2 = new MySqlConnection(Program.SelviDor.myConnectionString);
                                try
                                {
                                    conn2.Open();
                                    // The column names are read in ordinal order, such as
                                    // "asztalrendelesid,modo,...", so the copy follows the live
                                    // table layout. The INSERT text built below gets one @name
                                    // parameter per column, in the same order.
                                    cmd = "select group_concat(column_name order by ordinal_position) from information_schema.columns where table_schema = DATABASE() and table_name = 'asztal_rendeles'";
                                    using (MySqlCommand command = new MySqlCommand(cmd, conn))
                                    {
                                        mezoklist = command.ExecuteScalar().ToString();
                                    }

                                    // mezokarray drives both the parameter names of the INSERT and
                                    // the per-column choice of value in the switch below.
                                    String[] mezokarray = mezoklist.Split(',');

                                    cmd = "SELECT * FROM asztal_rendeles WHERE asztalrendelesid = '" + asztalrendelesid + "'"; ;
                                    // ask starts from the asztal_rendeles counter and is raised
                                    // before each copied row, so the copy takes the next id. The
                                    // counter takes the final ask once the copy is done.
                                    ask = forgalommezok.asztal_rendeles;
                                    using (MySqlCommand command = new MySqlCommand(cmd, conn2))
                                    {
                                        cmd = "INSERT INTO asztal_rendeles ( " + mezoklist + ") VALUES (";
                                        for (int i = 0; i < mezokarray.Length; i++)
                                        {
                                            cmd = cmd + "@" + mezokarray[i];
                                            if (i < mezokarray.Length - 1) { cmd = cmd + ","; }
                                        }
                                        cmd = cmd + ")";

                                        // The source row is read on conn2 while the insert runs on
                                        // conn inside the transaction. A MySqlDataReader keeps its
                                        // connection busy until it is closed, so the insert cannot
                                        // share the reader's connection.
                                        using (MySqlDataReader reader = command.ExecuteReader())
                                        {
                                            while (reader.Read() == true)
                                            {
                                                ask++;
                                                using (MySqlCommand command2 = new MySqlCommand(cmd, conn, trans))
                                                {
                                                    for (int i = 0; i < mezokarray.Length; i++)
                                                    {
                                                        // Every column is copied as it is, with these
                                                        // exceptions: the id takes ask; modo and
                                                        // elonyugta_nyomdb become NULL; gep_id, helyszin_id
                                                        // and rendeles_user_id take this terminal's, site's
                                                        // and user's values; and reszfizetes is set to 1.
                                                        switch (mezokarray[i])
                                                        {
                                                            case "asztalrendelesid":
                                                                command2.Parameters.AddWithValue("@asztalrendelesid", ask);
                                                                break;
                                                            case "modo":
                                                                command2.Parameters.AddWithValue("@" + mezokarray[i], DBNull.Value);
                                                                break;
                                                            case "elonyugta_nyomdb":
                                                                command2.Parameters.AddWithValue("@" + mezokarray[i], DBNull.Value);
                                                                break;
                                                            case "gep_id":
                                                                command2.Parameters.AddWithValue("@gep_id", gepid);
                                                                break;
                                                            case "helyszin_id":
                                                                command2.Parameters.AddWithValue("@helyszin_id", helyszinid);
                                                                break;
                                                            case "rendeles_user_id":
                                                                command2.Parameters.AddWithValue("@rendeles_user_id", userid);
                                                                break;
                                                            case "reszfizetes":
                                                                command2.Parameters.AddWithValue("@reszfizetes", 1);
                                                                break;
                                                            default:
                                                                command2.Parameters.AddWithValue("@" + mezokarray[i], reader[mezokarray[i]]);
                                                                break;
                                                        }
                                                    }
                                                    command2.ExecuteNonQuery();
                                                }
                                            }
                                        }
                                    }
                                }
                                finally
                                {
                                    if (conn2 != null)
                                        conn2.Dispose();
                                }

                                forgalommezok.asztal_rendeles = ask;

                                // Each paid line and its modifier rows are moved onto the new
                                // order with modo -1. The storno_id IS NULL filter leaves
                                // cancelled order lines on the original order.
                                for (int i = 0; i < fizetgrid.termekek.Count; i++)
                                {
                                    cmd = "UPDATE rendeles SET modo = -1 ,asztal_rendeles_id = '" + ask + "' WHERE storno_id is null  AND rendelesid  = " + fizetgrid.termekek[i].rendelesid;
                                    cmd = cmd.Replace("''", "null");

                                    using (MySqlCommand command = new MySqlCommand(cmd, conn, trans))
                                    {
                                        command.Parameters.AddWithValue("@fizetettar", fizetgrid.termekek[i].termekarmod);
                                        command.ExecuteNonQuery();
                                    }

                                    cmd = "UPDATE rendeles_modositok SET modo = -1 , asztal_rendeles_id = '" + ask + "' WHERE rendeles_id = " + fizetgrid.termekek[i].rendelesid;
                                    cmd = cmd.Replace("''", "null");

                                    using (MySqlCommand command = new MySqlCommand(cmd, conn, trans))
                                    {
                                        command.ExecuteNonQuery();
                                    }

                                }

                                // The original order also gets modo -1. Its status is not changed
                                // here, because the closing update further down targets ask, which
                                // is the copy.
                                cmd = "UPDATE asztal_rendeles SET modo = -1 WHERE asztalrendelesid = '" + asztalrendelesid + "'";
                                using (MySqlCommand command = new MySqlCommand(cmd, conn, trans))
                                {
                                    command.ExecuteNonQuery();
                                }
                            }
                            else
                            {
                                // For a full payment, the invoice and all its rows attach to the
                                // current order itself.
                                ask = asztalrendelesid;
                            }


                            // presult is non-null only when a type 3 or 6 register was actually
                            // called. A failed call is logged as PenztarGepHiba inside the same
                            // transaction, with the message in field1 and the ujra flag in field2.
                            if ((presult != null) && (presult.siker == 0))
                            {
                                fruitlogtype lt = new fruitlogtype();
                                lt.hivatkozas_id = ask;
                                lt.asztal_rendeles_id = ask;
                                lt.user_id = userid;
                                lt.helyszin_id = helyszinid;
                                lt.munkanap_id = aktmunkanap;
                                lt.gep_id = gepid;
                                lt.datum = DateTime.Now;
                                if (asztal_id == -1) { lt.asztal_id = null; }
                                else { lt.asztal_id = asztal_id; };
                                lt.tipus = logtipusok.PenztarGepHiba;

                                // The register message is cut to 255 characters before it goes
                                // into field1.
                                if (presult.hiba.Length > 255) { presult.hiba = presult.hiba.Substring(0, 255); }

                                lt.field1 = presult.hiba;
                                lt.field2 = presult.ujra.ToString();

                                maxfruitlogid++;
                                fruigloginsert(lt, trans, maxfruitlogid);
                            }

                            // When a KDS template is set, a line whose product appears in the
                            // template's termek_id list keeps kds_kiadva NULL, and every other
                            // line is marked 1.
                            if ((kdskibe == 1) && (kds != null))
                            {
                                // csak a fenti nyomtatós template által megjelenő termékpultba tartozó termékek kerüljenek a készen van adatbázisba
                                String tl = "";
                                cmd = "SELECT termek_id FROM printer_sablon WHERE printersablonid = " + kds;
                                using (MySqlCommand command = new MySqlCommand(cmd, conn))
                                {
                                    using (MySqlDataReader reader = command.ExecuteReader())
                                    {
                                        while (reader.Read() == true)
                                        {
                                            tl = reader["termek_id"].ToString();
                                        }
                                    }
                                }
                                // tl holds the termek_id text of the last row read, split on
                                // commas. Ids are compared as exact strings, so "3,7" matches
                                // product 7, while "3, 7" yields " 7", which matches nothing.
                                String[] tla = tl.Split(',');

                                for (int i = 0; i < fizetgrid.termekek.Count; i++)
                                {
                                    // Each paid, uncancelled line gets modo -1, fizetve 1000,
                                    // nyomt 1 and fizetett_ar from termekarmod. kds_kiadva is set
                                    // from the template check above.
                                    cmd = "UPDATE rendeles SET modo = -1, fizetve = 1000, fizetett_ar = @fizetettar, nyomt = 1, kds_kiadva = @kds_kiadva WHERE storno_id is null  AND rendelesid  = " + fizetgrid.termekek[i].rendelesid;

                                    using (MySqlCommand command = new MySqlCommand(cmd, conn, trans))
                                    {
                                        int vanBenne = 0;
                                        for (int j = 0; j < tla.Length && vanBenne == 0; j++)
                                        {
                                            if (tla[j] == fizetgrid.termekek[i].termekid.ToString()) { vanBenne = 1; }
                                        }
                                        if (vanBenne == 0) { command.Parameters.AddWithValue("@kds_kiadva", 1); }
                                        else { command.Parameters.AddWithValue("@kds_kiadva", DBNull.Value); }

                                        command.Parameters.AddWithValue("@fizetettar", fizetgrid.termekek[i].termekarmod);
                                        command.ExecuteNonQuery();
                                    }
                                }
                            }
                            else
                            {
                                // át kell adni, hogy készen van már
                                for (int i = 0; i < fizetgrid.termekek.Count; i++)
                                {
                                    // This is the same update as in the KDS branch, with
                                    // kds_kiadva fixed at 1 for every line.
                                    cmd = "UPDATE rendeles SET modo = -1, fizetve = 1000, fizetett_ar = @fizetettar, nyomt = 1, kds_kiadva = 1 WHERE storno_id is null  AND rendelesid  = " + fizetgrid.termekek[i].rendelesid;

                                    using (MySqlCommand command = new MySqlCommand(cmd, conn, trans))
                                    {
                                        command.Parameters.AddWithValue("@fizetettar", fizetgrid.termekek[i].termekarmod);
                                        command.ExecuteNonQuery();
                                    }
                                }
                            }

                            // The invoice id is the next value of the rendeles_szamlak counter.
                            // The counter itself is written back only after the invoice insert has
                            // run.
                            long aszamla = forgalommezok.rendeles_szamlak + 1;
                            String nyomtatkep = "";
                            double kedvezmenyosszeg = 0.0;
                            double szervizosszeg = 0.0;

                            // A single pass over the grid builds nyomtatkep, the receipt body, and
                            // totals the service charge and the discount.
                            for (int i = 0; i < fizetgrid.termekek.Count; i++)
                            {
                                // Service and discount count only lines outside a menu or the menu
                                // head itself (menu_id equal to rendelesid), so menu parts are not
                                // counted twice. Service is price × quantity × aktszerviz / 100 on
                                // positive prices: 1000 × 2 at 10 gives 200. Discount is the
                                // rounded full total minus the rounded paid total: full 1200 and
                                // paid 1000 at quantity 2 give 2400 − 2000 = 400.
                                if ((fizetgrid.termekek[i].menu_id == null) || (fizetgrid.termekek[i].menu_id == fizetgrid.termekek[i].rendelesid))
                                {
                                    if (fizetgrid.termekek[i].termekarmod > 0.0)
                                    {
                                        szervizosszeg += fizetgrid.termekek[i].termekarmod * fizetgrid.termekek[i].termekdarab * aktszerviz / 100.0;
                                    }
                                    kedvezmenyosszeg += Math.Round(fizetgrid.termekek[i].teljesarmod * fizetgrid.termekek[i].termekdarab, alappenzkerek, MidpointRounding.AwayFromZero) - Math.Round(fizetgrid.termekek[i].termekarmod * fizetgrid.termekek[i].termekdarab, alappenzkerek, MidpointRounding.AwayFromZero);
                                }

                                String menuazon = "";
                                // Menu lines carry their menu id in the first field so the lines
                                // of one menu can be grouped; other lines leave the field empty.
                                if (fizetgrid.termekek[i].menu_id != null) { menuazon = fizetgrid.termekek[i].menu_id.ToString(); }

                                // Each printed line has the form "menuid~qtyx~100~fullprice~name
                                // unit", and zero-priced lines print only when nullaforintos is 1.
                                // A modifier with a nonzero full price follows as "~qtyx~100~~
                                // name (price)", with its count multiplied by the line's count: 2
                                // of a modifier on 3 items prints 6x.
                                if ((nullaforintos == 1) || (fizetgrid.termekek[i].teljesarmod != 0.0))
                                {
                                    nyomtatkep = nyomtatkep + menuazon + "~" + fizetgrid.termekek[i].termekdarab + "x~100~" + fizetgrid.termekek[i].teljesarmod + "~" + printing.ekezetconvert_vissza(fizetgrid.termekek[i].termeknev) + " " + printing.ekezetconvert_vissza(fizetgrid.termekek[i].kiszerelesnev) + "\r\n";
                                    for (int j = 0; j < fizetgrid.termekek[i].modositok.Count; j++)
                                    {
                                        if (fizetgrid.termekek[i].modositok[j].modosito_teljesar != 0.0)
                                        {
                                            nyomtatkep = nyomtatkep + "~" + (fizetgrid.termekek[i].modositok[j].modosito_darab * fizetgrid.termekek[i].termekdarab) + "x~100~~   " + printing.ekezetconvert_vissza(fizetgrid.termekek[i].modositok[j].modosito_nev) + " (" + fizetgrid.termekek[i].modositok[j].modosito_teljesar + ")\r\n";
                                        }
                                    }
                                }
                            }

                            // Both totals are rounded to alappenzkerek decimals, halves away from
                            // zero, before they are compared with 0 and printed.
                            szervizosszeg = Math.Round(szervizosszeg, alappenzkerek, MidpointRounding.AwayFromZero);
                            kedvezmenyosszeg = Math.Round(kedvezmenyosszeg, alappenzkerek, MidpointRounding.AwayFromZero);

                            // A positive discount adds a line with the negated amount and the
                            // translated label. If the order has a discount record, its name
                            // follows in brackets. A failed name lookup is only logged, and the
                            // line then prints without the name.
                            if (kedvezmenyosszeg > 0.0)
                            {
                                String kedvezmenynev = "";
                                try
                                {
                                    cmd = "SELECT kedvezmeny_nev FROM asztal_rendeles JOIN kedvezmeny ON kedvezmeny_id = kedvezmenyid WHERE kedvezmeny_id IS NOT null AND asztalrendelesid = '" + asztalrendelesid + "'";
                                    using (MySqlCommand command = new MySqlCommand(cmd, conn))
                                    {
                                        using (MySqlDataReader reader = command.ExecuteReader())
                                        {
                                            while (reader.Read() == true)
                                            {
                                                kedvezmenynev = printing.ekezetconvert_vissza(reader["kedvezmeny_nev"].ToString());
                                            }
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    Program.SelviDor.hiba(e.Message + e.StackTrace, 1);
                                }
                                nyomtatkep = nyomtatkep + "~~100~" + (-1.0 * kedvezmenyosszeg) + "~" + printing.ekezetconvert_vissza(Program.szava("Kedvezmény")) + (kedvezmenynev != "" ? " (" + kedvezmenynev + ")" : "") + "\r\n";
                            }

                            // A positive service charge adds its own line, named by szerviznev,
                            // with the rounded amount.
                            if (szervizosszeg > 0.0)
                            {
                                nyomtatkep = nyomtatkep + "~~100~" + szervizosszeg + "~" + printing.ekezetconvert_vissza(szerviznev) + "\r\n";
                            }

                            // The final CRLF is dropped so the stored body does not end in an
                            // empty line. The length check keeps an empty or very short text from
                            // being indexed out of range.
                            if (nyomtatkep.Length > 2)
                            {
                                if (nyomtatkep[nyomtatkep.Length - 1] == '\n') { nyomtatkep = nyomtatkep.Substring(0, nyomtatkep.Length - 1); }
                                if (nyomtatkep[nyomtatkep.Length - 1] == '\r') { nyomtatkep = nyomtatkep.Substring(0, nyomtatkep.Length - 1); }
                            }

                            // afalist feeds the printed breakdown and afabontastxt, and may be
                            // merged by rate. afalistdb always holds the split per afaid and is
                            // what gets stored.
                            String afabontastxt = "";
                            double osszesbrutto = 0.0;
                            ObservableCollection<afabonttype> afalist = new ObservableCollection<afabonttype>();
                            ObservableCollection<afabonttype> afalistdb = new ObservableCollection<afabonttype>();

                            // This query computes the gross per VAT group for the paid lines.
                            // Lines outside menus add their rounded fizetett_ar × termek_db, with
                            // +0.0001 pushing exact halves up. The menu head's price is spread
                            // over its parts as head × part / parts total, or head / part count
                            // when the parts total 0: a head of 3000 with parts of 1000 and 500
                            // gives 2000 and 1000, and two free parts get 1500 each. The head row
                            // itself is excluded, rafaertek overrides the rate per line, and the
                            // largest group comes first.
                            String afalekerdezes = "SELECT SUM(osszeg) as osszeg, afaid, afa_nev, afa_ertek FROM (  select SUM(ROUND(fizetett_ar * termek_db+ 0.0001, " + alappenzkerek + ")) as osszeg, afaid, afa_nev, IFNULL(rendeles.rafaertek, afa_ertek) as afa_ertek from rendeles   JOIN termek on termek_id  = termekid  JOIN afa ON afa_id = afaid  where storno_id is null AND rendelesid IN (" + kdslist + ")  AND rendeles.menu_id IS NULL  GROUP BY afaid, IFNULL(rendeles.rafaertek, afa_ertek)   UNION ALL  SELECT SUM(CASE WHEN totalmenuar != 0 THEN    aktmenuar * fizetett_ar * termek_db / totalmenuar ELSE aktmenuar / totalmenudarab  END) as osszeg  , afaid, afa_nev, IFNULL(rendeles.rafaertek, afa_ertek) as afa_ertek FROM rendeles JOIN (SELECT menu_id, SUM(CASE WHEN menu_id = rendelesid THEN fizetett_ar * termek_db ELSE 0 END) as aktmenuar , SUM(CASE WHEN menu_id != rendelesid THEN fizetett_ar * termek_db ELSE 0 END)  as totalmenuar , SUM(CASE WHEN menu_id != rendelesid THEN 1 ELSE 0 END) as totalmenudarab FROM rendeles WHERE rendelesid IN (" + kdslist + ")  AND menu_id IS NOT null  AND storno_id IS NULL GROUP BY menu_id) t ON t.menu_id = rendeles.menu_id JOIN termek on termek_id  = termekid  JOIN afa ON afa_id = afaid WHERE storno_id is null AND  rendelesid IN (" + kdslist + ")  AND rendeles.menu_id IS NOT NULL AND rendeles.menu_id != rendelesid GROUP BY afaid, IFNULL(rendeles.rafaertek, afa_ertek)   ) t GROUP BY afaid, afa_ertek ORDER BY osszeg DESC";

                            // With afaosszevonasb at 1, the same sums are grouped by rate alone.
                            // Separate VAT records that share a rate merge into one row, with
                            // afaid 0 and a name such as "27%".
                            if (afaosszevonasb == 1)
                            {
                                cmd = "SELECT SUM(osszeg) as osszeg, 0 as afaid,  CONCAT(afa_ertek, '%') as afa_nev, afa_ertek FROM (  select SUM(ROUND(fizetett_ar * termek_db + 0.0001, " + alappenzkerek + ")) as osszeg, afaid, afa_nev, IFNULL(rendeles.rafaertek, afa_ertek) as afa_ertek from rendeles   JOIN termek on termek_id  = termekid  JOIN afa ON afa_id = afaid  where storno_id is null AND rendelesid IN (" + kdslist + ")  AND rendeles.menu_id IS NULL  GROUP BY  IFNULL(rendeles.rafaertek, afa_ertek)   UNION ALL  SELECT SUM(CASE WHEN totalmenuar != 0 THEN    aktmenuar * fizetett_ar * termek_db / totalmenuar ELSE aktmenuar / totalmenudarab  END) as osszeg  , afaid, afa_nev, IFNULL(rendeles.rafaertek, afa_ertek) as afa_ertek FROM rendeles JOIN (SELECT menu_id, SUM(CASE WHEN menu_id = rendelesid THEN fizetett_ar * termek_db ELSE 0 END) as aktmenuar , SUM(CASE WHEN menu_id != rendelesid THEN fizetett_ar * termek_db ELSE 0 END)  as totalmenuar , SUM(CASE WHEN menu_id != rendelesid THEN 1 ELSE 0 END) as totalmenudarab FROM rendeles WHERE rendelesid IN (" + kdslist + ")  AND menu_id IS NOT null  AND storno_id IS NULL GROUP BY menu_id) t ON t.menu_id = rendeles.menu_id JOIN termek on termek_id  = termekid  JOIN afa ON afa_id = afaid WHERE storno_id is null AND  rendelesid IN (" + kdslist + ")  AND rendeles.menu_id IS NOT NULL AND rendeles.menu_id != rendelesid GROUP BY  IFNULL(rendeles.rafaertek, afa_ertek)   ) t GROUP BY  afa_ertek ORDER BY osszeg DESC";
                            }
                            else
                            {
                                cmd = afalekerdezes;
                            }

                            using (MySqlCommand command = new MySqlCommand(cmd, conn))
                            {
                                using (MySqlDataReader reader = command.ExecuteReader())
                                {
                                    // Net is gross / (1 + rate / 100) and VAT is the difference,
                                    // each rounded: 1270 at 27 gives net 1000 and VAT 270. Each
                                    // row adds a "name~rate~net~vat~gross" line to afabontastxt,
                                    // and osszesbrutto collects the goods gross that the service
                                    // split divides by.
                                    while (reader.Read() == true)
                                    {
                                        double afaertek = Convert.ToDouble(reader["afa_ertek"]);
                                        double brutto = Math.Round(Convert.ToDouble(reader["osszeg"]), alappenzkerek, MidpointRounding.AwayFromZero);
                                        double netto = Math.Round(brutto / (1.0 + afaertek / 100.0), alappenzkerek, MidpointRounding.AwayFromZero);
                                        double afa = Math.Round(brutto - netto, alappenzkerek, MidpointRounding.AwayFromZero);
                                        osszesbrutto += brutto;

                                        if (afabontastxt != "") { afabontastxt += "\r\n"; }
                                        afabontastxt = afabontastxt + reader["afa_nev"].ToString() + "~" + afaertek + "~" + netto + "~" + afa + "~" + brutto;

                                        afabonttype afab = new afabonttype();
                                        afab.afa_ertek = afaertek;
                                        // afaid is read for every row and is 0 when the merged
                                        // query was used.
                                        afab.afaid = Convert.ToInt64(reader["afaid"].ToString());
                                        afab.afanev = printing.ekezetconvert(reader["afa_nev"].ToString()) + " (" + afaertek + "%)";
                                        afab.brutto = brutto;
                                        afab.netto = netto;
                                        afab.afa = afa;
                                        afalist.Add(afab);
                                    }

                                    // The service charge is spread over the goods rates only when
                                    // three conditions hold: szervizafa is 0, the base currency
                                    // text is " Ft" and the goods gross is positive. Otherwise the
                                    // charge becomes a single row at szervizafa.
                                    if (szervizosszeg > 0.0)
                                    {
                                        szervizosszeg = Math.Round(szervizosszeg, alappenzkerek, MidpointRounding.AwayFromZero);
                                        if ((szervizafa == 0.0) && (alappenznem == " Ft") && (osszesbrutto > 0.0))
                                        {
                                            Dictionary<double, int> voltafa = new Dictionary<double, int>();
                                            double szervizmegosztott = 0.0;
                                            // Rows appended inside this loop have szervizdije 1,
                                            // so the growing Count reaches them but the check
                                            // skips them. voltafa ensures each rate is handled
                                            // once even when several afaid share it, and
                                            // afacsoport sums all goods rows of that rate.
                                            for (int i = 0; i < afalist.Count; i++)
                                            {
                                                if ((voltafa.ContainsKey(afalist[i].afa_ertek) == false) && (afalist[i].szervizdije != 1))
                                                {
                                                    double afacsoport = 0.0;
                                                    for (int j = 0; j < afalist.Count; j++)
                                                    {
                                                        if (afalist[j].afa_ertek == afalist[i].afa_ertek) { afacsoport += afalist[j].brutto; }
                                                    }
                                                    voltafa[afalist[i].afa_ertek] = 1;

                                                    // utolso becomes 1 once every rate has been handled,
                                                    // and that last rate takes the remainder so the
                                                    // parts add up to szervizosszeg exactly. For
                                                    // example, service 100 over groups of 600 at 27% and
                                                    // 400 at 5% (total 1000): the 27% group gets
                                                    // round(100 × 600 / 1000) = 60, and the 5% group,
                                                    // coming last, gets 100 − 60 = 40.
                                                    int utolso = 1;
                                                    for (int j = 0; j < afalist.Count; j++)
                                                    {
                                                        if (voltafa.ContainsKey(afalist[j].afa_ertek) == false) { utolso = 0; }
                                                    }

                                                    afabonttype szerv = new afabonttype();
                                                    szerv.szervizdije = 1;
                                                    szerv.afa_ertek = afalist[i].afa_ertek;
                                                    szerv.afanev = szerviznev + " (" + szerv.afa_ertek + "%)";
                                                    if (utolso == 0) { szerv.brutto = Math.Round(szervizosszeg * afacsoport / osszesbrutto, alappenzkerek, MidpointRounding.AwayFromZero); }
                                                    else { szerv.brutto = szervizosszeg - szervizmegosztott; }
                                                    // Net is taken back out of each gross share at its
                                                    // own rate, and VAT is the unrounded difference.
                                                    // With 0 decimals, 40 at 5% gives net 38 and VAT 2.
                                                    szerv.netto = Math.Round(szerv.brutto / (1.0 + szerv.afa_ertek / 100.0), alappenzkerek, MidpointRounding.AwayFromZero);
                                                    szerv.afa = szerv.brutto - szerv.netto;
                                                    afalist.Add(szerv);
                                                    szervizmegosztott += szerv.brutto;

                                                    if (afabontastxt != "") { afabontastxt += "\r\n"; }
                                                    afabontastxt = afabontastxt + printing.ekezetconvert_vissza(szerviznev) + "~" + szerv.afa_ertek + "~" + szerv.netto + "~" + szerv.afa + "~" + szerv.brutto;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // This is the single service row at szervizafa. Its
                                            // text line leaves the rate field empty
                                            // ("name~~net~vat~gross"), unlike the goods lines.
                                            afabonttype szerv = new afabonttype();
                                            szerv.szervizdije = 1;
                                            szerv.afa_ertek = 0.0;
                                            try
                                            {
                                                szerv.afa_ertek = szervizafa;
                                            }
                                            catch { }
                                            szerv.afanev = szerviznev;
                                            szerv.brutto = szervizosszeg;
                                            szerv.netto = Math.Round(szervizosszeg / (1.0 + szerv.afa_ertek / 100.0), alappenzkerek, MidpointRounding.AwayFromZero);
                                            szerv.afa = szerv.brutto - szerv.netto;
                                            afalist.Add(szerv);

                                            if (afabontastxt != "") { afabontastxt += "\r\n"; }
                                            afabontastxt = afabontastxt + printing.ekezetconvert_vissza(szerviznev) + "~~" + szerv.netto + "~" + szerv.afa + "~" + szerv.brutto;
                                        }
                                    }
                                }
                            }

                            // The breakdown is read a second time with the unmerged query. The
                            // stored VAT rows therefore keep real afaid values even when the
                            // printed breakdown is merged.
                            cmd = afalekerdezes;
                            using (MySqlCommand command = new MySqlCommand(cmd, conn))
                            {
                                using (MySqlDataReader reader = command.ExecuteReader())
                                {
                                    while (reader.Read() == true)
                                    {
                                        double afaertek = Convert.ToDouble(reader["afa_ertek"]);
                                        double brutto = Math.Round(Convert.ToDouble(reader["osszeg"]), alappenzkerek, MidpointRounding.AwayFromZero);
                                        double netto = Math.Round(brutto / (1.0 + afaertek / 100.0), alappenzkerek, MidpointRounding.AwayFromZero);
                                        double afa = Math.Round(brutto - netto, alappenzkerek, MidpointRounding.AwayFromZero);

                                        afabonttype afab = new afabonttype();
                                        afab.afa_ertek = afaertek;
                                        afab.afanev = printing.ekezetconvert(reader["afa_nev"].ToString()) + " (" + afaertek + "%)";
                                        afab.brutto = brutto;
                                        afab.netto = netto;
                                        afab.afa = afa;
                                        afab.afaid = Convert.ToInt64(reader["afaid"]);
                                        afalistdb.Add(afab);
                                    }
                                }
                            }

                            // The service rows for afalistdb follow the same two cases as for
                            // afalist. No text is added here, because afabontastxt is already
                            // complete.
                            if (szervizosszeg > 0.0)
                            {
                                szervizosszeg = Math.Round(szervizosszeg, alappenzkerek, MidpointRounding.AwayFromZero);
                                if ((szervizafa == 0.0) && (alappenznem == " Ft") && (osszesbrutto > 0.0))
                                {
                                    Dictionary<double, int> voltafa = new Dictionary<double, int>();
                                    double szervizmegosztott = 0.0;
                                    for (int i = 0; i < afalistdb.Count; i++)
                                    {
                                        // The same proportional split as above, applied to the
                                        // stored list, over the same goods gross.
                                        if ((voltafa.ContainsKey(afalistdb[i].afa_ertek) == false) && (afalistdb[i].szervizdije == 0))
                                        {
                                            double afacsoport = 0.0;
                                            for (int j = 0; j < afalistdb.Count; j++)
                                            {
                                                if (afalistdb[j].afa_ertek == afalistdb[i].afa_ertek) { afacsoport += afalistdb[j].brutto; }
                                            }
                                            voltafa[afalistdb[i].afa_ertek] = 1;

                                            int utolso = 1;
                                            for (int j = 0; j < afalistdb.Count; j++)
                                            {
                                                if (voltafa.ContainsKey(afalistdb[j].afa_ertek) == false) { utolso = 0; }
                                            }

                                            afabonttype szerv = new afabonttype();
                                            szerv.szervizdije = 1;
                                            szerv.afa_ertek = afalistdb[i].afa_ertek;
                                            szerv.afanev = szerviznev + " (" + szerv.afa_ertek + "%)";
                                            if (utolso == 0) { szerv.brutto = Math.Round(szervizosszeg * afacsoport / osszesbrutto, alappenzkerek, MidpointRounding.AwayFromZero); }
                                            else { szerv.brutto = szervizosszeg - szervizmegosztott; }
                                            szerv.netto = Math.Round(szerv.brutto / (1.0 + szerv.afa_ertek / 100.0), alappenzkerek, MidpointRounding.AwayFromZero);
                                            szerv.afa = szerv.brutto - szerv.netto;
                                            afalistdb.Add(szerv);
                                            szervizmegosztott += szerv.brutto;
                                        }
                                    }
                                }
                                else
                                {
                                    // This is the same single-row case; the service row added here
                                    // is later stored with a NULL afaid.
                                    afabonttype szerv = new afabonttype();
                                    szerv.szervizdije = 1;
                                    szerv.afa_ertek = 0.0;
                                    try
                                    {
                                        szerv.afa_ertek = szervizafa;
                                    }
                                    catch { }
                                    szerv.afanev = szerviznev;
                                    szerv.brutto = szervizosszeg;
                                    szerv.netto = Math.Round(szervizosszeg / (1.0 + szerv.afa_ertek / 100.0), alappenzkerek, MidpointRounding.AwayFromZero);
                                    szerv.afa = szerv.brutto - szerv.netto;
                                    afalistdb.Add(szerv);
                                }
                            }

                            // vegossz holds "amount currency|label" lines: the total before
                            // rounding (szamlaosszeg − kerekitesosszeg), the rounding when it is
                            // nonzero, and the payable szamlaosszeg. For example, szamlaosszeg
                            // 1000 with kerekitesosszeg 2 gives 998, 2 and 1000.
                            String vegossz = printing.ekezetconvert_vissza(Program.szamformaz(Math.Round(szamlaosszeg - kerekitesosszeg, alappenzkerek, MidpointRounding.AwayFromZero)).ToString() + alappenznem) + "|" + printing.ekezetconvert_vissza(Program.szava("Összesen:"));
                            if (kerekitesosszeg != 0.0)
                            {
                                vegossz = vegossz + "\r\n" + printing.ekezetconvert_vissza(Program.szamformaz(Math.Round(kerekitesosszeg, alappenzkerek, MidpointRounding.AwayFromZero)).ToString() + alappenznem) + "|" + printing.ekezetconvert_vissza(Program.szava("Kerekítés:"));
                            }
                            vegossz = vegossz + "\r\n" + printing.ekezetconvert_vissza(Program.szamformaz(Math.Round(szamlaosszeg, alappenzkerek, MidpointRounding.AwayFromZero)).ToString() + alappenznem) + "|" + printing.ekezetconvert_vissza(Program.szava("Fizetendő:"));
                            // When a euro rate is set, a bracketed euro amount at 2 decimals is
                            // added with an empty label: 1000 at a rate of 400 gives 2.5.
                            if (euroar != null)
                            {
                                vegossz = vegossz + "\r\n(" + printing.ekezetconvert_vissza(Program.szamformaz(Math.Round(szamlaosszeg / euroar.Value, 2, MidpointRounding.AwayFromZero)).ToString() + " Eu)|");
                            }

                            String fizetoeszkoztxt = "";
                            // The payment list is printed only when szamla_penznem is 1. Each
                            // entry's penznem is looked up as a fizetoeszkoz id to get its long
                            // and short names. An entry with no matching row is left out of the
                            // text, but its payment row is still stored below.
                            if ((szamla_penznem == 1) && (fizetoeszkozok.Count > 0))
                            {
                                fizetoeszkoztxt = Program.szava("Fizetve:") + "\n";
                                for (int i = 0; i < fizetoeszkozok.Count; i++)
                                {
                                    cmd = "SELECT hosszunev, rovidnev FROM fizetoeszkoz WHERE fizetoeszkozid = '" + fizetoeszkozok[i].penznem + "'";
                                    using (MySqlCommand command = new MySqlCommand(cmd, conn))
                                    {
                                        using (MySqlDataReader reader = command.ExecuteReader())
                                        {
                                            if (reader.HasRows == true)
                                            {
                                                reader.Read();
                                                fizetoeszkoztxt = fizetoeszkoztxt + "   " + printing.ekezetconvert(reader["hosszunev"].ToString()) + ": " + Program.szamformaz(fizetoeszkozok[i].osszeg) + " " + printing.ekezetconvert(reader["rovidnev"].ToString()) + "\n";
                                            }
                                        }
                                    }
                                }
                            }
                            // Tips get their own heading under the same rule, switched by
                            // szamla_bor. With both switches off, fizetoeszkoztxt stays empty and
                            // is stored as NULL.
                            if ((szamla_bor == 1) && (borravalo.Count > 0))
                            {
                                fizetoeszkoztxt = fizetoeszkoztxt + Program.szava("Borravaló:") + "\n";
                                for (int i = 0; i < borravalo.Count; i++)
                                {
                                    cmd = "SELECT hosszunev, rovidnev FROM fizetoeszkoz WHERE fizetoeszkozid = '" + borravalo[i].penznem + "'";
                                    using (MySqlCommand command = new MySqlCommand(cmd, conn))
                                    {
                                        using (MySqlDataReader reader = command.ExecuteReader())
                                        {
                                            if (reader.HasRows == true)
                                            {
                                                reader.Read();
                                                fizetoeszkoztxt = fizetoeszkoztxt + "   " + printing.ekezetconvert(reader["hosszunev"].ToString()) + ": " + Program.szamformaz(borravalo[i].osszeg) + " " + printing.ekezetconvert(reader["rovidnev"].ToString()) + "\n";
                                            }
                                        }
                                    }
                                }
                            }

                            if (broomguest.Length > 100) { broomguest = broomguest.Substring(0, 100); }
                            if (broomnumber.Length > 100) { broomnumber = broomnumber.Substring(0, 100); }

                            // One invoice row is written per call and tied to ask and the current
                            // workday. Each optional text that is empty is stored as NULL, so an
                            // absent value reads as NULL rather than "".
                            cmd = "INSERT INTO rendeles_szamlak (szamlakid, sz_asztal_rendeles_id, nyomtatkep, afabontas, helyszin_id, gep_id, user_id, munkanap_id,datum, szamla_vegosszeg, fp_tranzakcioszam, hp_tranzakcioszam, prior_tranzakcioszam,  vegossz, fizetoeszkozok, roomguest, roomnumber,  szamla_kerekites) VALUES (@szamlakid, @sz_asztal_rendeles_id, @nyomtatkep, @afabontas, @helyszin_id, @gep_id, @user_id, @munkanap_id,@datum, @szamla_vegosszeg, @fp_tranzakcioszam, @hp_tranzakcioszam, @prior_tranzakcioszam, @vegossz, @fizetoeszkozok, @roomguest, @roomnumber,  @szamla_kerekites) ";
                            using (MySqlCommand command = new MySqlCommand(cmd, conn, trans))
                            {
                                if (broomguest == "") { command.Parameters.AddWithValue("@roomguest", DBNull.Value); }
                                else { command.Parameters.AddWithValue("@roomguest", broomguest); }
                                if (broomnumber == "") { command.Parameters.AddWithValue("@roomnumber", DBNull.Value); }
                                else { command.Parameters.AddWithValue("@roomnumber", broomnumber); }
                                command.Parameters.AddWithValue("@szamlakid", aszamla);
                                command.Parameters.AddWithValue("@sz_asztal_rendeles_id", ask);
                                command.Parameters.AddWithValue("@nyomtatkep", nyomtatkep);
                                command.Parameters.AddWithValue("@afabontas", afabontastxt);
                                command.Parameters.AddWithValue("@helyszin_id", helyszinid);
                                command.Parameters.AddWithValue("@gep_id", gepid);
                                command.Parameters.AddWithValue("@user_id", userid);
                                command.Parameters.AddWithValue("@munkanap_id", aktmunkanap);
                                command.Parameters.AddWithValue("@datum", curtime());
                                command.Parameters.AddWithValue("@szamla_vegosszeg", Math.Round(szamlaosszeg, alappenzkerek));
                                if (prweszamla == "") { command.Parameters.AddWithValue("@fp_tranzakcioszam", DBNull.Value); }
                                else { command.Parameters.AddWithValue("@fp_tranzakcioszam", prweszamla); }
                                if (bokszobrav == "") { command.Parameters.AddWithValue("@hp_tranzakcioszam", DBNull.Value); }
                                else { command.Parameters.AddWithValue("@hp_tranzakcioszam", bokszobrav); }
                                command.Parameters.AddWithValue("@szamla_kerekites", kerekitesosszeg);
                                if (priortranzakcioszam == "") { command.Parameters.AddWithValue("@prior_tranzakcioszam", DBNull.Value); }
                                else { command.Parameters.AddWithValue("@prior_tranzakcioszam", priortranzakcioszam); }
                                command.Parameters.AddWithValue("@vegossz", vegossz);
                                fizetesvalasz.vegossz = vegossz;
                                if (fizetoeszkoztxt == "") { command.Parameters.AddWithValue("@fizetoeszkozok", DBNull.Value); }
                                else { command.Parameters.AddWithValue("@fizetoeszkozok", printing.ekezetconvert_vissza(fizetoeszkoztxt)); }
                                command.ExecuteNonQuery();
                            }
                            // The counter is written back only after the insert has run. If the
                            // insert throws, the catch rolls back and the counter keeps its
                            // earlier value.
                            forgalommezok.rendeles_szamlak = aszamla;

                            // One VAT row is written per afalistdb entry, storing the gross amount
                            // and the rate. Goods rows store their afaid with tipus 0, while
                            // service rows store a NULL afaid with their szervizdije as tipus, so
                            // the two kinds stay distinguishable.
                            cmd = "INSERT INTO rendeles_szamlak_afa (szamlakafaid, szamla_afaszamlakid, szamla_afaasztalrendelesid, szamla_afaid, szamla_afa_tipus, szamla_afa_osszeg, szamla_afa_ertek) VALUES (@szamlakafaid, @szamla_afaszamlakid, @szamla_afaasztalrendelesid, @szamla_afaid, @szamla_afa_tipus, @szamla_afa_osszeg, @szamla_afa_ertek)";
                            long aszamlaafa = forgalommezok.rendeles_szamlak_afa;
                            for (int i = 0; i < afalistdb.Count; i++)
                            {
                                aszamlaafa++;
                                using (MySqlCommand command = new MySqlCommand(cmd, conn, trans))
                                {
                                    command.Parameters.AddWithValue("@szamlakafaid", aszamlaafa);
                                    command.Parameters.AddWithValue("@szamla_afaszamlakid", aszamla);
                                    command.Parameters.AddWithValue("@szamla_afaasztalrendelesid", ask);
                                    if (afalistdb[i].szervizdije != 0)
                                    {
                                        command.Parameters.AddWithValue("@szamla_afaid", DBNull.Value);
                                        command.Parameters.AddWithValue("@szamla_afa_tipus", afalistdb[i].szervizdije);
                                    }
                                    else
                                    {
                                        command.Parameters.AddWithValue("@szamla_afaid", afalistdb[i].afaid);
                                        command.Parameters.AddWithValue("@szamla_afa_tipus", 0);
                                    }
                                    command.Parameters.AddWithValue("@szamla_afa_osszeg", afalistdb[i].brutto);
                                    command.Parameters.AddWithValue("@szamla_afa_ertek", afalistdb[i].afa_ertek);
                                    command.ExecuteNonQuery();
                                }
                            }
                            forgalommezok.rendeles_szamlak_afa = aszamlaafa;

                            // The payment log sits in its own try, so a failing log insert is
                            // logged with the last SQL text and the payment goes on. Partial and
                            // full payments use different log types; field1 carries the amount and
                            // field2 the invoice id.
                            try
                            {
                                maxfruitlogid++;
                                fruitlogtype lt = new fruitlogtype();
                                lt.hivatkozas_id = ask;
                                lt.asztal_rendeles_id = ask;
                                lt.user_id = userid;
                                lt.helyszin_id = helyszinid;
                                lt.munkanap_id = aktmunkanap;
                                lt.gep_id = gepid;
                                lt.datum = DateTime.Now;
                                if (asztal_id == -1) { lt.asztal_id = null; }
                                else { lt.asztal_id = asztal_id; }
                                if (reszfizetes == 1) { lt.tipus = logtipusok.reszfizetes; }
                                else { lt.tipus = logtipusok.fizetes; }

                                lt.field1 = szamlaosszeg.ToString();
                                lt.field2 = aszamla.ToString();

                                fruigloginsert(lt, trans, maxfruitlogid);
                            }
                            catch (Exception ex)
                            {
                                Program.SelviDor.hiba(ex.Message + ex.StackTrace + cmd, 1);
                            }

                            // A link row ties the order ask to the new invoice and takes its id
                            // from its own counter.
                            long aszamlak = forgalommezok.asztal_rendeles_szamlak + 1;
                            cmd = "INSERT INTO asztal_rendeles_szamlak (asztrend_szamlak, x_asztal_rendeles_id, x_rendeles_szamlak_id) VALUES  (@asztrend_szamlak, @x_asztal_rendeles_id, @x_rendeles_szamlak_id)";
                            using (MySqlCommand command = new MySqlCommand(cmd, conn, trans))
                            {
                                command.Parameters.AddWithValue("@asztrend_szamlak", aszamlak);
                                command.Parameters.AddWithValue("@x_asztal_rendeles_id", ask);
                                command.Parameters.AddWithValue("@x_rendeles_szamlak_id", aszamla);
                                command.ExecuteNonQuery();
                            }
                            forgalommezok.asztal_rendeles_szamlak = aszamlak;

                            // One rendeles_kifizetes row is written per payment entry, carrying
                            // the entry's amount and penznem and linked to both ask and the
                            // invoice. An empty payment list writes no rows.
                            long akifizetes = forgalommezok.rendeles_kifizetes;
                            for (int i = 0; i < fizetoeszkozok.Count; i++)
                            {
                                akifizetes++;
                                cmd = "INSERT INTO rendeles_kifizetes (rendkifid, rendkifiz_osszeg, penznem, asztal_rendeles_id, gep_id, rendeles_kifizetes_datum, user_id, szamlak_id) VALUES (@rendkifid, @rendkifiz_osszeg, @penznem, @asztal_rendeles_id, @gep_id, @rendeles_kifizetes_datum,  @user_id, @szamlak_id)";
                                using (MySqlCommand command = new MySqlCommand(cmd, conn, trans))
                                {
                                    command.Parameters.AddWithValue("@rendkifid", akifizetes);
                                    command.Parameters.AddWithValue("@rendkifiz_osszeg", fizetoeszkozok[i].osszeg);
                                    command.Parameters.AddWithValue("@penznem", fizetoeszkozok[i].penznem);
                                    command.Parameters.AddWithValue("@asztal_rendeles_id", ask);
                                    command.Parameters.AddWithValue("@gep_id", gepid);
                                    command.Parameters.AddWithValue("@rendeles_kifizetes_datum", curtime());
                                    command.Parameters.AddWithValue("@user_id", userid);
                                    command.Parameters.AddWithValue("@szamlak_id", aszamla);
                                    command.ExecuteNonQuery();
                                }
                            }
                            forgalommezok.rendeles_kifizetes = akifizetes;

                            // Tips are stored the same way, one borravalo row per entry linked to
                            // ask and the invoice, without a date column.
                            long aborravalo = forgalommezok.borravalo;
                            for (int i = 0; i < borravalo.Count; i++)
                            {
                                aborravalo++;
                                cmd = "INSERT INTO borravalo (borravaloid, borravalo_osszeg, penznem, asztal_rendeles_id, gep_id,  user_id, szamlak_id) VALUES (@borravaloid, @borravalo_osszeg, @penznem, @asztal_rendeles_id, @gep_id,   @user_id, @szamlak_id)";
                                using (MySqlCommand command = new MySqlCommand(cmd, conn, trans))
                                {
                                    command.Parameters.AddWithValue("@borravaloid", aborravalo);
                                    command.Parameters.AddWithValue("@borravalo_osszeg", borravalo[i].osszeg);
                                    command.Parameters.AddWithValue("@penznem", borravalo[i].penznem);
                                    command.Parameters.AddWithValue("@asztal_rendeles_id", ask);
                                    command.Parameters.AddWithValue("@gep_id", gepid);
                                    command.Parameters.AddWithValue("@user_id", userid);
                                    command.Parameters.AddWithValue("@szamlak_id", aszamla);
                                    command.ExecuteNonQuery();
                                }
                            }
                            forgalommezok.borravalo = aborravalo;

                            // This closes the order the invoice belongs to, setting status 2, the
                            // end time, szamlaosszeg as the closing amount and the current
                            // workday. In a partial payment this is the copied order, so the
                            // original keeps its status.
                            cmd = "UPDATE asztal_rendeles SET  munkanap_id = @munkanap_id, zaras_osszeg = @zaras_osszeg, status = 2, vegeido = @vegeido, modo = -1 WHERE asztalrendelesid = '" + ask + "'";
                            using (MySqlCommand command = new MySqlCommand(cmd, conn, trans))
                            {
                                command.Parameters.AddWithValue("@vegeido", curtime());
                                command.Parameters.AddWithValue("@zaras_osszeg", szamlaosszeg);
                                command.Parameters.AddWithValue("@munkanap_id", aktmunkanap);
                                command.ExecuteNonQuery();
                            }

                            // Only a full payment writes the closing log. hivatkozas_id takes ask
                            // and asztal_rendeles_id takes the current order id, and in this
                            // branch the two are equal.
                            if (reszfizetes == 0)
                            {
                                try
                                {
                                    maxfruitlogid++;
                                    fruitlogtype lt = new fruitlogtype();
                                    lt.hivatkozas_id = ask;
                                    lt.asztal_rendeles_id = asztalrendelesid;
                                    lt.user_id = userid;
                                    lt.helyszin_id = helyszinid;
                                    lt.munkanap_id = aktmunkanap;
                                    lt.gep_id = gepid;
                                    lt.datum = DateTime.Now;
                                    if (asztal_id == -1) { lt.asztal_id = null; }
                                    else { lt.asztal_id = asztal_id; };
                                    lt.tipus = logtipusok.zaras;

                                    lt.field1 = "";
                                    lt.field2 = "";

                                    fruigloginsert(lt, trans, maxfruitlogid);
                                }
                                catch (Exception ex)
                                {
                                    Program.SelviDor.hiba(ex.Message + ex.StackTrace + cmd, 1);
                                }
                            }
                            // Commit comes before the receipt print and the register output, so a
                            // later printer or port failure cannot undo the stored payment.
                            trans.Commit();
                            // originalcost sums each tip as amount × arfolyam and is passed to the
                            // receipt print: a tip of 5 at a rate of 400 adds 2000.
                            double originalcost = 0.0;
                            for (int i = 0; i < borravalo.Count; i++)
                            {
                                originalcost += borravalo[i].osszeg * borravalo[i].arfolyam;
                            }
                            // The receipt is printed from afalist, the possibly merged list with
                            // its service rows. The wellness flag is 1 when any wellness amount
                            // was paid or tipped.
                            szamlanyomtatas(ask, aszamla, conn, afalist, fizetgrid, szamlavendeg, fizetoeszkoztxt, kerekitesosszeg, aktszerviz, originalcost, 0, aktnyelv, awellness > 0.0 ? 1 : 0, fizetoeszkozok, Math.Round(szamlaosszeg, alappenzkerek), 0.0);

                            try
                            {
                                // Types 3 and 6 were already sent to the register before the
                                // transaction.
                                if ((vonalkodpenztarport != "") && (viptipus != 1) && (penztartipus != 3) && (penztartipus != 6) && (elkerfiz == 0))
                                {
                                    // Types 4, 5, 7 and 12 get one string for the whole invoice
                                    // from getfiscatstring, sent at 9600 baud with 8 data bits, no
                                    // parity and one stop bit. A port error is logged and the port
                                    // closed, and the payment stays committed.
                                    if ((penztartipus == 4) || (penztartipus == 5) || (penztartipus == 7) || (penztartipus == 12))
                                    {
                                        using (global::System.IO.Ports.SerialPort port = new global::System.IO.Ports.SerialPort(vonalkodpenztarport, 9600, global::System.IO.Ports.Parity.None, 8, global::System.IO.Ports.StopBits.One))
                                        {
                                            try
                                            {
                                                port.Open();
                                                String fstr = getfiscatstring(fizetgrid, fizetoeszkozok, borravalo, conn, 0.0, aszamla, aktszerviz, 0);
                                                byte[] farr = stringtoprinterformat(fstr);

                                                port.Write(farr, 0, farr.Length);

                                                port.Close();
                                            }
                                            catch (Exception e)
                                            {
                                                Program.SelviDor.hiba(e.Message + e.StackTrace, 1);
                                                try { port.Close(); } catch { }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // All other types get one barcode per merged VAT group
                                        // with a positive gross, each ended by CR. A group for
                                        // which getvonalkod returns an empty string sends nothing.
                                        ObservableCollection<afabonttype> afalist2 = afaosszevonas(afalist);

                                        using (global::System.IO.Ports.SerialPort port = new global::System.IO.Ports.SerialPort(vonalkodpenztarport, 9600, global::System.IO.Ports.Parity.None, 8, global::System.IO.Ports.StopBits.One))
                                        {
                                            try
                                            {
                                                port.Open();

                                                for (int i = 0; i < afalist2.Count; i++)
                                                {
                                                    if (afalist2[i].brutto > 0.0)
                                                    {
                                                        string vonk = getvonalkod(afalist2[i].brutto, afalist2[i].afa_ertek, afalist2[i].szervizdije);
                                                        if (vonk != "")
                                                        {
                                                            vonk = vonk + "\r";
                                                            byte[] varr = stringtoprinterformat(vonk);

                                                            port.Write(varr, 0, varr.Length);

                                                            // A pause taken from vonalkodvar separates
                                                            // consecutive barcodes, and no pause follows the
                                                            // last group.
                                                            if (i < (afalist2.Count - 1))
                                                            {
                                                                int extval = 500;
                                                                if (Int32.TryParse(vonalkodvar.ToString(), out extval) == true) { }
                                                                Thread.Sleep(extval);
                                                            }
                                                        }
                                                    }
                                                }

                                                port.Close();
                                            }
                                            catch (Exception e)
                                            {
                                                Program.SelviDor.hiba(e.Message + e.StackTrace, 1);
                                                try { port.Close(); } catch { }
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // Any error in the register block is only logged. It never reaches
                                // the outer catch, so a committed payment is not reported as
                                // failed.
                                Program.SelviDor.hiba(e.Message + e.StackTrace, 1);
                            }

                        }
                        catch (Exception e)
                        {
                            // An exception inside the transaction before Commit is logged with the
                            // last SQL text. fizetesvalasz is marked failed, the transaction is
                            // rolled back and the method returns 0.
                            Program.SelviDor.hiba(e.Message + e.StackTrace + cmd, 1);
                            fizetesvalasz.mindenok = 0;
                            fizetesvalasz.hibalista.Add("Fizetés sikertelen!");
                            trans.Rollback();
                            return 0;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors outside the transaction, such as a failed connection open, are logged and
                // marked in fizetesvalasz, and execution then continues to return 1.
                Program.SelviDor.hiba(e.Message + e.StackTrace, 1);
                fizetesvalasz.mindenok = 0;
                fizetesvalasz.hibalista.Add("Fizetés sikertelen!");
            }
            return 1;
        }
    }
}
