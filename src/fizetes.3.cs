/*
 * Turns a paid order into tab-separated register commands, sends them through penztargepkuldes and
 * reports the outcome in a prioreladasvalasztype. It first builds item, courier fee, tip and
 * service lines while keeping a running total. It then rounds the payment amounts, tops them up to
 * cover that total and appends a header, the tip payments, the payments and a closing command.
 * When penztartipus is 6, the commands go out as one or two batched requests; otherwise they go
 * one by one, and each response is read as XML by its ErrorCode. The class fields pcdb,
 * borravaloqr, alappenzkerek, szerviznev, username, gepid, priorcashwait and
 * fizetesvalasz.hibalista supply shared state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml.Serialization;
using MySql.Data.MySqlClient;

namespace SelviDor
{

	public partial class fizetes
	{
        /// <summary>
        /// Returns teszt with siker 1, transzam holding the combined receipt number and an empty
        /// hiba only after the sent documents and the closing rd query all answer F000; otherwise
        /// siker is 0 and hiba collects error codes and messages. fizetgrid supplies the items,
        /// fizetoeszkozok and borravalo the payments and tips, and afalist the service lines.
        /// kerekites and futardijbrutto join the total, asztal and rendelesszam go into the header,
        /// and maradekkiutes 1 changes how the last payment is sent. The osszeg of each
        /// fizetoeszkozok entry is rewritten in place, so the caller sees rounded and topped-up
        /// amounts.
        /// </summary>
        public prioreladasvalasztype priorcasheladas(termekgridtype fizetgrid, List<fizetestype> fizetoeszkozok, ObservableCollection<afabonttype> afalist, double szamlaosszeg, string rendelesszam, double kerekites, double futardijbrutto, string asztal, int maradekkiutes, int penztartipus, List<fizetestype> borravalo)
        {
            prioreladasvalasztype teszt = new prioreladasvalasztype();
            // A negative szamlaosszeg returns the default result at once, before any command is
            // built or anything reaches the register.
            if (szamlaosszeg < 0)
            {
                return teszt;
            }
            // siker turns 1 at the first failure; it stops the send loops and, at the end, selects
            // the celfr path instead of the rd query.
            int siker = 0;
            // Filled from the first successful response carrying a receipt number, then extended
            // with the ApNum from the rd query.
            string nyugtaszam = "";
            try
            {
                // Tab character, used as the field separator inside every command string.
                char c = (char)9;
                // stringek collects the main document's commands; stringek1p is the second
                // document, used only by type 6 for items with a negative price.
                List<string> stringek = new List<string>();
                List<string> stringek1p = new List<string>();
                List<string> stringek2p = new List<string>();

                // Both documents open with an ofr command; the second one carries two extra fields
                // after the common ones.
                stringek.Add("Command=ofr" + c + "0" + c + "000000" + c + "0" + c);
                stringek1p.Add("Command=ofr" + c + "0" + c + "000000" + c + "0" + c + "R" + c + "3");

                // vegosszeg is the amount the payments must cover: rounded item lines, courier
                // fee, tips, service lines and kerekites.
                double vegosszeg = 0;
                double felarambefolyt = 0;

                string afaszoveg = "";
                // tcount and tcount1p count the lines in the main and second documents; in type 6
                // a document whose count is zero is not sent at all.
                int tcount = 0;
                int tcount1p = 0;

                // Pass 0 takes items with a positive termekarmod and pass 1 those with a negative
                // one, so every negative line follows all positive ones. Items priced exactly 0
                // fall into neither pass and reach neither the register nor vegosszeg.
                for (int kezeles = 0; kezeles <= 1; kezeles++)
                {
                    for (int i = 0; i < fizetgrid.termekek.Count; i++)
                    {
                        // Only standalone items, with menu_id null, or the head entry of a menu,
                        // whose menu_id equals its own rendelesid, are printed; the other parts of
                        // a menu are skipped.
                        if (fizetgrid.termekek[i].menu_id == null || fizetgrid.termekek[i].menu_id == fizetgrid.termekek[i].rendelesid)
                        {
                            if ((kezeles == 0 && fizetgrid.termekek[i].termekarmod > 0) || (kezeles == 1 && fizetgrid.termekek[i].termekarmod < 0))
                            {
                                // afa_ertek selects the group number used by line-by-line types
                                // and the letter used by type 6: 5 gives 1/A, 18 gives 2/B, 27
                                // gives 3/C, 0 gives 4/E, and any other value keeps the default
                                // 1/C.
                                string afaszam = "1";
                                string afabetu = "C";
                                if (fizetgrid.termekek[i].afa_ertek == 5)
                                {
                                    afaszam = "1";
                                    afabetu = "A";
                                }
                                if (fizetgrid.termekek[i].afa_ertek == 18)
                                {
                                    afaszam = "2";
                                    afabetu = "B";
                                }
                                if (fizetgrid.termekek[i].afa_ertek == 27)
                                {
                                    afaszam = "3";
                                    afabetu = "C";
                                }
                                if (fizetgrid.termekek[i].afa_ertek == 0)
                                {
                                    afabetu = "E";
                                    afaszam = "4";
                                }
                                // Unit and full prices are rounded half away from zero to whole
                                // units; felar is their difference per unit, negative when the
                                // modified price is lower.
                                double termekbrutto = fizetgrid.termekek[i].termekarmod;
                                double egysegbrutto = Math.Round(fizetgrid.termekek[i].termekarmod, 0, MidpointRounding.AwayFromZero);
                                double teljesbrutto = Math.Round(fizetgrid.termekek[i].teljesarmod, 0, MidpointRounding.AwayFromZero);
                                double felar = egysegbrutto - teljesbrutto;

                                felarambefolyt = felarambefolyt + (felar * fizetgrid.termekek[i].termekdarab);

                                // Relative change of the modified price against the full price, in
                                // percent to two decimals. Example: termekarmod 900 and
                                // teljesarmod 1000 give -100 × (1 − 0.9) = -10.
                                double egyseg100feletti = Math.Round(-100.0 * (1 - (termekbrutto / teljesbrutto)), 2);

                                if (kezeles == 0)
                                {
                                    tcount++;

                                    // Type 6 sends sbt lines with termeknev, Program.Subs of
                                    // kiszerelesnev with 5, the letter, a price, the quantity and
                                    // a trailing adjustment field.
                                    if (penztartipus == 6)
                                    {
                                        // With a price difference, the full price goes out with
                                        // the whole difference for the quantity, signed
                                        // explicitly. Example: felar -100 with termekdarab 2 gives
                                        // -200, and felar 50 with termekdarab 2 gives +100.
                                        if (felar != 0)
                                        {
                                            string felartoszoveg = Math.Round(felar * fizetgrid.termekek[i].termekdarab, 3).ToString();
                                            if (felar > 0)
                                            {
                                                felartoszoveg = "+" + felartoszoveg;
                                            }
                                            stringek.Add("Command=sbt" + c + c + fizetgrid.termekek[i].termeknev + c + c + Program.Subs(fizetgrid.termekek[i].kiszerelesnev, 5) + c + c + afaszoveg + c + afabetu + c + "00" + c + teljesbrutto.ToString().Replace(".", ",") + c + fizetgrid.termekek[i].termekdarab.ToString().Replace(".", ",") + c + felartoszoveg);
                                        }
                                        else
                                        {
                                            // Without a difference, the rounded unit price goes
                                            // out with an adjustment of 0.
                                            stringek.Add("Command=sbt" + c + c + fizetgrid.termekek[i].termeknev + c + c + Program.Subs(fizetgrid.termekek[i].kiszerelesnev, 5) + c + c + afaszoveg + c + afabetu + c + "00" + c + egysegbrutto.ToString().Replace(".", ",") + c + fizetgrid.termekek[i].termekdarab.ToString().Replace(".", ",") + c + "0");
                                        }
                                    }
                                    else
                                    {
                                        // Line-by-line types use the percent form only when the
                                        // percentage is whole and the unrounded price already
                                        // equals its rounded value. Example: 900 against 1000
                                        // sends full price 1000 with -10. In contrast, 333.5
                                        // against 1000 truncates to 333 but rounds to 334, so 334
                                        // goes out with 0.
                                        if (egyseg100feletti == Math.Truncate(egyseg100feletti) && Math.Truncate(fizetgrid.termekek[i].termekarmod) == egysegbrutto)
                                        {
                                            stringek.Add("Command=sbd" + c + fizetgrid.termekek[i].termeknev_teljes + c + c + c + c + afaszam + c + teljesbrutto.ToString() + c + fizetgrid.termekek[i].termekdarab.ToString().Replace(".", ",") + c + egyseg100feletti.ToString());
                                        }
                                        else
                                        {
                                            stringek.Add("Command=sbd" + c + fizetgrid.termekek[i].termeknev_teljes + c + c + c + c + afaszam + c + egysegbrutto.ToString() + c + fizetgrid.termekek[i].termekdarab.ToString().Replace(".", ",") + c + "0");
                                        }
                                    }
                                }
                                else
                                {
                                    // In type 6, negative items move to the second document with
                                    // their absolute unit price. Other types keep them in the main
                                    // document with the absolute price and a negated quantity, so
                                    // a price of -500 with quantity 2 becomes 500 with quantity
                                    // -2.
                                    if (penztartipus == 6)
                                    {
                                        tcount1p++;
                                        stringek1p.Add("Command=sbt" + c + c + fizetgrid.termekek[i].termeknev + c + c + Program.Subs(fizetgrid.termekek[i].kiszerelesnev, 5) + c + c + afaszoveg + c + afabetu + c + "00" + c + Math.Abs(egysegbrutto).ToString().Replace(".", ",") + c + fizetgrid.termekek[i].termekdarab.ToString().Replace(".", ",") + c + "0");
                                    }
                                    else
                                    {
                                        stringek.Add("Command=sbd" + c + fizetgrid.termekek[i].termeknev_teljes + c + c + c + c + afaszam + c + Math.Abs(egysegbrutto).ToString().Replace(".", ",") + c + (-1 * fizetgrid.termekek[i].termekdarab).ToString().Replace(".", ",") + c + "0");
                                    }
                                }
                                // Modifier names pass through printing.ekezettorles and are split
                                // on newlines into separate printed lines.
                                if (fizetgrid.termekek[i].fizetosmodositonevek != "")
                                {
                                    string[] modositok = printing.ekezettorles(fizetgrid.termekek[i].fizetosmodositonevek).Split('\n');
                                    if (penztartipus == 6)
                                    {
                                        string modositottt = "";
                                        for (int j = 0; j < modositok.Length && j < 4; j++)
                                        {
                                            if (j > 0)
                                            {
                                                modositottt = modositottt + "\n" + '\u0081' + "\n" + '\u0081' + Program.Subs(modositok[j], 63);
                                            }
                                            else
                                            {
                                                modositottt = modositottt + "\n" + '\u0081' + Program.Subs(modositok[j], 63);
                                            }
                                        }
                                        if (modositottt != "")
                                        {
                                            stringek.Add("Command=pft" + c + modositottt);
                                        }
                                    }
                                    else
                                    {
                                        // Other types send one pft command per modifier line, with
                                        // no limit on their count.
                                        for (int j = 0; j < modositok.Length; j++)
                                        {
                                            stringek.Add("Command=pft" + c + modositok[j]);
                                        }
                                    }
                                }
                                // Both passes add rounded unit price times quantity, so negative
                                // items lower vegosszeg by their value.
                                vegosszeg = vegosszeg + (egysegbrutto * fizetgrid.termekek[i].termekdarab);
                            }
                        }
                    }
                }
                // The courier fee becomes its own line with quantity 1 and counts toward tcount
                // and vegosszeg. Type 6 gives it unit db, note F27 and letter C; line-by-line
                // types use group 3.
                if (futardijbrutto > 0)
                {
                    tcount++;
                    string afalehuz = "F27";
                    if (penztartipus == 6)
                    {
                        stringek.Add("Command=sbt" + c + c + Program.szava("Futárdíj") + c + c + "db" + c + c + afalehuz + c + "C" + c + "00" + c + futardijbrutto.ToString().Replace(".", ",") + c + "1" + c + "0");
                    }
                    else
                    {
                        stringek.Add("Command=sbd" + c + Program.szava("Futárdíj") + c + c + c + c + "3" + c + futardijbrutto.ToString().Replace(".", ",") + c + "1" + c + "0");
                    }
                    vegosszeg = vegosszeg + futardijbrutto;
                }
                // With borravaloqr 1, tips are sold as a line here and also paid further down, so
                // the payments cover them. Each tip is converted with its arfolyam and rounded to
                // alappenzkerek decimals before summing.
                if (borravaloqr == 1)
                {
                    double borravalozott = 0;
                    for (int i = 0; i < borravalo.Count; i++)
                    {
                        borravalozott = borravalozott + Math.Round(borravalo[i].osszeg * borravalo[i].arfolyam, alappenzkerek);
                    }
                    // A zero or negative sum adds no line, but it is still added to vegosszeg. The
                    // line uses letter E in type 6 and group 4 otherwise.
                    if (borravalozott > 0)
                    {
                        tcount++;
                        if (penztartipus == 6)
                        {
                            stringek.Add("Command=sbt" + c + c + Program.szava("Borravaló") + c + c + "db" + c + c + c + "E" + c + "00" + c + borravalozott.ToString().Replace(".", ",") + c + "1" + c + "0");
                        }
                        else
                        {
                            stringek.Add("Command=sbd" + c + Program.szava("Borravaló") + c + c + c + c + "4" + c + borravalozott.ToString().Replace(".", ",") + c + "1" + c + "0");
                        }
                    }
                    vegosszeg = vegosszeg + borravalozott;
                }
                // Service entries in afalist with szervizdije 1 and a positive brutto become lines
                // named szerviznev, grouped by the same afa_ertek mapping as items. In type 6 the
                // note field reads SZ followed by the rate value, for example SZ27.
                for (int i = 0; i < afalist.Count; i++)
                {
                    if (afalist[i].szervizdije == 1)
                    {
                        string afalehuz = "1";
                        string afabetu = "C";
                        if (afalist[i].afa_ertek == 5)
                        {
                            afalehuz = "1";
                            afabetu = "A";
                        }
                        if (afalist[i].afa_ertek == 18)
                        {
                            afalehuz = "2";
                            afabetu = "B";
                        }
                        if (afalist[i].afa_ertek == 27)
                        {
                            afalehuz = "3";
                            afabetu = "C";
                        }
                        if (afalist[i].afa_ertek == 0)
                        {
                            afalehuz = "4";
                            afabetu = "E";
                        }
                        if (afalist[i].brutto > 0)
                        {
                            tcount++;
                            string afamegjegyzes = "SZ" + afalist[i].afa_ertek.ToString();
                            if (penztartipus == 6)
                            {
                                stringek.Add("Command=sbt" + c + c + szerviznev + c + c + "db" + c + c + afamegjegyzes + c + afabetu + c + "00" + c + afalist[i].brutto.ToString().Replace(".", ",") + c + "1" + c + "0");
                            }
                            else
                            {
                                stringek.Add("Command=sbd" + c + szerviznev + c + c + c + c + afalehuz + c + afalist[i].brutto.ToString().Replace(".", ",") + c + "1" + c + "0");
                            }
                            vegosszeg = vegosszeg + afalist[i].brutto;
                        }
                    }
                }
                // The rounding amount is added as given, without a line of its own, and only
                // shifts the total the payments must reach.
                vegosszeg += kerekites;//kerekítés

                // Payment amounts are rounded in place: entries with arfolyam 1 to alappenzkerek
                // decimals, others to 2 decimals.
                for (int i = 0; i < fizetoeszkozok.Count; i++)
                {
                    if (fizetoeszkozok[i].arfolyam == 1)
                    {
                        fizetoeszkozok[i].osszeg = Math.Round(fizetoeszkozok[i].osszeg, alappenzkerek);
                    }
                    else
                    {
                        fizetoeszkozok[i].osszeg = Math.Round(fizetoeszkozok[i].osszeg, 2);
                    }
                }
                // Paid value in base currency: each payment times its arfolyam, plus the tips when
                // borravaloqr is 1. Example: 20 at arfolyam 380 plus 2000 at arfolyam 1 count as
                // 9600.
                double fizetszotartalom = 0;
                for (int i = 0; i < fizetoeszkozok.Count; i++)
                {
                    fizetszotartalom = fizetszotartalom + (fizetoeszkozok[i].osszeg * fizetoeszkozok[i].arfolyam);
                }
                if (borravaloqr == 1)
                {
                    for (int i = 0; i < borravalo.Count; i++)
                    {
                        fizetszotartalom = fizetszotartalom + (borravalo[i].osszeg * borravalo[i].arfolyam);
                    }
                }
                // A shortfall is covered by adding 0.01 to the first payment until the converted
                // sum reaches vegosszeg, for at most 1000 steps, which is 10 units of that
                // currency. Example: vegosszeg 1000 and payments worth 999.97 at arfolyam 1 take
                // three steps. With an empty list and a shortfall, fizetoeszkozok[0] throws and
                // the outer catch records a failure.
                int fizetindex = 0;
                for (; fizetszotartalom < vegosszeg && fizetindex < 1000; fizetszotartalom = fizetszotartalom + (0.01 * fizetoeszkozok[0].arfolyam), fizetindex++)
                {
                    fizetoeszkozok[0].osszeg = fizetoeszkozok[0].osszeg + 0.01;
                }

                // Newline and carriage return used for header lines. Any error while building the
                // header below is swallowed, and the receipt is then sent without a pcd command.
                string ideigl = '\n'.ToString();
                string ideigl2 = '\r'.ToString();

                //Ideiglenes nyugta header
                try
                {
					// pcdb is the header template after printing.ekezetconvert. The asztal, pincer
					// and terminal placeholders are replaced with the table, username and gepid,
					// and [LF] marks line breaks. With asztal 12 the table placeholder becomes
					// Asztal:12; with an empty asztal it is removed.
					string pcdb = printing.ekezetconvert(this.pcdb);
					//itt cserélgetni
                    if (pcdb.IndexOf("!:asztal:!") != -1)
                    {
                        if (asztal == "")
                        {
                            pcdb = pcdb.Replace("!:asztal:!", "");
                        }
                        else
                        {
                            pcdb = pcdb.Replace("!:asztal:!", "Asztal:" + asztal);
                        }
                    }
					if (pcdb.IndexOf("!:pincer:!") != -1)
					{
						pcdb = pcdb.Replace("!:pincer:!", "Pincer:" + username);
					}
					if (pcdb.IndexOf("!:terminal:!") != -1)
					{
						pcdb = pcdb.Replace("!:terminal:!", "Terminal:" + gepid.ToString());
					}
					// Header lines after [LF] expansion; they decide whether the order number fits
					// and, in type 6, are prefixed one by one.
					string[] osszetetel = pcdb.Replace("[LF]", ideigl).Split('\n');
                    // Other types send the whole header as one pcd text; the order number is
                    // appended only when the header has fewer than four lines and rendelesszam is
                    // not empty.
                    if (penztartipus != 6)
                    {
						if (osszetetel.Length < 4 && rendelesszam != "")
						{
							stringek.Add("Command=pcd" + c + "T" + c + pcdb.Replace("[LF]", ideigl) + ideigl + "Rendeles szam:" + rendelesszam);
						}
						else
						{
							stringek.Add("Command=pcd" + c + "T" + c + pcdb.Replace("[LF]", ideigl));
						}
					}
                    else
                    {
                        string pcdbb = "";
                        for (int j = 0; j <= osszetetel.Length; j++)
                        {
                            if (j == osszetetel.Length)
                            {
                                if (j < 8)
                                {
                                    if (j > 0)
                                    {
                                        pcdbb = pcdbb + ideigl;
                                    }
                                    pcdbb = pcdbb + "\u008A" + ideigl2 + "Rendeles szam:" + rendelesszam;
                                }
                            }
                            else if (j < 8)
                            {
                                if (j > 0)
                                {
                                    pcdbb = pcdbb + ideigl;
                                }
                                pcdbb = pcdbb + "\u008A" + ideigl2 + osszetetel[j];
                            }
                        }
                        if (pcdbb != "")
						{
							stringek.Add("Command=pcd" + c + "T" + c + pcdbb);
						}
					}
                }
                catch { }

                //Borravaló beütése
                if (borravaloqr == 1)
                {
					// Each positive tip is sent as a pmt payment ahead of the regular payments;
					// zero or negative tips are skipped.
					if (borravalo != null && borravalo.Count > 0)
                    {
                        for (int i = 0; i < borravalo.Count; i++)
                        {
                            // borravaloforgalom is the amount actually sent; the tip object itself
                            // keeps its osszeg.
                            double borravaloforgalom = borravalo[i].osszeg;
                            if (borravaloforgalom > 0)
                            {
                                // Tips in base currency, penznem 0, are moved to a multiple of 5:
                                // a remainder below 3 rounds down, otherwise up. Example: 1236 has
                                // remainder 1, and -1236 % 5 = -1 gives 1235, while 1238 has
                                // remainder 3 and gets +2 to reach 1240.
                                if (borravalo[i].penznem == 0 && borravaloforgalom % 5 != 0)
                                {
                                    double kiegtorteg = 0;
                                    if (Math.Round(borravalo[i].osszeg, alappenzkerek) % 5 < 3)
                                    {
                                        kiegtorteg = -1 * borravalo[i].osszeg % 5;
                                    }
                                    else
                                    {
                                        kiegtorteg = 5 - (borravalo[i].osszeg % 5);
                                    }
                                    borravaloforgalom = borravaloforgalom + kiegtorteg;
                                }
                                // fizmberi is the payment number for line-by-line types and
                                // kartyabetu the payment letter for type 6: penznem 0 gives 0/P, 1
                                // or 8 give 1/N, and 3 gives 12/F0.
                                int fizmberi = 0;
                                string kartyabetu = "P";
                                if (borravalo[i].penznem == 0)
                                {
                                    fizmberi = 0;
                                    kartyabetu = "P";
                                }
                                else if (borravalo[i].penznem == 1 || borravalo[i].penznem == 8)
                                {
                                    fizmberi = 1;
                                    kartyabetu = "N";
                                }
                                else if (borravalo[i].penznem == 3)
                                {
                                    fizmberi = 12;
                                    kartyabetu = "F0";
                                }
                                else
                                {
                                    // Other payment ids are looked up in fizetoeszkoz: leadoba 1
                                    // maps to 0/P and leadoba 0 to 1/N. A two-character adoparos1
                                    // whose Program.Subs with 1 lowercases to u replaces the
                                    // letter. Without a matching row the 0/P defaults stay, and a
                                    // database error leaves through the outer catch as a failure.
                                    using (MySqlConnection conn = new MySqlConnection(Program.SelviDor.myConnectionString))
                                    {
                                        conn.Open();

                                        string sql1 = "SELECT IFNULL(leadoba, 0) as leadoba, IFNULL(adoparos1, '') as adoparos1 FROM fizetoeszkoz WHERE fizetoeszkozid = @fizetoeszkozid";
                                        using (MySqlCommand cmd1 = new MySqlCommand(sql1, conn))
                                        {
                                            cmd1.Parameters.AddWithValue("@fizetoeszkozid", borravalo[i].penznem.ToString());
                                            using (MySqlDataReader reader1 = cmd1.ExecuteReader())
                                            {
                                                while (reader1.Read())
                                                {
                                                    if (reader1["leadoba"].ToString() == "1")
                                                    {
                                                        fizmberi = 0;
                                                        kartyabetu = "P";
                                                        string adkatonleh = reader1["adoparos1"].ToString();
                                                        if (adkatonleh != "" && adkatonleh.Length == 2 && Program.Subs(adkatonleh, 1).ToLower() == "u")
                                                        {
                                                            kartyabetu = adkatonleh;
                                                        }
                                                    }
                                                    if (reader1["leadoba"].ToString() == "0")
                                                    {
                                                        fizmberi = 1;
                                                        kartyabetu = "N";
                                                        string adkatonleh = reader1["adoparos1"].ToString();
                                                        if (adkatonleh != "" && adkatonleh.Length == 2 && Program.Subs(adkatonleh, 1).ToLower() == "u")
                                                        {
                                                            kartyabetu = adkatonleh;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                                // Type 6 sends tips with arfolyam 1 with no decimals and others
                                // with two; line-by-line types always send a whole number with the
                                // payment number.
                                if (penztartipus == 6)
                                {
                                    if (borravalo[i].arfolyam == 1)
                                    {
                                        stringek.Add("Command=pmt" + c + c + c + kartyabetu + "" + c + Math.Round(borravaloforgalom, 0).ToString().Replace(".", ","));
                                    }
                                    else
                                    {
                                        stringek.Add("Command=pmt" + c + c + c + kartyabetu + "" + c + Math.Round(borravaloforgalom, 2).ToString().Replace(".", ","));
                                    }
                                }
                                else
                                {
                                    stringek.Add("Command=pmt" + c + c + c + fizmberi + "" + c + Math.Round(borravaloforgalom, 0).ToString().Replace(".", ","));
                                }
                            }
                        }
                    }
                }
                // Regular payments use the same multiple-of-5 adjustment and payment mapping as
                // the tips, applied to the amounts already rounded and topped up above.
                for (int i = 0; i < fizetoeszkozok.Count; i++)
                {
                    double fizetosszeg = fizetoeszkozok[i].osszeg;
                    // fizetosszeg is adjusted locally; the stored osszeg keeps the value set by
                    // the rounding and top-up steps.
                    if (fizetoeszkozok[i].penznem == 0 && fizetosszeg % 5 != 0)
                    {
                        double kiegyenl = 0;
                        if (System.Math.Round(fizetoeszkozok[i].osszeg, alappenzkerek) % 5 < 3)
                        {
                            kiegyenl = -1 * fizetoeszkozok[i].osszeg % 5;
                        }
                        else
                        {
                            kiegyenl = 5 - (fizetoeszkozok[i].osszeg % 5);
                        }
                        fizetosszeg = fizetosszeg + kiegyenl;
                    }

                    int fizmberi = 0;
                    string kartyabetu = "P";
                    if (fizetoeszkozok[i].penznem == 0)
                    {
                        fizmberi = 0;
                        kartyabetu = "P";
                    }
                    else if (fizetoeszkozok[i].penznem == 1 || fizetoeszkozok[i].penznem == 8)
                    {
                        fizmberi = 1;
                        kartyabetu = "N";
                    }
                    else if (fizetoeszkozok[i].penznem == 3)
                    {
                        fizmberi = 12;
                        kartyabetu = "F0";
                    }
                    else
                    {
                        // Same fizetoeszkoz lookup as for tips; a failed query ends the whole send
                        // through the outer catch.
                        using (MySqlConnection conn = new MySqlConnection(Program.SelviDor.myConnectionString))
                        {
                            conn.Open();

                            string sql1 = "SELECT IFNULL(leadoba, 0) as leadoba, IFNULL(adoparos1, '') as adoparos1 FROM fizetoeszkoz WHERE fizetoeszkozid = @fizetoeszkozid";
                            using (MySqlCommand cmd1 = new MySqlCommand(sql1, conn))
                            {
                                cmd1.Parameters.AddWithValue("@fizetoeszkozid", fizetoeszkozok[i].penznem.ToString());
                                using (MySqlDataReader reader1 = cmd1.ExecuteReader())
                                {
                                    while (reader1.Read())
                                    {
                                        if (reader1["leadoba"].ToString() == "1")
                                        {
                                            fizmberi = 0;
                                            kartyabetu = "P";
                                            string adkatonleh = reader1["adoparos1"].ToString();
                                            if (adkatonleh != "" && adkatonleh.Length == 2 && Program.Subs(adkatonleh, 1).ToLower() == "u")
                                            {
                                                kartyabetu = adkatonleh;
                                            }
                                        }
                                        if (reader1["leadoba"].ToString() == "0")
                                        {
                                            fizmberi = 1;
                                            kartyabetu = "N";
                                            string adkatonleh = reader1["adoparos1"].ToString();
                                            if (adkatonleh != "" && adkatonleh.Length == 2 && Program.Subs(adkatonleh, 1).ToLower() == "u")
                                            {
                                                kartyabetu = adkatonleh;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // With maradekkiutes 1, the last payment goes out with amount 0 while earlier
                    // ones carry their amounts; otherwise every payment carries its own amount.
                    if (maradekkiutes == 1)
                    {
                        if (penztartipus == 6)
                        {
                            if (i == fizetoeszkozok.Count - 1)
                            {
                                stringek.Add("Command=pmt" + c + c + c + kartyabetu + "" + c + "0");
                            }
                            else
                            {
                                stringek.Add("Command=pmt" + c + c + c + kartyabetu + "" + c + fizetosszeg.ToString().Replace(".", ","));
                            }
                        }
                        else
                        {
                            if (i == fizetoeszkozok.Count - 1)
                            {
                                stringek.Add("Command=pmt" + c + c + c + fizmberi + "" + c + "0");
                            }
                            else
                            {
                                stringek.Add("Command=pmt" + c + c + c + fizmberi + "" + c + fizetosszeg.ToString().Replace(".", ","));
                            }
                        }
                    }
                    else if(penztartipus == 6)
                    {
                        stringek.Add("Command=pmt" + c + c + c + kartyabetu + "" + c + fizetosszeg.ToString().Replace(".", ","));
                    }
                    else
                    {
                        stringek.Add("Command=pmt" + c + c + c + fizmberi + "" + c + fizetosszeg.ToString().Replace(".", ","));
                    }
                }

                // Both closing commands are appended after all other lines, so they end their
                // documents; the second document closes with crr and a 1 field.
                stringek.Add("Command=cfr");
                stringek1p.Add("Command=crr" + c + "1");

                if (penztartipus == 6)
                {
                    // Batched mode sends the main receipt first and the negative-line document
                    // second. Each goes as a single request, with commands joined by "%01%01". A
                    // document with no item lines is not sent at all, and none after a failed one.
                    for (int j = 0; j < 2 && siker == 0; j++)
                    {
                        // proba counts retry answers, tovabb marks success and tovabb2 a hard
                        // error; any of these, or four retries, ends the send loop for the
                        // document.
                        int proba = 0;
                        int tovabb = 0;
                        int tovabb2 = 0;
                        // Builds one request with the Command= prefix once, then every command
                        // without its prefix, joined by %01%01; commands A and B become
                        // Command=A%01%01B.
                        string cmdek = "Command=";
                        if (j == 0)
                        {
                            for (int i = 0; i < stringek.Count; i++)
                            {
                                string line = stringek[i].Replace("Command=", "");
                                if (i > 0)
                                {
                                    cmdek = cmdek + "%01%01";
                                }
                                cmdek = cmdek + line;
                            }
                        }
                        else
                        {
                            for (int i = 0; i < stringek1p.Count; i++)
                            {
                                string line = stringek1p[i].Replace("Command=", "");
                                if (i > 0)
                                {
                                    cmdek = cmdek + "%01%01";
                                }
                                cmdek = cmdek + line;
                            }
                        }
                        // When both documents have lines, the second waits priorcashwait plus 100
                        // milliseconds after the first.
                        if (j == 1 && tcount > 0 && tcount1p > 0)
                        {
                            System.Threading.Thread.Sleep(priorcashwait + 100);
                        }

                        string xmld = "";
                        // Up to four attempts, made only while no result has arrived and the
                        // current document has at least one line.
                        while (proba < 4 && tovabb == 0 && tovabb2 == 0 && ((j == 0 && tcount > 0) || (j == 1 && tcount1p > 0)))
                        {
                            xmld = penztargepkuldes(cmdek);

                            // Each response is read first as priorcashResponseAlap to get the
                            // ErrorCode alone; the fuller types are parsed afterwards by that
                            // code. A response that does not deserialize throws into the outer
                            // catch.
                            XmlSerializer serializer2 = new XmlSerializer(typeof(priorcashResponseAlap));
                            priorcashResponseAlap result2;
                            using (System.IO.TextReader reader2 = new StringReader(xmld))
                            {
                                result2 = (priorcashResponseAlap)serializer2.Deserialize(reader2);
                            }
                            if (result2.ErrorCode == "F092" || result2.ErrorCode == "F090")//busy... Send Aborted command! Not Ready.
                            {
                                // F092 and F090 wait 500 milliseconds and resend the same request.
                                // At the second such answer a celfr command goes out first; its
                                // failure is only logged and reported.
                                if (proba < 4)
                                {
                                    System.Threading.Thread.Sleep(500);
                                    proba++;
                                    if (proba == 2)
                                    {
                                        try
                                        {
                                            string xml3 = penztargepkuldes("Command=celfr");
                                        }
                                        catch (Exception e3)
                                        {
                                            priorlog("===\t" + DateTime.Now.ToString() + "\t" + e3.Message);
                                            Program.SelviDor.hiba(e3.Message + e3.StackTrace, 1);
                                        }
                                    }
                                    continue;
                                }
                            }
                            // Any code other than F000 is a failure. The full response is parsed
                            // for ErrorCode and Data where possible, and if that parse fails, the
                            // empty result still leaves the basic code in the text. The text is
                            // appended to teszt.hiba, tovabb2 ends the loop, and siker 1 keeps the
                            // second document from being sent.
                            if (result2.ErrorCode != "F000")
                            {
                                priorcashResponse result = new priorcashResponse();
                                try
                                {
                                    XmlSerializer serializer = new XmlSerializer(typeof(priorcashResponse));
                                    using (System.IO.TextReader reader = new StringReader(xmld))
                                    {
                                        result = (priorcashResponse)serializer.Deserialize(reader);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Program.SelviDor.hiba(ex.Message + ex.StackTrace, 1);
                                }
                                string hiba = result.ErrorCode + " " + result.Data;
                                teszt.ujra = 0;
                                teszt.hiba = teszt.hiba + hiba + " " + result.ErrorCode + " " + result2.ErrorCode;

                                if (teszt.ujra == 0)
                                {
                                    tovabb2 = 1;
                                    priorlog("===\t" + DateTime.Now.ToString() + "\tTOVÁBB");
                                }
                                else
                                {
                                    priorlog("===\t" + DateTime.Now.ToString() + "\tÚJRA");
                                    try
                                    {
                                        string xmld2 = penztargepkuldes("Command=celfr");
                                    }
                                    catch (Exception ex)
                                    {
                                        priorlog("===\t" + DateTime.Now.ToString() + "\t" + ex.Message);
                                        Program.SelviDor.hiba(ex.Message + ex.StackTrace, 1);
                                    }
                                }
                                siker = 1;
                            }
                            else
                            {
                                // On F000 the receipt number comes from RequestLine1.ReceiptNo,
                                // with commas turned into slashes, and the raw response goes to
                                // Program.SelviDor.hiba. When both documents are sent, the second
                                // one's number replaces the first.
                                XmlSerializer serializer = new XmlSerializer(typeof(priorcashResponse2));
                                priorcashResponse2 result2x;
                                using (System.IO.TextReader reader = new StringReader(xmld))
                                {
                                    result2x = (priorcashResponse2)serializer.Deserialize(reader);
                                }
                                nyugtaszam = result2x.Data.RequestLine1.ReceiptNo.Replace(",", "/");
                                Program.SelviDor.hiba(xmld, 1);
                                // Ends the attempts for this document; the outer loop then moves
                                // on to the second document if siker is still 0.
                                tovabb = 1;
                            }
                        }
                        // A register that stayed busy on every attempt printed nothing either.
                        if (tovabb == 0 && ((j == 0 && tcount > 0) || (j == 1 && tcount1p > 0)))
                        {
                            siker = 1;
                        }
                    }
                }
                else
                {
                    // Line-by-line types send each command as its own request and stop at the
                    // first failure.
                    int proba = 0;
                    for (int i = 0; i < stringek.Count && siker == 0; i++)
                    {
                        string xmld = penztargepkuldes(stringek[i]);

                        XmlSerializer serializer2 = new XmlSerializer(typeof(priorcashResponseAlap));
                        priorcashResponseAlap result2;
                        using (System.IO.TextReader reader2 = new StringReader(xmld))
                        {
                            result2 = (priorcashResponseAlap)serializer2.Deserialize(reader2);
                        }
                        // Only F092 is retried here, up to four times. A retry restarts the whole
                        // sequence from the first command after 500 milliseconds, so ofr and all
                        // earlier lines are sent again.
                        if (result2.ErrorCode == "F092" && proba < 4)
                        {
                            i = -1;
                            System.Threading.Thread.Sleep(500);
                            proba++;
                            continue;
                        }

                        // Any other non-F000 code stops the sequence: the message goes to
                        // teszt.hiba and fizetesvalasz.hibalista, and siker becomes 1.
                        if (result2.ErrorCode != "F000")
                        {
                            priorcashResponse result = new priorcashResponse();
                            try
                            {
                                XmlSerializer serializer = new XmlSerializer(typeof(priorcashResponse));
                                using (System.IO.TextReader reader = new StringReader(xmld))
                                {
                                    result = (priorcashResponse)serializer.Deserialize(reader);
                                }
                            }
                            catch (Exception ex)
                            {
                                Program.SelviDor.hiba(ex.Message + ex.StackTrace, 1);
                            }
                            string hiba = result.ErrorCode + " " + result.Data;
                            teszt.ujra = 0;
                            teszt.hiba = teszt.hiba + hiba + " " + result.ErrorCode + " " + result2.ErrorCode;
                            fizetesvalasz.hibalista.Add(hiba + " " + result.ErrorCode + " " + result2.ErrorCode);

                            if (teszt.ujra == 0)
                            {
                                priorlog("===\t" + DateTime.Now.ToString() + "\tTOVÁBB");
                            }
                            else
                            {
                                priorlog("===\t" + DateTime.Now.ToString() + "\tÚJRA");
                            }
                            siker = 1;
                        }
                        else if (i == 0)
                        {
                            // Only the answer to the first command supplies the receipt number,
                            // kept with its commas, unlike type 6.
                            XmlSerializer serializer = new XmlSerializer(typeof(priorcashResponse2));
                            priorcashResponse2 result2x;
                            using (System.IO.TextReader reader = new StringReader(xmld))
                            {
                                result2x = (priorcashResponse2)serializer.Deserialize(reader);
                            }
                            nyugtaszam = result2x.Data.RequestLine1.ReceiptNo;
                            Program.SelviDor.hiba(xmld, 1);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception while building or sending, such as a failed deserialization,
                // database query or empty payment list, counts as failure. The message goes to
                // fizetesvalasz.hibalista, the log and teszt.hiba, and siker becomes 1.
                fizetesvalasz.hibalista.Add("Sikertelen adóügyi nyomtatás!");
                priorlog("===\t" + DateTime.Now.ToString() + "\t" + ex.Message);
                teszt.ujra = 0;

                if (teszt.ujra == 0)
                {
                    priorlog("===\t" + DateTime.Now.ToString() + "\tTOVÁBB");
                }
                else
                {
                    priorlog("===\t" + DateTime.Now.ToString() + "\tÚJRA");
                }
                teszt.hiba = teszt.hiba + ex.Message + " ";
                siker = 1;
                Program.SelviDor.hiba(ex.Message + ex.StackTrace, 1);
            }
            // After a failure a celfr command is sent and teszt.siker is 0; an error from that
            // command is only logged and reported.
            if (siker == 1)
            {
                try
                {
                    string xmld2 = penztargepkuldes("Command=celfr");
                }
                catch (Exception ex)
                {
                    priorlog("===\t" + DateTime.Now.ToString() + "\t" + ex.Message);
                    Program.SelviDor.hiba(ex.Message + ex.StackTrace, 1);
                }
                teszt.siker = 0;
            }
            else
            {
                try
                {
                    // Without a failure an rd query is sent. This also happens when type 6 had no
                    // lines in either document, since siker then stays 0.
                    string xmld2 = penztargepkuldes("Command=rd");
                    Program.SelviDor.hiba(xmld2, 1);
                    XmlSerializer serializer = new XmlSerializer(typeof(priorcashrdresponse));
                    priorcashrdresponse result;
                    using (System.IO.TextReader reader = new StringReader(xmld2))
                    {
                        result = (priorcashrdresponse)serializer.Deserialize(reader);
                    }
                    // On F000 the ApNum is appended after a slash, the result becomes transzam and
                    // earlier hiba text is cleared. In type 6, ReceiptNo 12,345 with ApNum A1
                    // gives 12/345/A1.
                    if (result.ErrorCode == "F000")
                    {
                        nyugtaszam = nyugtaszam + "/" + result.Data.RequestLine1.ApNum;
                        teszt.siker = 1;
                        teszt.transzam = nyugtaszam;
                        teszt.hiba = "";
                    }
                    else
                    {
                        // A non-F000 rd answer keeps siker 0, appends its code to hiba and leaves
                        // transzam unset.
                        teszt.siker = 0;
                        teszt.hiba = teszt.hiba + result.ErrorCode + " ";
                    }
                }
                catch (Exception ex)
                {

                    fizetesvalasz.hibalista.Add("Sikertelen adóügyi nyomtatás!");
                    priorlog("===\t" + DateTime.Now.ToString() + "\t" + ex.Message);
                    teszt.ujra = 0;

                    if (teszt.ujra == 0)
                    {
                        priorlog("===\t" + DateTime.Now.ToString() + "\tTOVÁBB");
                    }
                    else
                    {
                        priorlog("===\t" + DateTime.Now.ToString() + "\tÚJRA");
                    }
                    // An exception from the rd query or its parsing also leaves siker 0, and the
                    // message is added to hibalista and hiba.
                    teszt.siker = 0;
                    teszt.hiba = teszt.hiba + ex.Message;
                    Program.SelviDor.hiba(ex.Message + ex.StackTrace, 1);
                }
            }

            // Returned on every path through the method; the caller reads siker, transzam and hiba
            // to decide what happened.
            return teszt;
        }
    }
}
