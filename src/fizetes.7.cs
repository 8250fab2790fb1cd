/*
 * Prints the bill for one table order. The printer row configured for the current machine (gepid)
 * decides how. Item names can first be replaced with translations, and equal lines can be merged
 * into a new grid when the pultonkent "osszevon" setting is "1". For the helyi type, the data is
 * packed into a printparameters object and drawn by printing_PrintPage through a PrintDocument.
 * For POS, nyugta250 and xpdp80, the receipt is built as one ESC/POS command string: POS and
 * nyugta250 pass it to nyomtatas, while xpdp80 only receives formatted sections through the shared
 * fizetesvalasz object. Any exception ends the method and adds a failure message to
 * fizetesvalasz.hibalista.
 */
using RJCP.IO.Ports;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using MySql.Data.MySqlClient;
using System.Drawing.Printing;
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SelviDor
{
    public partial class fizetes
    {
		/// <summary>
		/// Several inputs are changed in place rather than copied. Translated names are written
		/// into the caller's fizetgrid2 items, and the afalist items are rounded and recomputed
		/// when the VAT breakdown prints. When fizetoeszkozok is null, szamlakepcsere gets nulls
		/// instead of szamlaosszeg and van_vip_fizetes. A vanhotel of 1 produces two copies and
		/// adds a room block on ESC/POS printers. A hazhozszallitas of 1 adds the delivery block.
		/// </summary>
		public void szamlanyomtatas(long asztalrendelesid, long szamlakid, MySqlConnection DB2, ObservableCollection<afabonttype> afalist,
            termekgridtype fizetgrid2, string extraszoveg, string rsz_fizetoeszkozok, double kerekitesosszeg,
            double szervizszazalek, double borravalo, int hazhozszallitas, int aktnyelv, int vanhotel, List<fizetestype> fizetoeszkozok, double szamlaosszeg, double van_vip_fizetes)
        {
            // Every step runs inside this try, including every query, the log insert and the
            // printing itself. The caller never sees an exception, only the message added in the
            // catch at the end. Any fizetesvalasz fields assigned before a failure keep their
            // values, so a failed run can leave partly filled results behind.
            try
            {
                // Reused for every SQL text in the method; each query is assigned just before its
                // command is created.
                string lekerdezes = "";

                // ha angol vagy német akkor kicserélem a termékneveket a megfelelő nyelven
                if (aktnyelv != 1 && aktnyelv != 0)
                {
                    // One query runs per grid line, keyed by that line's rendelesid, so a long
                    // order makes as many database round trips. Only aktnyelv values other than 0
                    // and 1 reach this loop. The names written here go straight into the caller's
                    // items, and the merge step below compares them.
                    for (int i = 0; i < fizetgrid2.termekek.Count; i++)
                    {
                        // fordnev joins the product name and the packaging name. Each part falls
                        // back to its untranslated name when no non-empty szavak row exists for
                        // @nyelvid. sz11 and sz22 return the raw translations, so the reader can
                        // tell whether either lookup succeeded.
                        lekerdezes = @"select CONCAT(IFNULL(sz1.forditas, termek.nev), ' ', IFNULL(sz2.forditas, kiszerelesnev)) as fordnev, sz1.forditas as sz11, sz2.forditas as sz22
                        from rendeles
                        JOIN termek ON rendeles.termek_id = termekid
                        JOIN termek_kiszereles on ter_ki_id = termekkiszerelesid  
                        JOIN kiszereles ON kiszereles_id = kiszerelesid
                        LEFT JOIN szavak sz1 ON rendeles.termek_id = sz1.tablaid AND sz1.tablanev = 'termek' AND sz1.nyelvid = @nyelvid AND sz1.forditas != '' AND sz1.forditas is not null 
                        LEFT JOIN szavak sz2 ON kiszerelesid = sz2.tablaid AND sz2.tablanev = 'kiszereles' AND sz2.nyelvid = @nyelvid AND sz2.forditas != '' AND sz2.forditas is not null 
                        WHERE rendelesid = @rendelesid";
                        using (MySqlCommand aki1 = new MySqlCommand(lekerdezes, DB2))
                        {
                            aki1.Parameters.AddWithValue("@nyelvid", aktnyelv);
                            aki1.Parameters.AddWithValue("@rendelesid", fizetgrid2.termekek[i].rendelesid);
                            using (MySqlDataReader aki = aki1.ExecuteReader())
                            {
                                while (aki.Read())
                                {
                                    // The name is replaced only when at least one of the two parts
                                    // has a translation. A line with neither keeps its existing
                                    // termeknev_teljes instead of being rebuilt from the base
                                    // names. If the query returned several rows, the last one read
                                    // would win.
                                    if (!DBNull.Value.Equals(aki["sz11"]) || !DBNull.Value.Equals(aki["sz22"]))
                                    {
                                        fizetgrid2.termekek[i].termeknev_teljes = printing.ekezetconvert(aki["fordnev"].ToString());
                                    }
                                }
                            }
                        }
                    }
                }

                //ha azonos termékeket össze kell vonni akkor itt megvonjuka  nyomtatványt
                termekgridtype ujtermekgrid;
                // Merging builds a separate grid from scratch. Without it, ujtermekgrid is the
                // caller's fizetgrid2 object itself, so every later step reads the same item
                // objects the caller holds.
                if(pultonkent["osszevon"] == "1")
                {
                    ujtermekgrid = new termekgridtype();
                    for (int i = 0; i < fizetgrid2.termekek.Count; i++)
                    {
                        // sorszam works as a found flag: it is -1 until an earlier merged line
                        // absorbs the current item. Setting it also ends the inner search, so an
                        // item adds its quantity to at most one merged line.
                        int sorszam = -1;
                        for (int j = 0; j < ujtermekgrid.termekek.Count && sorszam == -1; j++)
                        {
                            if (ujtermekgrid.termekek[j].termekkiszerelesid == fizetgrid2.termekek[i].termekkiszerelesid && ujtermekgrid.termekek[j].termeknev_teljes == fizetgrid2.termekek[i].termeknev_teljes)// Megnézem, hogy van-e bele olyan tétel, ami ugyanazzal a termékkel lett rendelve.
                            {
                                // Menu lines never merge, because both menu_id values must be
                                // null. Example: the same product ordered twice, with quantities 2
                                // and 1 and equal modifiers, prices and VAT, becomes one line with
                                // termekdarab 3.
                                if (ujtermekgrid.termekek[j].menu_id == null && fizetgrid2.termekek[i].menu_id == null && ujtermekgrid.termekek[j].modositonevek == fizetgrid2.termekek[i].modositonevek && ujtermekgrid.termekek[j].teljesarmod == fizetgrid2.termekek[i].teljesarmod && ujtermekgrid.termekek[j].afa_ertek == fizetgrid2.termekek[i].afa_ertek && ujtermekgrid.termekek[j].termekarmod == fizetgrid2.termekek[i].termekarmod) // ha ez volt akkor ellenőrzöm, hogy ugyanazok e a módosítói és a termék fontosabb adatai (ár, áfa ...) Ha ezek is megegyeznek akkor hozzáadom a mennyiséghez a termék mennyiséget
                                {
                                    sorszam = 1;
                                    ujtermekgrid.termekek[j].termekdarab = ujtermekgrid.termekek[j].termekdarab + fizetgrid2.termekek[i].termekdarab;
                                }
                            }
                        }
                        // When no merged line matched, the item is copied field by field into a
                        // new termekgridtyp. Later quantity additions therefore change only the
                        // copy, never the caller's item. Any field not assigned below keeps
                        // whatever a new termekgridtyp starts with.
                        if (sorszam == -1)
                        {
                            termekgridtyp ujtermek = new termekgridtyp();
                            ujtermek.kedvezmenyszazalek = fizetgrid2.termekek[i].kedvezmenyszazalek;
                            ujtermek.termekkiszerelesid = fizetgrid2.termekek[i].termekkiszerelesid;
                            ujtermek.termeknev_teljes = fizetgrid2.termekek[i].termeknev_teljes;
                            ujtermek.menu_id = fizetgrid2.termekek[i].menu_id;
                            ujtermek.termekdarab = fizetgrid2.termekek[i].termekdarab;
                            ujtermek.teljesar = fizetgrid2.termekek[i].teljesar;
                            ujtermek.afa_ertek = fizetgrid2.termekek[i].afa_ertek;
                            ujtermek.termekar = fizetgrid2.termekek[i].termekar;
                            ujtermek.rendelesid = fizetgrid2.termekek[i].rendelesid;
                            ujtermek.kiszerelesnev = fizetgrid2.termekek[i].kiszerelesnev;
                            // Modifiers are copied into new modositokgridtype objects as well,
                            // five fields each, so the merged grid shares no modifier objects with
                            // fizetgrid2.
                            for (int j = 0; j < fizetgrid2.termekek[i].modositok.Count; j++)
                            {
                                modositokgridtype ujmodosito = new modositokgridtype();
                                ujmodosito.modositoid = fizetgrid2.termekek[i].modositok[j].modositoid;
                                ujmodosito.modosito_ar = fizetgrid2.termekek[i].modositok[j].modosito_ar;
                                ujmodosito.modosito_darab = fizetgrid2.termekek[i].modositok[j].modosito_darab;
                                ujmodosito.modosito_nev = fizetgrid2.termekek[i].modositok[j].modosito_nev;
                                ujmodosito.modosito_teljesar = fizetgrid2.termekek[i].modositok[j].modosito_teljesar;
                                ujtermek.modositok.Add(ujmodosito);
                            }

                            ujtermekgrid.termekek.Add(ujtermek);
                        }
                    }
                }
                else
                {
                    ujtermekgrid = fizetgrid2;
                }


                // Finds the printer assigned to this machine; only the first returned row is read
                // if several exist.
                lekerdezes = "SELECT * FROM printer_gep_szamla JOIN printer ON printer_id = printerid WHERE gep_id = @gepid";

                printertype printer = new printertype();
                using (MySqlCommand gki1 = new MySqlCommand(lekerdezes, DB2))
                {
                    gki1.Parameters.AddWithValue("@gepid", gepid);
                    using (MySqlDataReader gki = gki1.ExecuteReader())
                    {
                        // Without a configured printer, nothing is printed at all. nyomtatkep and
                        // afabontas are cleared, and the method returns before the helyszin texts
                        // are even read.
                        if (!gki.HasRows)
                        {
                            fizetesvalasz.nyomtatkep = "";
                            fizetesvalasz.afabontas = "";
                            return;
                        }
                        gki.Read();
                        // A NULL karakterszam or tipus makes Convert throw, which the outer catch
                        // reports as a failed print. eleje_sor_szam, vege_sor_szam and margo fall
                        // back to 0 and printernev to "" when NULL.
                        printer.karakterszam = Convert.ToInt32(gki["karakterszam"]);
                        if (DBNull.Value.Equals(gki["eleje_sor_szam"]))
                            printer.eleje_sor_szam = 0;
                        else
                            printer.eleje_sor_szam = Convert.ToInt32(gki["eleje_sor_szam"]);
                        if (DBNull.Value.Equals(gki["vege_sor_szam"]))
                            printer.vege_sor_szam = 0;
                        else
                            printer.vege_sor_szam = Convert.ToInt32(gki["vege_sor_szam"]);
                        printer.tipus = Convert.ToInt32(gki["tipus"]);
                        if (DBNull.Value.Equals(gki["margo"]))
                            printer.margo = 0;
                        else
                            printer.margo = Convert.ToInt32(gki["margo"]);
                        if (DBNull.Value.Equals(gki["printernev"]))
                            printer.printernev = "";
                        else
                            printer.printernev = gki["printernev"].ToString();
                        // Only the xpdp80 type reports its line width and its leading and trailing
                        // blank-line counts back through fizetesvalasz. Every other type gets
                        // nyomtatkep and afabontas set to empty strings here.
                        if (printer.tipus != Convert.ToInt32(printertipetype.xpdp80))
                        {
                            fizetesvalasz.nyomtatkep = "";
                            fizetesvalasz.afabontas = "";
                        }
                        else
                        {
                            fizetesvalasz.karakterszam = printer.karakterszam;
                            fizetesvalasz.eleje_sor_szam = printer.eleje_sor_szam;
                            fizetesvalasz.vege_sor_szam = printer.vege_sor_szam;
                        }
                        if (printer.tipus == Convert.ToInt32(printertipetype.POS))
                        {
                            // The ip column may hold "host:port". Without a colon the whole value
                            // is the host and port 9100 is used. Only the first two
                            // colon-separated parts are read. A non-numeric port makes Int32.Parse
                            // throw into the outer catch.
                            string[] ipport = gki["ip"].ToString().Split(':');
                            if (ipport.Length == 1)
                            {
                                printer.ip = ipport[0];
                                printer.port = 9100;
                            }
                            else
                            {
                                printer.ip = ipport[0];
                                printer.port = Int32.Parse(ipport[1]);
                            }

                        }
                        else if (printer.tipus == Convert.ToInt32(printertipetype.nyugta250))
                        {
                            // nyugta250 keeps the ip column unsplit. Types other than POS and
                            // nyugta250 leave ip and port unset.
                            printer.ip = gki["ip"].ToString();
                        }
                    }
                }

                string karakter = ((char)27).ToString() + ((char)116).ToString() + ((char)18).ToString();// Ez állítja be, hogy mivel fog nyomtatni az epson vajon
                string nvlogo = ((char)28).ToString() + "p" + ((char)1).ToString() + ((char)0).ToString();
                // These are ESC/POS sequences built from character codes. Sequences sharing a
                // command prefix replace one another's setting: the ESC ! trio betumeretes,
                // betumeretolegkicsi and betumeretreset; the ESC a trio mozgatasbalra,
                // mozgatasjobbra and mozgatasalulra; and the GS ! pair ugrasbalra and ugrasjobbra.
                // Sending one member undoes an earlier one.
                string betumeretes = ((char)27).ToString() + ((char)33).ToString() + ((char)8).ToString();
                string betumeretolegkicsi = ((char)27).ToString() + ((char)33).ToString() + ((char)64).ToString();
                string betumeretreset = ((char)27).ToString() + ((char)33).ToString() + ((char)((char)0)).ToString();
                string alj = ((char)27).ToString() + "@" + ((char)27).ToString() + "t" + ((char)((char)2)).ToString(); // ez pedig minden új nyomtatásnál az alapértelmezett betűképet állítja be
                string mozgatasbalra = ((char)27).ToString() + "a" + ((char)((char)0)).ToString();
                string mozgatasjobbra = ((char)27).ToString() + "a" + ((char)((char)1)).ToString();
                string mozgatasalulra = ((char)27).ToString() + "a" + ((char)((char)2)).ToString();
                // lezaras is a GS V command. It is appended once, as the very last part of the
                // ESC/POS text.
                string lezaras = ((char)29).ToString() + "V" + ((char)((char)1)).ToString();
                string ugrasbalra = ((char)29).ToString() + "!" + ((char)((char)0)).ToString();
                string ugrasjobbra = ((char)29).ToString() + "!" + ((char)((char)17)).ToString();
                string fiscat2m = ((char)29).ToString() + "k" + ((char)((char)2)).ToString();
                // A full-width rule: karakterszam dashes followed by a newline, e.g. 48 dashes on
                // a 48-column printer. It separates every block of the receipt.
                string vonalkodkarakter = "";
                for (int i = 0; i < printer.karakterszam; i++)
                {
                    vonalkodkarakter = vonalkodkarakter + "-";
                }
                vonalkodkarakter = vonalkodkarakter + "\n";
                // Column stops are fractions of the line width, truncated toward zero. For
                // karakterszam 48 they come to tal1 = 10, tal2 = 21, tal3 = 27 and tal4 = 14. The
                // item table uses tal1 and tal2; the VAT table uses tal3 and tal4.
                int tal1 = (int)(0.22 * printer.karakterszam);
                int tal2 = (int)(0.453 * printer.karakterszam);
                int tal3 = (int)(0.58 * printer.karakterszam);
                int tal4 = (int)(0.31 * printer.karakterszam);

                string fejlec = "";
                string fejlec2 = "";
                string szamlainfo = "";
                string lablec = "";
                // Used only when the helyszin row is missing. It has no third line, so the local
                // path leaves forintkiemel and eurokiemel at their defaults.
                string[] szamlarendez = new string[] { "2222", "16,16,16,16" };

                string logo = "";


                string szoveg;
                // Every ESC/POS receipt starts with the karakter sequence, followed by
                // eleje_sor_szam empty lines.
                szoveg = karakter;
                for (int i = 0; i < printer.eleje_sor_szam; i++)
                {
                    szoveg = szoveg + "\n";
                }

                // IFNULL turns missing texts into "", so later tests against "" decide which
                // sections print at all. logo is read without IFNULL and is checked separately
                // below.
                lekerdezes = "SELECT logo,  IFNULL(fejlec, '') as fejlec,  IFNULL(fejlec2, '') as fejlec2,  IFNULL(lablec, '') as lablec,  IFNULL(szamlainfo, '') as szamlainfo,  IFNULL(szamlarendez, '') as szamlarendez  FROM helyszin WHERE helyszinid = @helyszinid";
                using (MySqlCommand aka1 = new MySqlCommand(lekerdezes, DB2))
                {
                    aka1.Parameters.AddWithValue("@helyszinid", helyszinid);
                    using (MySqlDataReader aka = aka1.ExecuteReader())
                    {
                        if (aka.HasRows)
                        {
                            aka.Read();
                            // Any error while reading logo is ignored, and logo stays "".
                            try
                            {
                                if (DBNull.Value.Equals(aka["logo"]) || aka["logo"].ToString() == "")
                                {
                                    logo = "";
                                }
                                else
                                {
                                    logo = aka["logo"].ToString();
                                }
                            }
                            catch
                            {
                            }

                            fejlec = aka["fejlec"].ToString();
                            fejlec2 = aka["fejlec2"].ToString();
                            szamlainfo = aka["szamlainfo"].ToString();
                            lablec = aka["lablec"].ToString();
                            // The layout string is split into lines. An empty first line reads
                            // as "0000", no alignment, for the single-character index reads below.
                            szamlarendez = aka["szamlarendez"].ToString().Split('\n');
                            // Wherever the matching section text is non-empty, the first layout
                            // line needs at least four characters, because positions [0][0] to
                            // [0][3] are indexed without length checks. A shorter line throws, and
                            // the outer catch reports the bill as failed.
                            if (szamlarendez[0] == "") szamlarendez[0] = "0000";

                            // All four texts go through szamlakepcsere with the same arguments.
                            // The null check on fizetoeszkozok only decides whether szamlaosszeg
                            // and van_vip_fizetes are passed or replaced by null.
                            if (fizetoeszkozok == null)
                            {
                                fejlec = szamlakepcsere(fejlec,
                                    asztalnev, null, szamlakid, asztalrendelesid, null, null, aktnyelv);
                                fejlec2 = szamlakepcsere(fejlec2,
                                    asztalnev, null, szamlakid, asztalrendelesid, null, null, aktnyelv);
                                szamlainfo = szamlakepcsere(szamlainfo,
                                    asztalnev, null, szamlakid, asztalrendelesid, null, null, aktnyelv);
                                lablec = szamlakepcsere(lablec,
                                    asztalnev, null, szamlakid, asztalrendelesid, null, null, aktnyelv);
                            }
                            else
                            {
                                fejlec = szamlakepcsere(fejlec,
                                    asztalnev, null, szamlakid, asztalrendelesid, szamlaosszeg, van_vip_fizetes, aktnyelv);
                                fejlec2 = szamlakepcsere(fejlec2,
                                    asztalnev, null, szamlakid, asztalrendelesid, szamlaosszeg, van_vip_fizetes, aktnyelv);
                                szamlainfo = szamlakepcsere(szamlainfo,
                                    asztalnev, null, szamlakid, asztalrendelesid, szamlaosszeg, van_vip_fizetes, aktnyelv);
                                lablec = szamlakepcsere(lablec,
                                    asztalnev, null, szamlakid, asztalrendelesid, szamlaosszeg, van_vip_fizetes, aktnyelv);
                            }
                        }
                        aka.Close();
                    }
                }

                // The helyi type draws the bill through System.Drawing printing. It does not use
                // the ESC/POS text built below.
                if (printer.tipus == Convert.ToInt32(printertipetype.helyi))
                {

                    PrintDocument ujnyomtatas = new PrintDocument();
                    int donevan = 0;

                    // The first installed printer whose name contains the configured name,
                    // ignoring case, is chosen. If none matches, or no name is set, the system
                    // default printer is used.
                    foreach (string printerName in PrinterSettings.InstalledPrinters)
                    {
                        if (printer.printernev != "" && printerName.ToLower().IndexOf(printer.printernev.ToLower(), StringComparison.Ordinal) != -1 && donevan == 0)
                        {
                            ujnyomtatas.PrinterSettings.PrinterName = printerName;
                            donevan = 1;
                        }
                    }

                    // printing_PrintPage receives only this object and the page event arguments,
                    // so everything it prints must be copied into ujparam here.
                    printparameters ujparam = new printparameters();
                    ujparam.szamlaosszeg = szamlaosszeg;
                    ujparam.asztalrendelesid = asztalrendelesid;
                    ujparam.fejlec = fejlec;
                    ujparam.fejlec2 = fejlec2;
                    ujparam.lablec = lablec;
                    ujparam.logo = logo;
                    ujparam.vanhotel = vanhotel;
                    ujparam.hazhozszallitas = hazhozszallitas;
                    ujparam.borravalo = borravalo;
                    ujparam.fizetoeszkozok = rsz_fizetoeszkozok;
                    ujparam.szamlainfo = szamlainfo;
                    ujparam.kerekiteszosszeg = kerekitesosszeg;

                    // Layout characters '2' and '3' become the values 2 and 3. Any other
                    // character, or an empty section text, leaves the field at its printparameters
                    // default. Example: with fejlec and fejlec2 both set, "2300" gives
                    // fejlecrendez 2 and fejlec2rendez 3.
                    if (fejlec != "")
                    {
                        if (szamlarendez[0][0] == '2')
                            ujparam.fejlecrendez = 2;
                        else if (szamlarendez[0][0] == '3')
                            ujparam.fejlecrendez = 3;
                    }
                    if (fejlec2 != "")
                    {
                        if (szamlarendez[0][1] == '2')
                            ujparam.fejlec2rendez = 2;
                        else if (szamlarendez[0][1] == '3')
                            ujparam.fejlec2rendez = 3;
                    }
                    if (szamlainfo != "")
                    {
                        if (szamlarendez[0][2] == '2')
                            ujparam.szamlainforendez = 2;
                        else if (szamlarendez[0][2] == '3')
                            ujparam.szamlainforendez = 3;
                    }
                    if (lablec != "")
                    {
                        if (szamlarendez[0][3] == '2')
                            ujparam.lablecrendez = 2;
                        else if (szamlarendez[0][3] == '3')
                            ujparam.lablecrendez = 3;
                    }
                    // fiscat starts empty, so the page handler gets "" whenever the QR branch
                    // below is skipped.
                    ujparam.fiscat = ""; 

                    // With borravaloqr set to 1, the tip goes to getfiscatstring as one
                    // fizetestype with arfolyam 1, penznem 0 and osszeg borravalo. Otherwise an
                    // empty list is passed. Settings fields decide whether this runs at all.
                    if (qrkodnyom == 1 && viptipus != 1)
                    {
                        string str1 = "";
                        if (borravaloqr == 1)
                        {
                            List<fizetestype> fizetesek = new List<fizetestype>();
                            fizetestype fizetesvalamelyikbe = new fizetestype();
                            fizetesvalamelyikbe.arfolyam = 1;
                            fizetesvalamelyikbe.penznem = 0;
                            fizetesvalamelyikbe.osszeg = borravalo;
                            fizetesek.Add(fizetesvalamelyikbe);
                            str1 = getfiscatstring(ujtermekgrid, fizetoeszkozok, fizetesek, DB2, 0, szamlakid, szervizszazalek, 0);
                        }
                        else
                        {
                            str1 = getfiscatstring(ujtermekgrid, fizetoeszkozok, new List<fizetestype>(), DB2, 0, szamlakid, szervizszazalek, 0);
                        }
                        ujparam.fiscat = str1;
                    }

                    ujparam.margo = printer.margo;
                    ujparam.eleje_sor_szam = printer.eleje_sor_szam;
                    ujparam.vege_sor_szam = printer.vege_sor_szam;
                    ujparam.aktnyelv = aktnyelv;
                    ujparam.fizetgrid = ujtermekgrid;
                    ujparam.afalist = afalist;
                    ujparam.extraszoveg = extraszoveg;
                    ujparam.szervizszazalek = szervizszazalek;

                    // The optional third layout line is a comma-separated list. A "1" in its first
                    // entry sets forintkiemel to 2, and a "1" in its second sets eurokiemel to 2.
                    // Example: "1,0" sets only forintkiemel.
                    if (szamlarendez.Length >= 3)
                    {
                        string[] array = szamlarendez[2].Split(',');
                        if (array.Length > 0 && array[0] == "1")
                        {
                            ujparam.forintkiemel = 2;
                        }
                        if (array.Length > 1 && array[1] == "1")
                        {
                            ujparam.eurokiemel = 2;
                        }
                    }

                    // The handler closes over ujparam, so both Print calls below render exactly
                    // the same data.
                    ujnyomtatas.PrintPage += (sender, args) =>
                    {
                        printing_PrintPage(ujparam, args);
                    };


                    // StandardPrintController sends the job without the progress dialog that
                    // PrintDocument shows by default.
                    ujnyomtatas.PrintController = new StandardPrintController();
                    ujnyomtatas.Print();
                    // A hotel bill is printed a second time from the same document and the same
                    // parameters.
                    if (vanhotel == 1)
                    {
                        ujnyomtatas.Print();
                    }
                }
                else if (printer.tipus == Convert.ToInt32(printertipetype.POS) || printer.tipus == Convert.ToInt32(printertipetype.nyugta250) || printer.tipus == Convert.ToInt32(printertipetype.xpdp80))
                {

                    double futardij = 0;
                    // The delivery block prints only for delivery orders whose join finds both the
                    // address and the customer. If either is missing, the query returns no row and
                    // nothing is added.
                    if (hazhozszallitas == 1)
                    {
                        // The address and customer are inner joins, so both must exist. The
                        // payment-method and courier joins are LEFT, so futarnev and hosszunev may
                        // be NULL and are tested below. The phone is telefonszam2, or "" when
                        // NULL, followed by telefonszam.
                        lekerdezes = @"select hazhoz_ugyfel.nev as ugyfelnev, CONCAT(IFNULL(telefonszam2, ''),  telefonszam) as telefonszam , hazhoz_cimek.varos as varos , utca, hazszam, hazhoz_cimek.emelet, ajto, kapucsengo, futarnev, asztalrendelesid, asztal_rendeles_megjegyzes, elonyugta_penznem, hosszunev, megjegyzesszamla, IFNULL(hazhoz_futardij, 0) as hazhoz_futardij
                            FROM asztal_rendeles  ar
                            JOIN hazhoz_cimek ON hazhozcim_id = cimekid
                            JOIN hazhoz_ugyfel ON hazhoz_ugyfel.ugyfelid = ugyfel_id
                            LEFT JOIN fizetoeszkoz ON fizetoeszkozid = elonyugta_penznem                            
                            LEFT JOIN hazhoz_futar ON hazhozfutar_id = futarid
                            WHERE asztalrendelesid = @asztalrendelesid";
                        using (MySqlCommand hki1 = new MySqlCommand(lekerdezes, DB2))
                        {
                            hki1.Parameters.AddWithValue("@asztalrendelesid", asztalrendelesid);
                            using (MySqlDataReader hki = hki1.ExecuteReader())
                            {
                                if (hki.HasRows)
                                {
                                    hki.Read();
                                    futardij = Math.Round(Convert.ToDouble(hki["hazhoz_futardij"]), alappenzkerek);
                                    // The customer name prints in the betumeretes style, left
                                    // aligned, and the style is reset at the end of the line.
                                    szoveg = szoveg + mozgatasbalra + betumeretes +
                                    printing.ekezetconvert(hki["ugyfelnev"].ToString()) + "\n" + betumeretreset;
                                    // The address starts as varos, utca and hazszam. The labelled
                                    // emelet, ajto and kapucsengo parts are appended only when
                                    // non-NULL and non-empty. The whole address is then wrapped by
                                    // darabolas at the printer width, one piece per line.
                                    string vevocim = printing.ekezetconvert(hki["varos"].ToString() + " " + hki["utca"].ToString()
                                        + " " + hki["hazszam"].ToString());
                                    if (!DBNull.Value.Equals(hki["emelet"]) && hki["emelet"].ToString() != "")
                                    {
                                        vevocim = vevocim + " " + Program.szava("Emelet:") + printing.ekezetconvert(hki["emelet"].ToString());
                                    }
                                    if (!DBNull.Value.Equals(hki["ajto"]) && hki["ajto"].ToString() != "")
                                    {
                                        vevocim = vevocim + " " + Program.szava("Ajtó:") + printing.ekezetconvert(hki["ajto"].ToString());
                                    }
                                    if (!DBNull.Value.Equals(hki["kapucsengo"]) && hki["kapucsengo"].ToString() != "")
                                    {
                                        vevocim = vevocim + " " + Program.szava("Kapucsengő:") + printing.ekezetconvert(hki["kapucsengo"].ToString());
                                    }
                                    string[] vevocimdarabolt = darabolas(vevocim, printer.karakterszam);
                                    for (int i = 0; i < vevocimdarabolt.Length; i++)
                                    {
                                        szoveg = szoveg + vevocimdarabolt[i] + "\n";
                                    }
                                    szoveg = szoveg + printing.ekezetconvert(hki["telefonszam"].ToString()) + "\n";

                                    string futar_hozzavalo = "";

                                    //futár
                                    if (!DBNull.Value.Equals(hki["futarnev"]) && hki["futarnev"].ToString() != "")
                                    {
                                        futar_hozzavalo = Program.szava("Futár:") + " " + printing.ekezetconvert(hki["futarnev"].ToString());
                                    }
                                    // hosszunev goes on the courier line when both fit in
                                    // karakterszam - 2 columns, padded so it ends at the right
                                    // edge. Example: at width 48, a 12-character courier text and
                                    // a 10-character hosszunev get 26 spaces between them. The
                                    // padding counts visible characters only, not the style codes
                                    // around hosszunev.
                                    if (!DBNull.Value.Equals(hki["hosszunev"]))
                                    {
                                        string hosszunev = printing.ekezetconvert(hki["hosszunev"].ToString());
                                        if ((futar_hozzavalo.Length + hosszunev.Length) > printer.karakterszam - 2)
                                        {
                                            futar_hozzavalo = futar_hozzavalo + "\n" + betumeretes + hosszunev + betumeretreset;
                                        }
                                        else
                                        {
                                            int futarhossz = futar_hozzavalo.Length;
                                            for (int i = 0; i < (printer.karakterszam - futarhossz - hosszunev.Length); i++)
                                            {
                                                futar_hozzavalo = futar_hozzavalo + " ";
                                            }
                                            futar_hozzavalo = futar_hozzavalo + betumeretes + hosszunev + betumeretreset;
                                        }
                                    }


                                    // The newline is added even when futar_hozzavalo is empty,
                                    // which leaves a blank line on the receipt.
                                    szoveg = szoveg + futar_hozzavalo + "\n";

                                    // The two order notes, megjegyzesszamla first and then
                                    // asztal_rendeles_megjegyzes, are each wrapped to full width
                                    // when present.
                                    if (!DBNull.Value.Equals(hki["megjegyzesszamla"]) && hki["megjegyzesszamla"].ToString() != "")
                                    {
                                        vevocimdarabolt = darabolas(printing.ekezetconvert(hki["megjegyzesszamla"].ToString()), printer.karakterszam);
                                        for (int i = 0; i < vevocimdarabolt.Length; i++)
                                        {
                                            szoveg = szoveg + vevocimdarabolt[i] + "\n";
                                        }
                                    }
                                    if (!DBNull.Value.Equals(hki["asztal_rendeles_megjegyzes"]) && hki["asztal_rendeles_megjegyzes"].ToString() != "")
                                    {
                                        vevocimdarabolt = darabolas(printing.ekezetconvert(hki["asztal_rendeles_megjegyzes"].ToString()), printer.karakterszam);
                                        for (int i = 0; i < vevocimdarabolt.Length; i++)
                                        {
                                            szoveg = szoveg + vevocimdarabolt[i] + "\n";
                                        }
                                    }

                                    // The delivery block closes with a style reset and a
                                    // full-width rule.
                                    szoveg = szoveg + betumeretreset + vonalkodkarakter;
                                }
                            }
                        }
                    }

                    // For hotel bills, the guest and room print only when the query finds a row
                    // with both columns non-NULL. An empty string in either also skips the block.
                    if (vanhotel == 1)
                    {
                        lekerdezes = @"select roomnumber, roomguest
                            FROM asztal_rendeles  ar
                            JOIN rendeles_szamlak ON sz_asztal_rendeles_id = asztalrendelesid
                            WHERE asztalrendelesid = @asztalrendelesid AND roomnumber IS NOT NULL AND roomguest IS NOT NULL ";
                        using (MySqlCommand hzk1 = new MySqlCommand(lekerdezes, DB2))
                        {
                            hzk1.Parameters.AddWithValue("@asztalrendelesid", asztalrendelesid);
                            using (MySqlDataReader hzk = hzk1.ExecuteReader())
                            {
                                if (hzk.HasRows)
                                {
                                    hzk.Read();
                                    string roomnumber = hzk["roomnumber"].ToString();
                                    string roomguest = hzk["roomguest"].ToString();

                                    if (roomnumber != "" && roomguest != "")
                                    {
                                        szoveg = szoveg + mozgatasbalra + "Vendég: " + betumeretes;
                                        // The width is karakterszam - 8 because "Vendég: " takes 8
                                        // columns. Continuation lines get 8 spaces so they line up
                                        // under the first piece. The room number below does the
                                        // same with 7 for "Szoba: ".
                                        string[] roomguestdarabolt = darabolas(roomguest, printer.karakterszam - 8);
                                        for (int i = 0; i < roomguestdarabolt.Length; i++)
                                        {
                                            if (i > 0)
                                            {
                                                szoveg = szoveg + ("        ");
                                            }
                                            szoveg = szoveg + roomguestdarabolt[i] + "\n";
                                        }

                                        szoveg = szoveg + betumeretreset + mozgatasbalra + "Szoba: " + betumeretes;
                                        string[] roomnumberdarabolt = darabolas(roomnumber, printer.karakterszam - 7);
                                        for (int i = 0; i < roomnumberdarabolt.Length; i++)
                                        {
                                            if (i > 0)
                                            {
                                                szoveg = szoveg + ("       ");
                                            }
                                            szoveg = szoveg + roomnumberdarabolt[i] + "\n";
                                        }


                                        szoveg = szoveg + betumeretreset + vonalkodkarakter;
                                    }
                                }
                            }
                        }
                    }

                    // The alignment comes from layout character [0][0]: '2' sends mozgatasjobbra,
                    // '3' sends mozgatasalulra, and anything else sends mozgatasbalra.
                    // fizetesvalasz.fejlec receives the text after szamlavisszavezerlotorles. The
                    // receipt gets the unchanged text.
                    if (fejlec != "")
                    {
                        string koztes1 = "";
                        if (szamlarendez[0].Length == 0)
                            koztes1 = koztes1 + mozgatasbalra;
                        else if (szamlarendez[0][0] == '2')
                            koztes1 = koztes1 + mozgatasjobbra;
                        else if (szamlarendez[0][0] == '3')
                            koztes1 = koztes1 + mozgatasalulra;
                        else
                            koztes1 = koztes1 + mozgatasbalra;

                        koztes1 = koztes1 + htmlfeldolgoz(fejlec, printer.karakterszam);
                        fizetesvalasz.fejlec = szamlavisszavezerlotorles(koztes1);
                        szoveg = szoveg + koztes1;

                    }
                    // nvlogo is sent on every ESC/POS receipt between the two header texts, framed
                    // by mozgatasjobbra and mozgatasbalra. The helyszin logo column feeds only the
                    // helyi path.
                    szoveg = szoveg + mozgatasjobbra + nvlogo + mozgatasbalra;
                    // fejlec2 follows the same pattern as fejlec, using layout character [0][1]
                    // and storing the result in fizetesvalasz.fejlec2.
                    if (fejlec2 != "")
                    {
                        string koztes2 = "";
                        if (szamlarendez[0].Length == 0)
                            koztes2 = koztes2 + mozgatasbalra;
                        else if (szamlarendez[0][1] == '2')
                            koztes2 = koztes2 + mozgatasjobbra;
                        else if (szamlarendez[0][1] == '3')
                            koztes2 = koztes2 + mozgatasalulra;
                        else
                            koztes2 = koztes2 + mozgatasbalra;

                        koztes2 = koztes2 + htmlfeldolgoz(fejlec2, printer.karakterszam);
                        fizetesvalasz.fejlec2 = szamlavisszavezerlotorles(koztes2);
                        szoveg = szoveg + koztes2;
                    }

                    szoveg = szoveg + mozgatasbalra;



                    string tartalom;
                    // Each heading label comes from Program.szava, and aktnyelv is passed only
                    // when it is not 0. "Tétel" is padded to tal1, "Menny." to tal2 + 1, and
                    // "Összeg" ends at karakterszam. A label already past its column gets no
                    // padding, so the row can overrun.
                    if (aktnyelv == 0)
                    {
                        tartalom = Program.szava("Tétel");
                    }
                    else
                    {
                        tartalom = Program.szava("Tétel", aktnyelv);
                    }
                    for (int i = tartalom.Length; i < tal1; i++)
                    {
                        tartalom = tartalom + " ";
                    }
                    if (aktnyelv == 0)
                    {
                        tartalom = tartalom + Program.szava("Menny.");
                    }
                    else
                    {
                        tartalom = tartalom + Program.szava("Menny.", aktnyelv);
                    }
                    for (int i = tartalom.Length; i < tal2 + 1; i++)
                    {
                        tartalom = tartalom + " ";
                    }
                    if (aktnyelv == 0)
                    {
                        tartalom = tartalom + Program.szava("Ár");
                    }
                    else
                    {
                        tartalom = tartalom + Program.szava("Ár", aktnyelv);
                    }
                    string jobb = " ";
                    if (aktnyelv == 0)
                    {
                        jobb = Program.szava("Összeg");
                    }
                    else
                    {
                        jobb = Program.szava("Összeg", aktnyelv);
                    }
                    for (int i = tartalom.Length + jobb.Length; i < printer.karakterszam; i++)
                    {
                        tartalom = tartalom + " ";
                    }
                    // The heading row prints in the betumeretes style, followed by a reset and a
                    // rule.
                    szoveg = szoveg + betumeretes + tartalom + jobb + betumeretreset + "\n" + vonalkodkarakter;
                    // tetelek is the running item total, later reduced by kedvezmeny and raised by
                    // the service charge. nevekhozza collects only the item lines, apart from
                    // szoveg, so xpdp80 can receive them on their own.
                    double tetelek = 0;
                    double kedvezmeny = 0;
                    double nincsossze = 0;
                    string nevekhozza = "";
                    for (int i = 0; i < ujtermekgrid.termekek.Count; i++)
                    {
                        // A line enters the receipt when it belongs to a menu, when nullaforintos
                        // is 1, or when termekarmod is not 0. A plain line with termekarmod 0 is
                        // therefore left out unless nullaforintos is 1.
                        if (ujtermekgrid.termekek[i].menu_id != null || nullaforintos == 1 || ujtermekgrid.termekek[i].termekarmod != 0)
                        {
                            // Only standalone lines and menu heads, whose menu_id equals their own
                            // rendelesid, add to the totals. Menu components are listed but never
                            // counted. Example: teljesarmod 1000, termekarmod 900 and termekdarab
                            // 2 add 2000 to tetelek and 200 to kedvezmeny. With szervizszazalek
                            // 10, they also add 180 to nincsossze.
                            if (ujtermekgrid.termekek[i].menu_id == null || ujtermekgrid.termekek[i].menu_id == ujtermekgrid.termekek[i].rendelesid)
                            {
                                tetelek = tetelek + Math.Round(ujtermekgrid.termekek[i].teljesarmod * ujtermekgrid.termekek[i].termekdarab, alappenzkerek, MidpointRounding.AwayFromZero);
                                kedvezmeny = kedvezmeny + Math.Round(ujtermekgrid.termekek[i].teljesarmod * ujtermekgrid.termekek[i].termekdarab, alappenzkerek, MidpointRounding.AwayFromZero)
                                    - Math.Round(ujtermekgrid.termekek[i].termekarmod * ujtermekgrid.termekek[i].termekdarab, alappenzkerek, MidpointRounding.AwayFromZero);
                                if(ujtermekgrid.termekek[i].termekarmod > 0)
                                {
                                    // The service base is rounded to whole units, since no digit
                                    // count is given, and only lines with a positive termekarmod
                                    // contribute. The sum is rounded to alappenzkerek digits when
                                    // the service line is printed.
                                    nincsossze = nincsossze + Math.Round(ujtermekgrid.termekek[i].termekarmod * ujtermekgrid.termekek[i].termekdarab, MidpointRounding.AwayFromZero) * szervizszazalek / 100;
                                }
                            }
                            if (ujtermekgrid.termekek[i].menu_id == null || ujtermekgrid.termekek[i].menu_id == ujtermekgrid.termekek[i].rendelesid)
                            {
                                // A standalone line or menu head prints its name at full width. A
                                // menu component is wrapped to karakterszam - 3 columns and
                                // indented by three spaces.
                                tartalom = ujtermekgrid.termekek[i].termeknev_teljes;
                                string[] szovegdarabolt1 = darabolas(tartalom, printer.karakterszam);
                                for (int j = 0; j < szovegdarabolt1.Length; j++)
                                {
                                    nevekhozza = nevekhozza + szovegdarabolt1[j] + "\n";
                                }
                            }
                            else
                            {
                                tartalom = ujtermekgrid.termekek[i].termeknev_teljes;
                                string[] szovegdarabolt1 = darabolas(tartalom, printer.karakterszam - 3);
                                for (int j = 0; j < szovegdarabolt1.Length; j++)
                                {
                                    nevekhozza = nevekhozza + "   " + szovegdarabolt1[j] + "\n";
                                }
                            }


                            // The quantity or price line starts with tal1 spaces, so the quantity
                            // lines up under the "Menny." heading.
                            tartalom = "";
                            for (int j = 0; j < tal1; j++)
                            {
                                tartalom = tartalom + " ";
                            }
                            if (ujtermekgrid.termekek[i].menu_id == null || ujtermekgrid.termekek[i].menu_id == ujtermekgrid.termekek[i].rendelesid)
                            {
                                // After the quantity, a negative unit price is padded one column
                                // less, so its minus sign sits left of where positive digits
                                // start. The unit price is rounded to alappenzkerek + 2 decimals
                                // and the line total to alappenzkerek. Both are followed by
                                // alappenznem, and the total ends at the right edge.
                                tartalom = tartalom + ujtermekgrid.termekek[i].darab;
                                string jobbarszoveg;
                                if (ujtermekgrid.termekek[i].teljesarmod >= 0)
                                {
                                    for (int j = tartalom.Length; j < tal2 + 1; j++)
                                    {
                                        tartalom = tartalom + " ";
                                    }
                                }
                                else
                                {
                                    for (int j = tartalom.Length; j < tal2; j++)
                                    {
                                        tartalom = tartalom + " ";
                                    }
                                }
                                tartalom = tartalom + Math.Round(ujtermekgrid.termekek[i].teljesarmod, alappenzkerek + 2, MidpointRounding.AwayFromZero).ToString() + alappenznem;
                                jobbarszoveg = Math.Round(ujtermekgrid.termekek[i].teljesarmod * ujtermekgrid.termekek[i].termekdarab, alappenzkerek, MidpointRounding.AwayFromZero) + alappenznem;
                                for (int j = tartalom.Length + jobbarszoveg.Length; j < printer.karakterszam; j++)
                                {
                                    tartalom = tartalom + " ";
                                }
                                nevekhozza = nevekhozza + tartalom + jobbarszoveg + "\n";
                            }
                            else
                            {
                                // A menu component shows only its quantity, rounded to three
                                // decimals, followed by "x" and no price.
                                tartalom = tartalom + Math.Round(ujtermekgrid.termekek[i].termekdarab, 3).ToString() + "x";
                                nevekhozza = nevekhozza + tartalom + "\n";
                            }

                            // Only modifiers with a non-zero modosito_teljesar are listed, as
                            // quantity, "x ", name and price in brackets. They are wrapped to
                            // karakterszam - 3, indented, and printed in the betumeretolegkicsi
                            // style. If every modifier is free, nothing is added.
                            if (ujtermekgrid.termekek[i].modositok.Count != 0)
                            {
                                string modositoszoveg = "";
                                for (int j = 0; j < ujtermekgrid.termekek[i].modositok.Count; j++)
                                {
                                    if (ujtermekgrid.termekek[i].modositok[j].modosito_teljesar != 0)
                                    {
                                        tartalom = ujtermekgrid.termekek[i].modositok[j].modosito_darab.ToString() + "x " + ujtermekgrid.termekek[i].modositok[j].modosito_nev + " (" + ujtermekgrid.termekek[i].modositok[j].modosito_teljesar.ToString() + ")";
                                        string[] szovegdarabolt = darabolas(tartalom, printer.karakterszam - 3);
                                        for (int k = 0; k < szovegdarabolt.Length; k++)
                                        {
                                            modositoszoveg = modositoszoveg + "   " + szovegdarabolt[k] + "\n";
                                        }
                                    }
                                }

                                if (modositoszoveg != "")
                                    nevekhozza = nevekhozza + betumeretolegkicsi + modositoszoveg + betumeretreset;
                            }
                        }
                    }
                    // A discount line appears only when the summed difference is positive. That
                    // amount is taken off tetelek before the pre-receipt log and the barcode share
                    // use it.
                    if (kedvezmeny > 0)
                    {
                        tetelek = tetelek - kedvezmeny;
                        string kedvezmenynev = "";
                        // A failed name lookup is logged, and the line prints without a name. If
                        // several rows match, the last one read wins. The name passes through
                        // printing.ekezetconvert_vissza.
                        try
                        {
                            lekerdezes = "SELECT kedvezmeny_nev FROM asztal_rendeles JOIN kedvezmeny ON kedvezmeny_id = kedvezmenyid WHERE kedvezmeny_id IS NOT null AND asztalrendelesid = @asztalrendelesid";
                            using (MySqlCommand qqq = new MySqlCommand(lekerdezes, DB2))
                            {
                                qqq.Parameters.AddWithValue("@asztalrendelesid", asztalrendelesid);
                                using (MySqlDataReader aki = qqq.ExecuteReader())
                                {
                                    while (aki.Read())
                                    {
                                        kedvezmenynev = printing.ekezetconvert_vissza(aki["kedvezmeny_nev"].ToString());
                                    }
                                }
                            }

                        }
                        catch (Exception hiba)
                        {
                            Program.SelviDor.hiba(hiba.Message + hiba.StackTrace);
                        }
                        nevekhozza = nevekhozza + (aktnyelv == 0 ? Program.szava("Kedvezmény") : Program.szava("Kedvezmény", aktnyelv)) + (kedvezmenynev != "" ? " (" + kedvezmenynev + ")" : "") + "\n";
                        tartalom = "";
                        for (int i = 0; i < tal1; i++)
                        {
                            tartalom = tartalom + " ";
                        }
                        // The amount is padded only to tal2 rather than tal2 + 1, so the minus
                        // sign takes the extra column, as with negative prices.
                        tartalom = tartalom + "1x";
                        for (int i = tartalom.Length; i < tal2; i++)
                        {
                            tartalom = tartalom + " ";
                        }
                        tartalom = tartalom + "-" + Math.Round(kedvezmeny, alappenzkerek).ToString() + alappenznem;
                        string jobbarszoveg = "-" + Math.Round(kedvezmeny, alappenzkerek).ToString() + alappenznem;
                        for (int j = tartalom.Length + jobbarszoveg.Length; j < printer.karakterszam; j++)
                        {
                            tartalom = tartalom + " ";
                        }
                        nevekhozza = nevekhozza + tartalom + jobbarszoveg + "\n";
                    }
                    // The service charge is rounded to alappenzkerek digits, added to tetelek, and
                    // printed under the szerviznev label with the same column layout as an item
                    // line.
                    if (nincsossze > 0)
                    {
                        nincsossze = Math.Round(nincsossze, alappenzkerek);
                        tetelek = tetelek + nincsossze;
                        nevekhozza = nevekhozza + szerviznev + "\n";
                        tartalom = "";
                        for (int i = 0; i < tal1; i++)
                        {
                            tartalom = tartalom + " ";
                        }
                        tartalom = tartalom + "1x";
                        for (int i = tartalom.Length; i < tal2 + 1; i++)
                        {
                            tartalom = tartalom + " ";
                        }
                        tartalom = tartalom + Math.Round(nincsossze, alappenzkerek).ToString() + alappenznem;
                        string jobbarszoveg = Math.Round(nincsossze, alappenzkerek).ToString() + alappenznem;
                        for (int j = tartalom.Length + jobbarszoveg.Length; j < printer.karakterszam; j++)
                        {
                            tartalom = tartalom + " ";
                        }
                        nevekhozza = nevekhozza + tartalom + jobbarszoveg + "\n";
                    }
                    szoveg = szoveg + nevekhozza;
                    // For xpdp80, the item lines alone are also handed back in nyomtatkep.
                    if (printer.tipus == Convert.ToInt32(printertipetype.xpdp80))
                    {
                        fizetesvalasz.nyomtatkep = szamlavisszavezerlotorles(nevekhozza);
                    }
                    // The match is against the translated "ELŐNYUGTA" text, so the caller must
                    // pass exactly that string. One elonyugta log row is written, with field1
                    // holding tetelek after discount and service, in its own transaction on DB2.
                    if (extraszoveg == Program.szava("ELŐNYUGTA"))
                    {
                        using (MySqlTransaction adattransaction = DB2.BeginTransaction())
                        {
                            try
                            {

                                fruitlogtype log = new fruitlogtype();
                                log.hivatkozas_id = asztalrendelesid;
                                log.asztal_rendeles_id = asztalrendelesid;
                                log.user_id = userid;
                                log.helyszin_id = helyszinid;
                                log.munkanap_id = aktmunkanap;
                                log.gep_id = gepid;
                                log.datum = DateTime.Now;
                                // The table id -1 is stored as null in the log row.
                                if (asztal_id == -1)
                                {
                                    log.asztal_id = null;
                                }
                                else
                                    log.asztal_id = asztal_id;
                                log.tipus = logtipusok.elonyugta;
                                log.field1 = tetelek.ToString();
                                // The shared maxfruitlogid counter is advanced before the insert
                                // and passed as the new row's id. A rollback does not step it
                                // back.
                                maxfruitlogid++;

                                fruigloginsert(log, adattransaction, maxfruitlogid);

                                adattransaction.Commit();
                            }
                            catch (Exception hiba)
                            {
                                // A failed insert is rolled back and logged, and the bill still
                                // prints.
                                adattransaction.Rollback();
                                Program.SelviDor.hiba(hiba.Message + hiba.StackTrace);
                            }
                        }
                    }
                    szoveg = szoveg + vonalkodkarakter;
                    // The VAT table prints only when afabontasnyom is 1, with its own heading row
                    // in the betumeretes style.
                    if (afabontasnyom == 1)
                    {
                        string bontoszoveg = "";
                        tartalom = "";
                        for (int i = 0; i < tal4; i++)
                        {
                            tartalom = tartalom + " ";
                        }
                        // "Nettó" starts at tal4 and "Áfa" at tal3, and "Bruttó" ends at the right
                        // edge, matching the data rows below.
                        tartalom = tartalom + (aktnyelv == 0 ? Program.szava("Nettó") : Program.szava("Nettó", aktnyelv));
                        for (int i = tartalom.Length; i < tal3; i++)
                        {
                            tartalom = tartalom + " ";
                        }
                        tartalom = tartalom + (aktnyelv == 0 ? Program.szava("Áfa") : Program.szava("Áfa", aktnyelv));
                        jobb = (aktnyelv == 0 ? Program.szava("Bruttó") : Program.szava("Bruttó", aktnyelv));
                        for (int i = tartalom.Length + jobb.Length; i < printer.karakterszam; i++)
                        {
                            tartalom = tartalom + " ";
                        }
                        bontoszoveg = bontoszoveg + betumeretes + tartalom + jobb + betumeretreset + "\n" + vonalkodkarakter;
                        double brutto = 0;
                        double netto = 0;
                        double alap = 0;
                        for (int i = 0; i < afalist.Count; i++)
                        {
                            // Each group's brutto is rounded, and netto is recomputed from it and
                            // written back into the afalist objects. The caller's list and
                            // afaosszevonas below therefore see the rounded values. Example:
                            // brutto 1270 at afa_ertek 27 gives netto 1000 and afa 270.
                            afalist[i].brutto = Math.Round(afalist[i].brutto, alappenzkerek);
                            afalist[i].netto = Math.Round(afalist[i].brutto / (1 + afalist[i].afa_ertek / 100), alappenzkerek);
                            afalist[i].afa = afalist[i].brutto - afalist[i].netto;
                            // brutto collects each group's netto, netto collects afa, and alap
                            // collects brutto. The totals line prints them in that order under the
                            // Nettó, Áfa and Bruttó columns.
                            brutto = brutto + afalist[i].netto;
                            alap = alap + afalist[i].brutto;
                            netto = netto + afalist[i].afa;
                            // Each row is afanev padded to tal4, netto padded to tal3, afa, then
                            // brutto ending at karakterszam. Values use default number formatting.
                            tartalom = afalist[i].afanev;
                            for (int j = tartalom.Length; j < tal4; j++)
                            {
                                tartalom = tartalom + " ";
                            }
                            tartalom = tartalom + (afalist[i].netto).ToString();
                            for (int j = tartalom.Length; j < tal3; j++)
                            {
                                tartalom = tartalom + " ";
                            }
                            tartalom = tartalom + (afalist[i].afa).ToString();
                            for (int j = tartalom.Length + (afalist[i].brutto).ToString().Length; j < printer.karakterszam; j++)
                            {
                                tartalom = tartalom + " ";
                            }
                            tartalom = tartalom + (afalist[i].brutto).ToString();
                            bontoszoveg = bontoszoveg + tartalom + "\n";
                        }
                        bontoszoveg = bontoszoveg + betumeretes;
                        tartalom = aktnyelv == 0 ? Program.szava("Összesen") : Program.szava("Összesen", aktnyelv);
                        for (int i = tartalom.Length; i < tal4; i++)
                        {
                            tartalom = tartalom + " ";
                        }
                        tartalom = tartalom + brutto.ToString();
                        for (int i = tartalom.Length; i < tal3; i++)
                        {
                            tartalom = tartalom + " ";
                        }
                        tartalom = tartalom + netto.ToString();
                        for (int j = tartalom.Length + (alap).ToString().Length; j < printer.karakterszam; j++)
                        {
                            tartalom = tartalom + " ";
                        }
                        tartalom = tartalom + (alap).ToString();
                        bontoszoveg = bontoszoveg + tartalom + "\n" + betumeretreset;
                        szoveg = szoveg + bontoszoveg;
                        if (printer.tipus == Convert.ToInt32(printertipetype.xpdp80))
                        {
                            // For xpdp80, the whole VAT table is also handed back in
                            // fizetesvalasz.afabontas.
                            fizetesvalasz.afabontas = szamlavisszavezerlotorles(bontoszoveg);
                        }

                        szoveg = szoveg + vonalkodkarakter;
                    }
                    // The totals are collected in forintkupac so that xpdp80 can receive this
                    // block separately in vegosszeg.
                    string forintkupac = "";
                    string jobbkupac = "";
                    if (aktnyelv == 0)
                    {
                        tartalom = Program.szava("Összesen:");
                    }
                    else
                    {
                        tartalom = Program.szava("Összesen:", aktnyelv);
                    }
                    forintkupac = forintkupac + betumeretreset + ugrasbalra;
                    // "Összesen:" shows the amount before rounding, szamlaosszeg minus
                    // kerekitesosszeg. "Fizetendő:" later shows szamlaosszeg itself. Example:
                    // szamlaosszeg 5000 with kerekitesosszeg 2 prints 4998, then a 2 rounding
                    // line, then 5000.
                    jobbkupac = Math.Round(szamlaosszeg - kerekitesosszeg, alappenzkerek).ToString() + alappenznem;
                    for (int i = tartalom.Length + jobbkupac.Length; i < printer.karakterszam; i++)
                    {
                        tartalom = tartalom + " ";
                    }
                    forintkupac = forintkupac + tartalom + jobbkupac + "\n";
                    if (kerekitesosszeg != 0)
                    {
                        if (aktnyelv == 0)
                        {
                            tartalom = Program.szava("Kerekítés:");
                        }
                        else
                        {
                            tartalom = Program.szava("Kerekítés:", aktnyelv);
                        }
                        jobbkupac = Math.Round(kerekitesosszeg, alappenzkerek).ToString() + alappenznem;
                        for (int i = tartalom.Length + jobbkupac.Length; i < printer.karakterszam; i++)
                        {
                            tartalom = tartalom + " ";
                        }
                        forintkupac = forintkupac + tartalom + jobbkupac + "\n";
                    }

                    // szamlarendezz supplies the two highlight settings here. A value of 1 selects
                    // ugrasjobbra for the matching line instead of ugrasbalra.
                    int forintkiemel = szamlarendezz("forintkiemeles");
                    int eurokiemel = szamlarendezz("eurokiemeles");
                    if (aktnyelv == 0)
                    {
                        tartalom = Program.szava("Fizetendő:");
                    }
                    else
                    {
                        tartalom = Program.szava("Fizetendő:", aktnyelv);
                    }
                    forintkupac = forintkupac + betumeretes;
                    if (forintkiemel == 1)
                    {
                        forintkupac = forintkupac + ugrasjobbra;
                    }
                    else
                    {
                        forintkupac = forintkupac + ugrasbalra;
                    }

                    jobbkupac = Math.Round(szamlaosszeg, alappenzkerek).ToString() + alappenznem;
                    // With forintkiemel k, the loop counts every character k + 1 times and steps k
                    // + 1 per space. Example: at width 48, a 10-character label and an 8-character
                    // amount start at 36 when k is 1, adding 6 spaces, so (10 + 6 + 8) × 2 fills
                    // 48. With k 0 it adds 30 spaces.
                    for (int i = tartalom.Length * (forintkiemel + 1) + (forintkiemel + 1) * jobbkupac.Length; i < printer.karakterszam; i = i + forintkiemel + 1)
                    {
                        tartalom = tartalom + " ";
                    }
                    forintkupac = forintkupac + tartalom + jobbkupac + "\n";
                    // The euro line prints only when euroar has a value and the bill is not a
                    // hotel bill. It shows szamlaosszeg / euroar rounded to two decimals, padded
                    // with the same scheme using eurokiemel.
                    if (euroar != null && vanhotel != 1)
                    {

                        tartalom = Program.szava("Eu:");
                        forintkupac = forintkupac + betumeretes;
                        if (eurokiemel == 1)
                        {
                            forintkupac = forintkupac + ugrasjobbra;
                        }
                        else
                        {
                            forintkupac = forintkupac + ugrasbalra;
                        }

                        jobbkupac = (Math.Round(szamlaosszeg / (double)euroar, 2).ToString() + " Eu");
                        for (int i = tartalom.Length * (eurokiemel + 1) + (eurokiemel + 1) * jobbkupac.Length; i < printer.karakterszam; i = i + eurokiemel + 1)
                        {
                            tartalom = tartalom + " ";
                        }
                        forintkupac = forintkupac + tartalom + jobbkupac + "\n";
                    }

                    szoveg = szoveg + forintkupac;
                    if (printer.tipus == Convert.ToInt32(printertipetype.xpdp80))
                    {
                        // For xpdp80, the totals block is handed back in fizetesvalasz.vegosszeg.
                        fizetesvalasz.vegosszeg = szamlavisszavezerlotorles(forintkupac);
                    }
                    // ugrasbalra is the same GS ! command as ugrasjobbra, so sending it here
                    // replaces any setting left by the last total line.
                    szoveg = szoveg + ugrasbalra;

                    // szamlainfo is aligned by layout character [0][2], formatted by htmlfeldolgoz
                    // to the printer width, and ended with a newline. The
                    // szamlavisszavezerlotorles copy goes to fizetesvalasz.szamlainfo.
                    if (szamlainfo != "")
                    {
                        string koztes = "";
                        if (szamlarendez[0].Length == 0)
                            koztes = koztes + mozgatasbalra;
                        else if (szamlarendez[0][2] == '2')
                            koztes = koztes + mozgatasjobbra;
                        else if (szamlarendez[0][2] == '3')
                            koztes = koztes + mozgatasalulra;
                        else
                            koztes = koztes + mozgatasbalra;

                        koztes = koztes + htmlfeldolgoz(szamlainfo, printer.karakterszam) + "\n";
                        fizetesvalasz.szamlainfo = szamlavisszavezerlotorles(koztes);
                        szoveg = szoveg + koztes;
                        
                    }

                    // lablec follows the same pattern, using layout character [0][3] and storing
                    // the result in fizetesvalasz.lablec.
                    if (lablec != "")
                    {
                        string koztes = "";
                        if (szamlarendez[0].Length == 0)
                            koztes = koztes + mozgatasbalra;
                        else if (szamlarendez[0][3] == '2')
                            koztes = koztes + mozgatasjobbra;
                        else if (szamlarendez[0][3] == '3')
                            koztes = koztes + mozgatasalulra;
                        else
                            koztes = koztes + mozgatasbalra;

                        koztes = koztes + htmlfeldolgoz(lablec, printer.karakterszam) + "\n";
                        fizetesvalasz.lablec = szamlavisszavezerlotorles(koztes);
                        szoveg = szoveg + koztes;
                    }

                    // The payment-method text is appended as given, left aligned. No newline is
                    // added here.
                    if (rsz_fizetoeszkozok != "")
                    {
                        szoveg = szoveg + mozgatasbalra + rsz_fizetoeszkozok;
                    }

                    // extraszoveg prints in the betumeretes style after mozgatasjobbra, and
                    // neither setting is reset before the following blocks.
                    if (extraszoveg != "")
                    {
                        szoveg = szoveg + betumeretes + mozgatasjobbra + extraszoveg + "\n";
                    }

                    // Barcodes print only when vonalkodnyom is 1 and viptipus is not 1.
                    // afaosszevonas builds them from the already rounded afalist.
                    if (vonalkodnyom == 1 && viptipus != 1)
                    {
                        ObservableCollection<afabonttype> szamlavonalkodok = afaosszevonas(afalist);
                        // The tip is shared across the groups only when borravalovonal is 1 and
                        // the tip is positive. The check on tetelek keeps the division below from
                        // dividing by zero.
                        if (borravalovonal == 1 && borravalo > 0 && tetelek != 0)
                        {
                            for (int i = 0; i < szamlavonalkodok.Count; i++)
                            {
                                // Shares the tip out across VAT groups in proportion to each
                                // group's gross share of tetelek, then recomputes net and VAT.
                                // Example: a group worth 6000 of 12000 with a 1000 tip gets 500
                                // more. With tetelek 0 there is no share to give.
                                szamlavonalkodok[i].brutto = szamlavonalkodok[i].brutto + Math.Round(szamlavonalkodok[i].brutto / tetelek * borravalo, alappenzkerek);
                                szamlavonalkodok[i].netto = Math.Round(szamlavonalkodok[i].brutto / (1 + szamlavonalkodok[i].afa_ertek / 100), alappenzkerek);
                                szamlavonalkodok[i].afa = szamlavonalkodok[i].brutto - szamlavonalkodok[i].netto;
                            }
                        }
                        for (int i = 0; i < szamlavonalkodok.Count; i++)
                        {
                            // Each group's code comes from getvonalkod with its brutto, afa_ertek
                            // and szervizdije. An empty result prints nothing. A non-empty one is
                            // written twice after the fiscat2m prefix, then a newline.
                            string vonalkod = getvonalkod(szamlavonalkodok[i].brutto, szamlavonalkodok[i].afa_ertek, szamlavonalkodok[i].szervizdije);
                            if (vonalkod != "")
                            {
                                szoveg = szoveg + fiscat2m + vonalkod + vonalkod + "\n";
                            }
                        }
                    }

                    // The QR block prints only when qrkodnyom is 1 and viptipus is not 1. It is
                    // preceded by alj and mozgatasjobbra.
                    if (qrkodnyom == 1 && viptipus != 1)
                    {
                        string str1 = "";
                        szoveg = szoveg + alj + mozgatasjobbra;

                        string vanborravaloqr = "";
                        if (borravaloqr == 1)
                        {
                            List<fizetestype> fizetesek = new List<fizetestype>();
                            fizetestype fizetesvalamelyikbe = new fizetestype();
                            fizetesvalamelyikbe.arfolyam = 1;
                            fizetesvalamelyikbe.penznem = 0;
                            fizetesvalamelyikbe.osszeg = borravalo;
                            fizetesek.Add(fizetesvalamelyikbe);
                            vanborravaloqr = getfiscatstring(ujtermekgrid, fizetoeszkozok, fizetesek, DB2, 0, szamlakid, szervizszazalek, 0);
                        }
                        else
                        {
                            vanborravaloqr = getfiscatstring(ujtermekgrid, fizetoeszkozok, new List<fizetestype>(), DB2, 0, szamlakid, szervizszazalek, 0);
                        }

                        // The ESC/POS store command carries its data length plus 3, for the "1P0"
                        // bytes, as a low byte and a high byte. Example: a 300-character payload
                        // gives 303, sent as 47 and 1.
                        int qrlength = vanborravaloqr.Length + 3;
                        byte qrlength1 = (byte)(qrlength % 256);
                        byte qrlength2 = (byte)(qrlength / 256);
                        // The QR commands go in ESC/POS order: model (1A), module size (1C), error
                        // correction (1E), store data (1P0 plus the payload), then print (1Q0).
                        string qrkodbeallitas = ((char)29).ToString() + "(k" + ((char)((char)4)).ToString() + ((char)((char)0)).ToString() + "1A2" + ((char)((char)0)).ToString();
                        string qrkodmeret = ((char)29).ToString() + "(k" + ((char)((char)3)).ToString() + ((char)((char)0)).ToString() + "1C" + ((char)((char)5)).ToString();
                        if (printer.tipus == Convert.ToInt32(printertipetype.xpdp80))
                        {
                            // xpdp80 gets a different size value in the module size command.
                            qrkodmeret = ((char)29).ToString() + "(k" + ((char)((char)3)).ToString() + ((char)((char)0)).ToString() + "1C" + ((char)((char)8)).ToString();
                        }
                        string qrkod1 = ((char)29).ToString() + "(k" + ((char)((char)3)).ToString() + ((char)((char)0)).ToString() + "1E1";
                        string qrkod2 = ((char)29).ToString() + "(k" + ((char)((char)qrlength1)).ToString() + ((char)((char)qrlength2)).ToString() + "1P0";
                        string qrkod3 = ((char)29).ToString() + "(k" + ((char)((char)3)).ToString() + ((char)((char)0)).ToString() + "1Q0";
                        str1 = str1 + qrkodbeallitas;
                        str1 = str1 + qrkodmeret;
                        str1 = str1 + qrkod1;
                        str1 = str1 + qrkod2;
                        str1 = str1 + vanborravaloqr;
                        str1 = str1 + qrkod3;
                        if (printer.tipus == Convert.ToInt32(printertipetype.xpdp80))
                        {
                            fizetesvalasz.paramaqr = str1.Replace(qrkod3, ""); //a végére pedig azért nem lehet, mert az alapból nyomtatásra ráteszi
                        }
                        szoveg = szoveg + str1;
                    }


                    // With viptipus -1, the closing newline and rule are left out.
                    if (viptipus != -1)
                    {
                        szoveg = szoveg + "\n" + vonalkodkarakter;
                    }
                    // vege_sor_szam blank lines come after the last block, and lezaras follows
                    // them.
                    for (int i = 0; i < printer.vege_sor_szam; i++)
                    {
                        szoveg = szoveg + "\n";
                    }

                    szoveg = szoveg + lezaras;
                    // Only POS and nyugta250 send anything from this path. The text is converted
                    // by stringtoprinterformat and passed to nyomtatas with 2 for hotel bills and
                    // 1 otherwise. For xpdp80, szoveg is not sent, and only the fizetesvalasz
                    // fields set above carry the result.
                    if (printer.tipus != Convert.ToInt32(printertipetype.xpdp80))
                    {
                        nyomtatas(stringtoprinterformat(szoveg), printer, vanhotel == 1 ? 2 : 1);
                    }
                }
            }
            catch (Exception hiba)
            {
                // Any exception in the whole method ends up here. The caller sees this message in
                // hibalista, and the message and stack trace go to Program.SelviDor.hiba.
                fizetesvalasz.hibalista.Add("Számla nyomtatás sikertelen!");
                Program.SelviDor.hiba(hiba.Message + hiba.StackTrace);
            }
        }
    }
}
