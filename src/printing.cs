/*
 * Holds static helpers for text handling and the kitchen ticket. The character helpers swap four
 * accented letters between their stored and displayed forms, strip accents, and encode Base64 or
 * MD5. konyhanyomtato reads the selected rows and their modifiers, then walks every printer
 * template. For each template it builds one ticket from the rows whose product the template lists
 * and prints it through a fizetes built on first use. Finally it marks the printed rows with nyomt
 * = 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MySql.Data.MySqlClient;

namespace SelviDor
{
    public static class printing
    {
        /// <summary>
        /// A következő kör sorszáma a körindító konyhai nyomtatáshoz.
        /// </summary>
        public static int minkor;

        public static string Base64EncodeUTF8(string szoveg)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(szoveg));
        }

        public static string Base64DecodeUTF8(string base64)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }

        public static string CreateMD5(string szoveg)
        {
            using (MD5 md5 = MD5.Create())
            {
                // Each hash byte becomes two lowercase hex digits, giving a 32-character string.
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(szoveg)).Select(b => b.ToString("x2")));
            }
        }

        /// <summary>
        /// Adatbázis szöveg -> megjelenített szöveg: a Latin-1 adatbázis õ û Õ Û betűi ő ű Ő Ű lesznek.
        /// </summary>
        public static string ekezetconvert(string szoveg)
        {
            return szoveg.Replace('õ', 'ő').Replace('û', 'ű').Replace('Õ', 'Ő').Replace('Û', 'Ű');
        }

        /// <summary>
        /// Az ekezetconvert pontos fordítottja, írás előtt.
        /// </summary>
        public static string ekezetconvert_vissza(string szoveg)
        {
            return szoveg.Replace('ő', 'õ').Replace('ű', 'û').Replace('Ő', 'Õ').Replace('Ű', 'Û');
        }

        /// <summary>
        /// Ékezetek nélküli szöveg a pénztárgépnek.
        /// </summary>
        public static string ekezettorles(string szoveg)
        {
            // FormD splits a letter such as ö into o plus a combining mark, and dropping the
            // NonSpacingMark characters leaves o, so "Sör" becomes "Sor". The result stays in
            // decomposed form.
            return new string(szoveg.Normalize(NormalizationForm.FormD).Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray());
        }

        /// <summary>
        /// Konyhai blokk a rendelés felsorolt (rendelesid vesszős lista), még nem nyomtatott
        /// soraiból; körindításnál a felsorolt sorok újra, a minkor kör fejléccel. Minden
        /// printer_sablon a saját printerére azokat a sorokat nyomtatja, amelyek terméke a sablon
        /// listájában van, úgy, ahogy a számla megy (fizetes.nyomtatas). A nyomtatott sorok
        /// nyomt = 1 jelet kapnak. Az eredmény a nyomtatások "idő Sikeres/Sikertelen" szövege.
        /// </summary>
        public static string konyhanyomtato(long asztalrendelesid, string rendelesidk, bool storno, bool korinditas, string asztalnev, bool ujranyomtat, long userid, long gepid, long asztalid, long helyszinid, kioskvisszatype visszatype, int elso)
        {
            string eredmeny = "";
            using (MySqlConnection conn = new MySqlConnection(Program.SelviDor.myConnectionString))
            {
                conn.Open();
                List<string[]> sorok = new List<string[]>();
                // With korinditas the nyomt filter is left out, so rows already printed come back
                // and are printed again.
                string sql = "SELECT rendelesid, termek_id, termek_db, termek_nev, IFNULL(extra_modos, '') AS extra_modos FROM rendeles WHERE asztal_rendeles_id = @asztalrendelesid AND FIND_IN_SET(rendelesid, @idk) AND storno_id IS NULL" + (korinditas ? "" : " AND nyomt IS NULL") + " ORDER BY rendelesid";
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@asztalrendelesid", asztalrendelesid);
                    // FIND_IN_SET does not trim, so spaces are removed first: "12, 15" becomes
                    // "12,15".
                    cmd.Parameters.AddWithValue("@idk", rendelesidk.Replace(" ", ""));
                    using (MySqlDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            // Each row is kept as strings: 0 rendelesid, 1 termek_id, 2 quantity,
                            // 3 name, 4 extra note, and 5 the modifier lines, which the next loop
                            // fills in.
                            sorok.Add(new[] { rdr["rendelesid"].ToString(), rdr["termek_id"].ToString(), rdr["termek_db"].ToString(), ekezetconvert(rdr["termek_nev"].ToString()), ekezetconvert(rdr["extra_modos"].ToString()), "" });
                        }
                    }
                }
                // Modifiers are read only after the row reader is closed, because the connection
                // allows one open reader at a time.
                foreach (string[] sor in sorok)
                {
                    using (MySqlCommand cmd = new MySqlCommand("SELECT modosito_nev FROM rendeles_modositok JOIN modosito ON modosito_id = modositoid WHERE rendeles_id = @rendelesid AND invalid IS NULL", conn))
                    {
                        cmd.Parameters.AddWithValue("@rendelesid", sor[0]);
                        using (MySqlDataReader rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read()) sor[5] += "   + " + ekezetconvert(rdr["modosito_nev"].ToString()) + "\n";
                        }
                    }
                }
                List<string> nyomtatott = new List<string>();
                fizetes f = null;
                using (MySqlCommand cmd = new MySqlCommand("SELECT printer_sablon.termek_id AS termekek, printer.* FROM printer_sablon JOIN printer ON printer_id = printerid", conn))
                using (MySqlDataReader rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        // The template's product list is split on commas and compared as exact
                        // strings with termek_id, so a space after a comma prevents a match.
                        string[] termekek = rdr["termekek"].ToString().Split(',');
                        // A row whose product appears in several templates is printed by each of
                        // them, and its id is added to nyomtatott once per ticket.
                        List<string[]> blokksorok = sorok.FindAll(sor => Array.IndexOf(termekek, sor[1]) != -1);
                        if (blokksorok.Count == 0) continue;
                        // The header is the table name, the time, the round line only for
                        // korinditas, and then a 32-dash rule whatever the printer's karakterszam.
                        string szoveg = asztalnev + "\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "\n" + (korinditas ? minkor + ". kör\n" : "") + new string('-', 32) + "\n";
                        foreach (string[] sor in blokksorok)
                        {
                            // A row with quantity 2, name Gulyás, one modifier and a note adds "2
                            // x Gulyás", then "   + " with the modifier, then "   ! " with the
                            // note.
                            szoveg += sor[2] + " x " + sor[3] + "\n" + sor[5] + (sor[4] != "" ? "   ! " + sor[4] + "\n" : "");
                            nyomtatott.Add(sor[0]);
                        }
                        // ip holds either host or host:port: "host:9101" gives port 9101, and a
                        // bare host uses 9100.
                        string[] ipport = rdr["ip"].ToString().Split(':');
                        printertype printer = new printertype { tipus = Convert.ToInt32(rdr["tipus"]), karakterszam = Convert.ToInt32(rdr["karakterszam"]), ip = ipport[0], port = ipport.Length > 1 ? int.Parse(ipport[1]) : 9100 };
                        // the printer settings are loaded once, and only when a ticket is printed
                        f = f ?? new fizetes(gepid, userid, 0, asztalid, asztalnev, -1, helyszinid, asztalrendelesid, new fizetesvalasztypefull());
                        // Each ticket ends with three blank lines and a control sequence, and each
                        // print's result text is appended to eredmeny.
                        eredmeny += f.nyomtatas(f.stringtoprinterformat(szoveg + "\n\n\n\x1DV\x01"), printer, 1);
                    }
                }
                // Rows that matched no template are not marked, so a later call without korinditas
                // picks them up again.
                if (nyomtatott.Count > 0)
                {
                    using (MySqlCommand cmd = new MySqlCommand("UPDATE rendeles SET nyomt = 1 WHERE FIND_IN_SET(rendelesid, @idk)", conn))
                    {
                        cmd.Parameters.AddWithValue("@idk", string.Join(",", nyomtatott));
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            return eredmeny;
        }
    }
}
