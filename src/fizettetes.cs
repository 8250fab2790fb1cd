/*
 * Handles the fizettetes POST. After an optional key check it reads the order's service charge,
 * table and open-row count, then loads the requested unpaid rows with their modifiers into a
 * product grid, computes the bill total and passes everything to fizetes.fizetess. All database
 * reads share one connection, which is closed before fizetes is built. Apart from a rejected key,
 * the answer is status 200 carrying the JSON of valasz, whose mindenok reports success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;

namespace SelviDor
{
    public partial class SelviDor
    {
        /// <summary>
        /// Egy rendelés (vagy a sorai egy részének) fizetése: a rendelesek soraiból és menü
        /// elemeikből termék grid, a penznemek-ből fizetőeszközök, a rendelés szervizdíja, asztala
        /// és neve mellé a sorok, a szerviz és a kerekítés összege; ezekkel a gép fizetes-e fizet.
        /// Ha nem az összes nyitott sor fizet, részfizetés. Üres apikey-t beenged, mást csak a
        /// szolgáltatás Apikey-ével.
        /// </summary>
        private response fizettetes(fruitorderfizettetes kert)
        {
            // The using covers only the if below. An empty apikey passes, a non-empty one must
            // equal the stored Apikey, and a missing key gives 403.
            using (RegistryKey fruitsync = Registry.LocalMachine.OpenSubKey(@"Software\FruitSync"))
            if (!string.IsNullOrEmpty(kert.apikey) && (fruitsync == null || kert.apikey != (string)fruitsync.GetValue("Apikey")))
            {
                return new response { status = 403, body = "", contenttype = "" };
            }
            termekgridtype grid = new termekgridtype();
            double szervizdij = 0;
            long asztalid = -1;
            string asztalnev = "";
            long nyitott = 0;
            // FIND_IN_SET below matches this list against both rendelesid and menu_id, so naming a
            // menu head, as in "12,15", also pulls in every open row whose menu_id is 12.
            string idk = string.Join(",", kert.rendelesek.Select(r => r.rendelesid));
            using (MySqlConnection conn = new MySqlConnection(myConnectionString))
            {
                conn.Open();
                // If the order row is missing, nothing is read and the defaults stay: no service
                // charge, asztalid -1, an empty name and nyitott 0. nyitott counts every open,
                // unpaid, uncancelled row of the order, not only the requested ones.
                using (MySqlCommand cmd = new MySqlCommand("SELECT IFNULL(szervizdij, 0) AS szervizdij, IFNULL(asztal_id, -1) AS asztal_id, IFNULL(virt_nev, IFNULL(nev, '')) AS asztalnev, " +
                    "(SELECT COUNT(*) FROM rendeles WHERE asztal_rendeles_id = asztalrendelesid AND storno_id IS NULL AND fizetve IS NULL) AS nyitott " +
                    "FROM asztal_rendeles LEFT JOIN asztal ON asztal_id = asztalid WHERE asztalrendelesid = @asztalrendelesid", conn))
                {
                    cmd.Parameters.AddWithValue("@asztalrendelesid", kert.asztalrendelesid);
                    using (MySqlDataReader rdr = cmd.ExecuteReader())
                    {
                        if (rdr.Read())
                        {
                            szervizdij = Convert.ToDouble(rdr["szervizdij"]);
                            asztalid = Convert.ToInt64(rdr["asztal_id"]);
                            asztalnev = printing.ekezetconvert(rdr["asztalnev"].ToString());
                            nyitott = Convert.ToInt64(rdr["nyitott"]);
                        }
                    }
                }
                // ar falls back to termek_ar when no periodic price was stored, so termekar holds
                // the charged unit price and teljesar the list price. A row-level rafaertek
                // overrides the VAT rate.
                using (MySqlCommand cmd = new MySqlCommand("SELECT rendelesid, menu_id, rendeles.termek_id, ter_ki_id, termek.nev, kiszerelesnev, termek_db, termek_ar, IFNULL(idoszakos_ar, termek_ar) AS ar, " +
                    "IFNULL(rafaertek, afa_ertek) AS afa_ertek, afa_id, IFNULL(rtermekszerviz, 0) AS termekszerviz FROM rendeles JOIN termek ON termek_id = termekid JOIN afa ON afa_id = afaid " +
                    "JOIN termek_kiszereles ON ter_ki_id = termekkiszerelesid JOIN kiszereles ON kiszereles_id = kiszerelesid " +
                    "WHERE asztal_rendeles_id = @asztalrendelesid AND storno_id IS NULL AND fizetve IS NULL AND (FIND_IN_SET(rendelesid, @idk) OR FIND_IN_SET(menu_id, @idk)) ORDER BY rendelesid", conn))
                {
                    cmd.Parameters.AddWithValue("@asztalrendelesid", kert.asztalrendelesid);
                    cmd.Parameters.AddWithValue("@idk", idk);
                    using (MySqlDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            termekgridtyp sor = new termekgridtyp();
                            sor.rendelesid = Convert.ToInt64(rdr["rendelesid"]);
                            sor.menu_id = rdr["menu_id"] as long?;
                            sor.termekid = Convert.ToInt64(rdr["termek_id"]);
                            sor.termekkiszerelesid = Convert.ToInt64(rdr["ter_ki_id"]);
                            sor.termeknev = printing.ekezetconvert(rdr["nev"].ToString());
                            sor.kiszerelesnev = printing.ekezetconvert(rdr["kiszerelesnev"].ToString());
                            sor.termeknev_teljes = sor.termeknev + " " + sor.kiszerelesnev;
                            sor.termekdarab = Convert.ToDouble(rdr["termek_db"]);
                            sor.teljesar = Convert.ToDouble(rdr["termek_ar"]);
                            sor.termekar = Convert.ToDouble(rdr["ar"]);
                            sor.afa_ertek = Convert.ToDouble(rdr["afa_ertek"]);
                            sor.afaid = Convert.ToInt64(rdr["afa_id"]);
                            sor.termekszerviz = Convert.ToInt32(rdr["termekszerviz"]);
                            grid.termekek.Add(sor);
                        }
                    }
                }
                // Modifiers are loaded in a second pass because the connection allows only one
                // open reader at a time, and the row query's reader is closed by now.
                foreach (termekgridtyp sor in grid.termekek)
                {
                    using (MySqlCommand cmd = new MySqlCommand("SELECT modosito_id, IFNULL(modosito_nev, '') AS modosito_nev, mod_ar, mod_darab FROM rendeles_modositok LEFT JOIN modosito ON modosito_id = modositoid " +
                        "WHERE rendeles_id = @rendelesid AND invalid IS NULL", conn))
                    {
                        cmd.Parameters.AddWithValue("@rendelesid", sor.rendelesid);
                        using (MySqlDataReader rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                modositokgridtype modosito = new modositokgridtype();
                                modosito.modositoid = Convert.ToInt64(rdr["modosito_id"]);
                                modosito.modosito_nev = printing.ekezetconvert(rdr["modosito_nev"].ToString());
                                modosito.modosito_ar = Convert.ToDouble(rdr["mod_ar"]);
                                modosito.modosito_teljesar = modosito.modosito_ar;
                                modosito.modosito_darab = Convert.ToInt32(rdr["mod_darab"]);
                                sor.modositok.Add(modosito);
                            }
                        }
                    }
                    // Only priced modifiers go into fizetosmodositonevek, while modositonevek
                    // lists all of them.
                    sor.fizetosmodositonevek = string.Join("\n", sor.modositok.Where(m => m.modosito_ar != 0).Select(m => m.modosito_nev));
                }
            }
            double szerviz = 0;
            // The rounding amount is the starting point of the total, so a negative
            // kerekitesosszeg lowers it.
            double szamlaosszeg = kert.kerekitesosszeg;
            // Menu elements are skipped, so only standalone rows and menu heads count. Each row is
            // rounded to a whole unit away from zero, while service is summed unrounded over rows
            // with a positive price and rounded once. With szervizdij 10, rows 1250 x 2 and 333.5
            // x 1, and kerekitesosszeg -2, the total is -2 + 2500 + 334 + round(250 + 33.35) =
            // 3115.
            foreach (termekgridtyp sor in grid.termekek.Where(s => s.menu_id == null || s.menu_id == s.rendelesid))
            {
                szamlaosszeg += Math.Round(sor.termekarmod * sor.termekdarab, MidpointRounding.AwayFromZero);
                if (sor.termekarmod > 0) szerviz += sor.termekarmod * sor.termekdarab * szervizdij / 100;
            }
            szamlaosszeg += Math.Round(szerviz, MidpointRounding.AwayFromZero);
            List<fizetestype> fizetoeszkozok = kert.penznemek.Select(p => new fizetestype { penznem = p.fizetoeszkozid, osszeg = p.aktosszeg, arfolyam = p.arfolyam, hosszunev = p.hosszunev, rovidnev = p.rovidnev }).ToList();
            fizetesvalasztypefull valasz = new fizetesvalasztypefull();
            // valasz is passed to the fizetes constructor, and the mindenok it holds afterwards
            // decides below whether fizetess runs at all.
            fizetes fizetes = new fizetes(kert.gepid, kert.userid, szervizdij, asztalid, asztalnev, -1, kert.helyszinid, kert.asztalrendelesid, valasz);
            // The partial-payment flag is 1 when fewer rows were loaded than are open, for example
            // 3 of 5. A fizetess result of 0 sets mindenok to 0, which the caller sees in the
            // JSON.
            if (valasz.mindenok == 1 && fizetes.fizetess(grid, szamlaosszeg, fizetoeszkozok, new List<fizetestype>(), grid.termekek.Count < nyitott ? 1 : 0, kert.kerekitesosszeg, 0) == 0)
            {
                valasz.mindenok = 0;
            }
            return new response { status = 200, body = JsonConvert.SerializeObject(valasz), contenttype = "" };
        }
    }
}
