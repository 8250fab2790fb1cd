/*
 * Builds the checkout state for one table order. The constructor first copies the caller's
 * machine, user, venue, table and order ids into fields and fills a map from F-prefixed device
 * codes to message texts. It then opens one MySQL connection and loads, in a fixed order, the
 * venue's receipt layout, the user and venue names, and a series of global or per-machine settings
 * into fields. Any failure is logged through Program.SelviDor.hiba and reported by adding a
 * message to fizetesvalasz.hibalista and setting its mindenok to 0, so the constructor does not
 * throw and callers must check that flag. szamlarendezz later decodes the layout strings kept in
 * pultonkent and rendelesmezok into small integers, falling back to fixed values on malformed
 * input. stringtoprinterformat turns text into one byte per character, remapping a fixed set of
 * character codes and dropping unmapped ones of code 255 or more.
 */
using System;
using System.Collections.Generic;

using RJCP.IO.Ports;
using System.Net.Sockets;
using System.IO;
using MySql.Data.MySqlClient;
using System.Windows;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SelviDor
{
    public partial class fizetes
    {
        /// <summary>
        /// Loaded from the global 'borravalovonal' setting. It stays 0 with no row, and
        /// int.TryParse also writes 0 when the stored text is not an integer.
        /// </summary>
        private int borravalovonal;
        private int winnyomoffset;
        private int xoffset;
        public List<htmlszavak> htmlsor;
        /// <summary>
        /// Loaded from the 'vonalkodnyom' row for this gepid. Stays 0 when that machine has no such
        /// row.
        /// </summary>
        public int vonalkodnyom = 0;
        /// <summary>
        /// Loaded from the global 'qrkodnyom' setting, which is not filtered by machine.
        /// </summary>
        public int qrkodnyom = 0;
        /// <summary>
        /// Loaded from the global 'borravaloqr' setting. Stays 0 with no row.
        /// </summary>
        public int borravaloqr = 0;
        private int aktnyelv = 0;
        public int alappenzkerek = 0;
        /// <summary>
        /// The shown constructor overwrites gepid, userid and helyszinid from its arguments. gepid
        /// selects the per-machine rows of the settings table, and helyszinid selects the venue
        /// row.
        /// </summary>
        public long gepid = 0;
        public long helyszinid = 0;
        public long userid = 0;
        /// <summary>
        /// Filled by forgalommezofeltolt during construction. The constructor copies its fruitlog
        /// into maxfruitlogid immediately afterwards.
        /// </summary>
        public forgalommezoktype forgalommezok;

        /// <summary>
        /// Set from the constructor argument. It is not read from the database.
        /// </summary>
        public double aktszerviz = 0;
        /// <summary>
        /// Loaded from the setting named 'afaosszevonas', whose name differs from this field's.
        /// </summary>
        public int afaosszevonasb = 0;
        /// <summary>
        /// Loaded from the global 'szamla_penznem' setting. Stays 0 with no row or with non-integer
        /// text.
        /// </summary>
        public int szamla_penznem = 0;
        /// <summary>
        /// Parsed with double.TryParse, which follows the current culture's decimal separator. A
        /// stored "27" gives 27.0, while text the culture cannot parse gives 0.
        /// </summary>
        private double szervizafa = 0;
        private double? euroar;

        public int kdskibe = 0;
        /// <summary>
        /// Null unless this machine has a 'kds' row whose text converts to a long.
        /// </summary>
        public long? kds = null;

        /// <summary>
        /// Loaded from the global 'szamla_bor' setting.
        /// </summary>
        public int szamla_bor = 0;

        /// <summary>
        /// The caller's response object. The constructor reports failures into it instead of
        /// throwing.
        /// </summary>
        public fizetesvalasztypefull fizetesvalasz;

        /// <summary>
        /// The arguments are copied into fields before any query runs, so they stay set even when
        /// loading fails later. Every later database step sits inside the outer try, so any
        /// exception ends construction early. It then only marks fizetesvalasz as failed.
        /// </summary>
        public fizetes(long gepid, long userid, double aktszerviz, long asztal_id, string asztalnev, int viptipus, long helyszinid, long asztalrendelesid, fizetesvalasztypefull fizetesvalasz)
        {
            try
            {
                this.fizetesvalasz = fizetesvalasz;
                this.asztalrendelesid = asztalrendelesid;
                this.aktszerviz = aktszerviz;
                this.gepid = gepid;
                this.userid = userid;
                this.asztal_id = asztal_id;
                this.viptipus = viptipus;
                this.helyszinid = helyszinid;
                this.asztalnev = asztalnev;
                // Entries are written with the indexer, not Add, so writing a key twice replaces
                // it instead of throwing. The codes are not contiguous: F103 to F105 and F110 to
                // F223 have no entry. Reading those keys with the indexer would throw
                // KeyNotFoundException.
                hibalista["F001"] = "Refusethisfunction";
                hibalista["F002"] = "Clerknotyetloginorloginerror";
                hibalista["F003"] = "Quantityinvalid";
                hibalista["F004"] = "Prohibitvoid";
                hibalista["F005"] = "Inputpriceerror";
                hibalista["F006"] = "PressFCkeyinvalid";
                hibalista["F007"] = "Prohibittopresscashkey";
                hibalista["F008"] = "Prohibittopresscreditkey";
                hibalista["F009"] = "Prohibittopresscheckkey";
                hibalista["F010"] = "Settimeerror";
                hibalista["F011"] = "InputbarcodeError";
                hibalista["F012"] = "Thereceiptmustbeover";
                hibalista["F013"] = "barcodenotyetdownloaded";
                hibalista["F014"] = "Passworderror";
                hibalista["F015"] = "Inputdataerror";
                hibalista["F016"] = "Dailyreportnotbecleared";
                hibalista["F017"] = "ECRisonsale";
                hibalista["F018"] = "Cashindraweroverflows";
                hibalista["F019"] = "R/AAmtoverflows";
                hibalista["F020"] = "P/OAmtoverflows";
                hibalista["F021"] = "Salepriceinvalid";
                hibalista["F022"] = "Priceerror";
                hibalista["F023"] = "Fiscalcodeinvalid";
                hibalista["F024"] = "Taxrateinvalid";
                hibalista["F025"] = "Deptspaceisfull";
                hibalista["F026"] = "PLUCan`treturn";
                hibalista["F027"] = "Vatnotfound";
                hibalista["F028"] = "SUBTOTALOVER";
                hibalista["F029"] = "Ft/€rateisnotset";
                hibalista["F030"] = "Daynoopen";
                hibalista["F031"] = "TAXDNONDISCOUNTABLE";
                hibalista["F032"] = "returnfunctionerror";
                hibalista["F033"] = "Pleasedailyclosetosetautovat";
                hibalista["F034"] = "Pleasedailyclosetoseteuromode";
                hibalista["F035"] = "Dailyamountover,Pleasedailyclose";
                hibalista["F036"] = "GTOVER";
                hibalista["F037"] = "PLUBARCODESAME";
                hibalista["F038"] = "Over24hoursnoclosedayly";
                hibalista["F039"] = "PLUREPORTNOTBECLEAR";
                hibalista["F040"] = "PLUTERMREPORTNOTBECLEAR";
                hibalista["F041"] = "DEPARTREPORTNOTBECLEARED";
                hibalista["F042"] = "LOWBATTERY,PLEASEPLUGINECR";
                hibalista["F043"] = "InputvtszError";
                hibalista["F044"] = "FISCALREGISTRATEERROR";
                hibalista["F045"] = "CASHINDRAWERNOENOUGH";
                hibalista["F046"] = "NOFISCALINITLATION";
                hibalista["F047"] = "ECRBEBLOCKED";
                hibalista["F048"] = "DEPBEBLOCKED";
                hibalista["F049"] = "DEPNUMBERERR";
                hibalista["F050"] = "ERRORINVOICESALE1";
                hibalista["F051"] = "ERRORINVOICESALE2";
                hibalista["F052"] = "SERVICEDATEERROR";
                hibalista["F053"] = "RETURN1ERROR";
                hibalista["F054"] = "initGPRSmodulerror";
                hibalista["F055"] = "GSMconnectNeterror";
                hibalista["F056"] = "connectNVTservererror";
                hibalista["F057"] = "getGSMrealTimeerror";
                hibalista["F058"] = "InitTPMerror";
                hibalista["F059"] = "Clerkernamecantsame";
                hibalista["F060"] = "Mustinputcashamount";
                hibalista["F061"] = "Pleasesetpantercodefirst";
                hibalista["F062"] = "PleaseInputamount";
                //Saját hibakód
                hibalista["F063"] = "PLUkódcsak1-től5000-ig!";
                hibalista["F064"] = "PLUnévkötelező!";
                hibalista["F065"] = "Gyűjtőkódcsak1-től40-ig!";
                hibalista["F066"] = "Gyűjtőnévkötelező!";
                hibalista["F067"] = "Gyűjtőnévmárfoglalt!";
                hibalista["F068"] = "ÉrvényesGyűjtőáfakulcsmegadásakötelező!";
                hibalista["F069"] = "Gyűjtőáránálcsaknagyobbkorlátadhaó!";
                hibalista["F070"] = "Felárcsak0,00-99,99között!!";
                hibalista["F071"] = "Gyűjtőáránálcsaknagyobbkorlátadhaó!";
                hibalista["F072"] = "Érvénytelendátum!";
                hibalista["F073"] = "Érvénytelenérték!";
                hibalista["F074"] = "INPUTFTAMOUNTERROR!";
                hibalista["F075"] = "CLERKERINPUTERROR!";
                hibalista["F076"] = "INPUTSPACELINEERROR!";
                hibalista["F077"] = "SERVICEMANCODEERROR!";
                hibalista["F078"] = "ERRORPLUNAME1!";
                hibalista["F079"] = "SDCARDFULL!";
                hibalista["F080"] = "InputTaxNumerr";
                hibalista["F081"] = "Receiptnofind";
                hibalista["F082"] = "Receiptalreadystrono";
                hibalista["F083"] = "AEEissuspended";
                hibalista["F084"] = "IntoEurodateerror";
                hibalista["F085"] = "Pingtoomuch";
                hibalista["F086"] = "NeedCustomInfo";
                hibalista["F087"] = "NeedSetBankName";
                hibalista["F088"] = "Symbolcan#39tsame";
                hibalista["F089"] = "Samecheqnoallow";
                hibalista["F090"] = "Samecheqnoallow";
                hibalista["F091"] = "NonFiscalReceiptNotOpened";
                hibalista["F092"] = "FiscalReceiptOpened";
                hibalista["F093"] = "FiscalReceiptNotOpened";
                hibalista["F094"] = "ECR DateTime Error";
                hibalista["F095"] = "AEE Busy";
                hibalista["F096"] = "Error OnlinePlu(Reserved)";
                hibalista["F097"] = "USB MEMORY NOT CONNECT";
                hibalista["F098"] = "Table Busy";
                hibalista["F099"] = "Table Not Opened";
                hibalista["F100"] = "Table Opened";
                hibalista["F101"] = "Table Not Closed";
                hibalista["F102"] = "Table Over";
                hibalista["F106"] = "ECR BLOCK";
                hibalista["F107"] = "AEE Block";
                hibalista["F108"] = "Custom-Display not Connected";
                hibalista["F109"] = "[101W]";
                hibalista["F224"] = "PAPÍRSZALAG";
                hibalista["F225"] = "KIJELZŐ CASATLAKOZÁSI HIBA";
                hibalista["F226"] = "BILLENTYŰZET CSATLAKOZÁSI HIBA";
                hibalista["F227"] = "NYOMTATÓ CSATLAKOZÁSI HIBA";
                hibalista["F228"] = "SD KÁRTYA CSATLAKOZÁSI HIBA";
                hibalista["F229"] = "AEE FELNYITÁS ÉRZÉKELVE";
                hibalista["F230"] = "PÉNZTÁRGÉP LEÁLLT";
                hibalista["F231"] = "PÉNZTÁRGÉP FELNYITÁS ÉRZÉKELVE";
                hibalista["F232"] = "I/O BIZOTTSÁG CSATLAKOZÁSI HIBA";
                hibalista["F233"] = "Printer Cut";
                hibalista["F234"] = "Plat Out";
                hibalista["F235"] = "Printer High Temp";
                hibalista["F236"] = "Aee Charge Out";
                hibalista["F237"] = "[101W]";
                // F000 maps to a success text, so the table covers the OK result as well as error
                // results.
                hibalista["F000"] = "Exec OK";
                hibalista["F998"] = "Pc Should Update";
                hibalista["F999"] = "Unknown Error";

                // This single connection serves every query below. The using block closes it both
                // on normal exit and when an exception jumps to the outer catch.
                using (MySqlConnection mcon1 = new MySqlConnection(Program.SelviDor.myConnectionString))
                {
                    mcon1.Open();

                    string sql = "";

                    // A failure of the venue query is logged and fails the checkout, as the
                    // outer catch does; pultonkent then keeps none of its keys.
                    try
                    {
                        // IFNULL gives each column a value even when the venue row holds NULL. The
                        // 'rendelesblokk' fallback '16,16' matches the fallback szamlarendezz
                        // uses. szamlarendez has no IFNULL, but a NULL there still reaches
                        // pultonkent as "", because DBNull's ToString is empty.
                        sql = "SELECT IFNULL(fejlec, '') as fejlec, IFNULL(fejlec2, '') as fejlec2  , IFNULL(szamlainfo, '') as szamlainfo, IFNULL(lablec, '') as lablec, szamlarendez, IFNULL(rendelesblokk, '16,16') as rendelesblokk, IFNULL(osszevon, 0) as osszevon, IFNULL(rendeles_osszegzes, 0) as rendeles_osszegzes   FROM helyszin WHERE helyszinid = '" + helyszinid.ToString() + "'";


                        using (MySqlCommand cmd = new MySqlCommand(sql, mcon1))
                        {

                            using (MySqlDataReader dr = cmd.ExecuteReader())
                            {

                                // When the venue has no row, the same defaults are written by
                                // hand. Every key szamlarendezz reads then exists in pultonkent.
                                if (dr.HasRows)
                                {
                                    // Only the first returned row is used, even if several rows
                                    // share the helyszinid.
                                    dr.Read();

                                    pultonkent["fejlec"] = dr["fejlec"].ToString();
                                    pultonkent["fejlec2"] = dr["fejlec2"].ToString();
                                    pultonkent["szamlainfo"] = dr["szamlainfo"].ToString();
                                    pultonkent["lablec"] = dr["lablec"].ToString();
                                    pultonkent["szamlarendez"] = dr["szamlarendez"].ToString();
                                    pultonkent["rendelesblokk"] = dr["rendelesblokk"].ToString();
                                    pultonkent["rendeles_osszegzes"] = dr["rendeles_osszegzes"].ToString();
                                    pultonkent["osszevon"] = dr["osszevon"].ToString();
                                }
                                else
                                {

                                    pultonkent["fejlec"] = "";
                                    pultonkent["fejlec2"] = "";
                                    pultonkent["szamlainfo"] = "";
                                    pultonkent["lablec"] = "";
                                    pultonkent["szamlarendez"] = "";
                                    pultonkent["rendelesblokk"] = "16,16";
                                    pultonkent["rendeles_osszegzes"] = "0";
                                    pultonkent["osszevon"] = "0";
                                }
                            };
                        };
                    }
                    catch (Exception ex)
                    {
                        // Unlike the outer catch, this one lets construction continue, so the user
                        // name, venue name and settings below are still loaded after a venue-query
                        // failure.
                        Program.SelviDor.hiba(ex.Message + ex.StackTrace, 1);
                        fizetesvalasz.hibalista.Add("Fizetés inicializálás hiba!");
                        fizetesvalasz.mindenok = 0;
                    }

                    // There is no LIMIT here. If several rows match, the last one read wins; if
                    // none match, username keeps its "" default.
                    sql = "SELECT nev FROM user WHERE userid = '" + userid.ToString() + "'";

                    using (MySqlCommand cmd = new MySqlCommand(sql, mcon1))
                    {
                        using (MySqlDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                // The name is passed through printing.ekezetconvert before it is
                                // stored.
                                username = printing.ekezetconvert(dr["nev"].ToString());
                            }
                        };
                    }

                    // Reads the venue name separately from the layout query above. helyszinnev
                    // stays "" when no row matches.
                    sql = "SELECT helyszinnev FROM helyszin WHERE helyszinid = '" + helyszinid.ToString() + "'";

                    using (MySqlCommand cmd = new MySqlCommand(sql, mcon1))
                    {
                        using (MySqlDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                helyszinnev = printing.ekezetconvert(dr["helyszinnev"].ToString());
                            }
                        };
                    }



                    // The value is written both to this instance and to the static
                    // Program.szerviznev, so code outside this class sees it too. With no row,
                    // both keep their earlier values; this field's default is "Szervizdíj".
                    sql = "SELECT value FROM settings WHERE var = 'szernev' LIMIT 1";

                    using (MySqlCommand cmd = new MySqlCommand(sql, mcon1))
                    {
                        using (MySqlDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                szerviznev = printing.ekezetconvert(dr["value"].ToString());
                                Program.szerviznev = szerviznev;
                            }
                        };
                    }


                    // Stored as raw text. szamlarendezz reads its first two characters as digits
                    // for 'blokkpult' and 'blokkvendeg'.
                    sql = "SELECT value FROM settings WHERE var = 'rendelesmezok' LIMIT 1";

                    using (MySqlCommand cmd = new MySqlCommand(sql, mcon1))
                    {
                        using (MySqlDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                rendelesmezok = dr["value"].ToString();
                            }
                        };
                    }


                    // Kept as raw text in pcdb, with no parsing.
                    sql = "SELECT value FROM settings WHERE var = 'pcd' LIMIT 1";

                    using (MySqlCommand cmd = new MySqlCommand(sql, mcon1))
                    {
                        using (MySqlDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                pcdb = dr["value"].ToString();
                            }
                        };
                    }

                    // Per-machine: only the row whose gep_id equals this gepid is read.
                    // vonalkodpenztarport stays "" otherwise.
                    sql = "SELECT value FROM settings WHERE var = 'vonalkodpenztarport' AND gep_id = '" + gepid.ToString() + "' LIMIT 1";

                    using (MySqlCommand cmd = new MySqlCommand(sql, mcon1))
                    {
                        using (MySqlDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                vonalkodpenztarport = dr["value"].ToString();
                            }
                        };
                    }




                    // The same pattern repeats for every integer setting. With no row the field
                    // keeps its declared default, here 1. A row holding non-numeric text sets it
                    // to 0, not back to 1, because int.TryParse writes 0 on failure.
                    sql = "SELECT value FROM settings WHERE var = 'afabontasnyom' LIMIT 1";

                    using (MySqlCommand cmd = new MySqlCommand(sql, mcon1))
                    {
                        using (MySqlDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                int.TryParse(dr["value"].ToString(), out afabontasnyom);
                            }
                        };
                    }

                    sql = "SELECT value FROM settings WHERE var = 'borravalovonal' LIMIT 1";

                    using (MySqlCommand cmd = new MySqlCommand(sql, mcon1))
                    {
                        using (MySqlDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                int.TryParse(dr["value"].ToString(), out borravalovonal);
                            }
                        };
                    }



                    // Global setting, parsed as a double rather than an int.
                    sql = "SELECT value FROM settings WHERE var = 'szervizafa' LIMIT 1";

                    using (MySqlCommand cmd = new MySqlCommand(sql, mcon1))
                    {
                        using (MySqlDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {

                                double.TryParse(dr["value"].ToString(), out szervizafa);
                            }
                        };
                    }


                    sql = "SELECT value FROM settings WHERE var = 'szamla_penznem' LIMIT 1";

                    using (MySqlCommand cmd = new MySqlCommand(sql, mcon1))
                    {
                        using (MySqlDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                int.TryParse(dr["value"].ToString(), out szamla_penznem);
                            }
                        };
                    }



                    // Per-machine. Without a row, priorcashwait keeps 100 from its field
                    // initializer, which runs before this constructor body.
                    sql = "SELECT value FROM settings WHERE var = 'priorcashwait' AND gep_id = '" + gepid.ToString() + "' LIMIT 1";

                    using (MySqlCommand cmd = new MySqlCommand(sql, mcon1))
                    {

                        using (MySqlDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                int.TryParse(dr["value"].ToString(), out priorcashwait);
                            }
                        };
                    }

                    // Per-machine. Without a row, vonalkodnyom keeps its initial 0.
                    sql = "SELECT value FROM settings WHERE var = 'vonalkodnyom' AND gep_id = '" + gepid.ToString() + "' LIMIT 1";

                    using (MySqlCommand cmd = new MySqlCommand(sql, mcon1))
                    {
                        using (MySqlDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                int.TryParse(dr["value"].ToString(), out vonalkodnyom);
                            }
                        };
                    }

                    // Global: this query has no gep_id filter, unlike vonalkodnyom above.
                    sql = "SELECT value FROM settings WHERE var = 'qrkodnyom'  LIMIT 1";

                    using (MySqlCommand cmd = new MySqlCommand(sql, mcon1))
                    {
                        using (MySqlDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                int.TryParse(dr["value"].ToString(), out qrkodnyom);
                            }
                        };
                    }

                    sql = "SELECT value FROM settings WHERE var = 'borravaloqr'  LIMIT 1";

                    using (MySqlCommand cmd = new MySqlCommand(sql, mcon1))
                    {
                        using (MySqlDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                int.TryParse(dr["value"].ToString(), out borravaloqr);
                            }
                        };
                    }

                    // Per-machine. Without a row, vonalkodvar keeps 500; non-numeric text makes it
                    // 0.
                    sql = "SELECT value FROM settings WHERE var = 'vonalkodvar' AND gep_id = '" + gepid.ToString() + "' LIMIT 1";

                    using (MySqlCommand cmd = new MySqlCommand(sql, mcon1))
                    {
                        using (MySqlDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                int.TryParse(dr["value"].ToString(), out vonalkodvar);
                            }
                        };
                    }
                    //szamla_bor
                    sql = "SELECT value FROM settings WHERE var = 'szamla_bor' LIMIT 1";

                    using (MySqlCommand cmd = new MySqlCommand(sql, mcon1))
                    {
                        using (MySqlDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                int.TryParse(dr["value"].ToString(), out szamla_bor);
                            }
                        };
                    }


                    // Per-machine setting read into kdskibe.
                    sql = "SELECT value FROM settings WHERE var = 'kdskibe' AND gep_id = '" + gepid.ToString() + "'  LIMIT 1";

                    using (MySqlCommand cmd = new MySqlCommand(sql, mcon1))
                    {
                        using (MySqlDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {

                                int.TryParse(dr["value"].ToString(), out kdskibe);


                            }
                        };
                    }

                    // Conversion errors are caught inside the loop, so a bad 'kds' value leaves
                    // kds null instead of reaching the outer catch.
                    sql = "SELECT value FROM settings WHERE var = 'kds' AND gep_id = '" + gepid.ToString() + "'  LIMIT 1";

                    using (MySqlCommand cmd = new MySqlCommand(sql, mcon1))
                    {
                        using (MySqlDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {

                                try
                                {
                                    // A DBNull value's ToString is "", so Convert.ToInt64 on the
                                    // next line throws and the catch sets kds to null. Text such
                                    // as "3" gives 3, and "3a" also ends in the catch.
                                    if (DBNull.Value.Equals(dr["value"]))
                                    {
                                        kds = null;
                                    }
                                    kds = Convert.ToInt64(dr["value"].ToString());
                                }
                                catch (Exception)
                                {
                                    kds = null;
                                }

                            }
                        };
                    }

                    // Per-machine. Without a row, nullaforintos keeps its default of 1.
                    sql = "SELECT value FROM settings WHERE var = 'nullaforintos' AND gep_id = '" + gepid.ToString() + "'  LIMIT 1";

                    using (MySqlCommand cmd = new MySqlCommand(sql, mcon1))
                    {
                        using (MySqlDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                int.TryParse(dr["value"].ToString(), out nullaforintos);
                            }
                        };
                    }


                    // Global setting. The result lands in afaosszevonasb.
                    sql = "SELECT value FROM settings WHERE var = 'afaosszevonas' LIMIT 1";

                    using (MySqlCommand cmd = new MySqlCommand(sql, mcon1))
                    {
                        using (MySqlDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                int.TryParse(dr["value"].ToString(), out afaosszevonasb);
                            }
                        };
                    }


                    // Per-machine. Without a row, penztartipus keeps its default of 1.
                    sql = "SELECT value FROM settings WHERE var = 'penztartipus' AND gep_id = '" + gepid.ToString() + "'  LIMIT 1";

                    using (MySqlCommand cmd = new MySqlCommand(sql, mcon1))
                    {
                        using (MySqlDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                int.TryParse(dr["value"].ToString(), out penztartipus);


                            }
                        };
                    }

                    // IFNULL turns a NULL value into "", so each of FisCat1 to FisCat4 ends up ""
                    // either when the value is NULL or when there is no row.
                    sql = "SELECT IFNULL(value, '') as value FROM settings WHERE var = 'FisCat1' LIMIT 1";

                    using (MySqlCommand cmd = new MySqlCommand(sql, mcon1))
                    {
                        using (MySqlDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                FisCat1 = dr["value"].ToString();
                            }
                        };
                    }

                    sql = "SELECT IFNULL(value, '') as value FROM settings WHERE var = 'FisCat2' LIMIT 1";

                    using (MySqlCommand cmd = new MySqlCommand(sql, mcon1))
                    {
                        using (MySqlDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                FisCat2 = dr["value"].ToString();
                            }
                        };
                    }

                    sql = "SELECT IFNULL(value, '') as value FROM settings WHERE var = 'FisCat3' LIMIT 1";

                    using (MySqlCommand cmd = new MySqlCommand(sql, mcon1))
                    {
                        using (MySqlDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                FisCat3 = dr["value"].ToString();
                            }
                        };
                    }

                    sql = "SELECT IFNULL(value, '') as value FROM settings WHERE var = 'FisCat4' LIMIT 1";

                    using (MySqlCommand cmd = new MySqlCommand(sql, mcon1))
                    {
                        using (MySqlDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                FisCat4 = dr["value"].ToString();
                            }
                        };
                    }


                    // Order matters: the next line reads forgalommezok.fruitlog, so it relies on
                    // this call having filled forgalommezok first.
                    forgalommezofeltolt(mcon1);
                    maxfruitlogid = forgalommezok.fruitlog;
                    // Runs last, on the same open connection, after all settings are loaded.
                    munkanapfeltolt(mcon1);
                }
            }
            catch (Exception ex)
            {
                // Reached by any exception outside the venue-query try, including a failed
                // connection Open. Fields not yet loaded keep their declared defaults.
                Program.SelviDor.hiba(ex.Message + ex.StackTrace, 1);
                fizetesvalasz.hibalista.Add("Fizetés inicializálás hiba!");
                fizetesvalasz.mindenok = 0;
            }

        }




        /// <summary>
        /// Default used when the machine has no 'priorcashwait' row.
        /// </summary>
        public int priorcashwait = 100;
        /// <summary>
        /// Default used when the machine has no 'vonalkodvar' row.
        /// </summary>
        public int vonalkodvar = 500;




        /// <summary>
        /// Decodes one layout value by name from the venue's 'szamlarendez' and 'rendelesblokk'
        /// entries in pultonkent, or from rendelesmezok. Any exception, including a missing
        /// pultonkent key after a failed venue query, falls to the outer catch and gives 0. An
        /// unknown name also gives 0.
        /// </summary>
        public int szamlarendezz(string mit)
        {
            try
            {
                string[] szr = pultonkent["szamlarendez"].Split('\n');

                switch (mit)
                {
                    case "fejlec":

                        return Convert.ToInt32(szr[0].Substring(0, 1));

                    case "fejlec2":

                        return Convert.ToInt32(szr[0].Substring(1, 1));

                    case "szamlainfo":

                        return Convert.ToInt32(szr[0].Substring(2, 1));

                    case "lablec":

                        return Convert.ToInt32(szr[0].Substring(3, 1));

                    case "forintkiemeles":

                        // With fewer than three lines the result is 0. For "1234\n\n5,6",
                        // forintkiemeles is 5.
                        if (szr.Length >= 3)
                        {
                            return Convert.ToInt32(szr[2].Split(',')[0]);
                        }
                        else {
                            return 0;
                        }

                    case "eurokiemeles":
                        if (szr.Length >= 3)
                        {
                            return Convert.ToInt32(szr[2].Split(',')[1]);
                        }
                        else
                        {
                            return 0;
                        }

                    case "blokkfejlec":

                        // This lookup sits outside the inner try, so a missing 'rendelesblokk' key
                        // returns 0 through the outer catch, not 16.
                        string[] bszr = pultonkent["rendelesblokk"].Split(',');

                        try
                        {
                            if (bszr.Length >= 0)
                            {
                                // The part before the first comma. "12,20" gives 12, while
                                // non-numeric text such as "x,20" ends in the catch and gives 16.
                                return Convert.ToInt32(bszr[0]);
                            }
                            else {
                                return 16;
                            }
                        }
                        catch (Exception ex)
                        {

                            return 16;
                        }




                    case "blokktorzs":

                        // Also read outside the inner try, so a missing key gives 0 rather than
                        // 16.
                        string[] bszrt = pultonkent["rendelesblokk"].Split(',');

                        try
                        {
                            if (bszrt.Length >= 1)
                            {
                                // The part after the first comma. "12,20" gives 20; "12" alone has
                                // no index 1, throws, and gives 16.
                                return Convert.ToInt32(bszrt[1]);
                            }
                            else
                            {
                                return 16;
                            }
                        }
                        catch (Exception ex)
                        {
                            return 16;
                        }
                       


                    case "blokkpult":

                        try
                        {
                            // The first character of rendelesmezok as a digit. The default
                            // "000000000" gives 0, and a non-digit such as "x" gives 0 through the
                            // catch.
                            if (rendelesmezok.Length > 0)
                            {
                                return Convert.ToInt32(rendelesmezok.Substring(0, 1));
                            }
                            else { 
                              return 0;
                            }
                        }
                        catch (Exception ex)
                        {

                            return 0;
                        }



                    case "blokkvendeg":

                        try
                        {
                            if (rendelesmezok.Length > 1)
                            {
                                // The second character of rendelesmezok as a digit. A string of
                                // length 0 or 1 gives 0.
                                return Convert.ToInt32(rendelesmezok.Substring(1, 1));
                            }
                            else
                            {
                                return 0;
                            }
                        }
                        catch (Exception ex)
                        {

                            return 0;
                        }

                    default:
                        // Any other name returns 0 without touching the stored strings.
                        return 0;
                }
            }
            catch (Exception ex)
            {
                // Catches errors from any branch not handled by an inner try, for example a short
                // or missing szamlarendez.
                return 0;
            }
        }

        /// <summary>
        /// Produces at most one byte per input character. Listed character codes become fixed byte
        /// values, other codes below 255 are cast directly, and unlisted codes of 255 or more are
        /// dropped. A null str throws at str.Length.
        /// </summary>
        public byte[] stringtoprinterformat(string str)
        {
            // Sized to the input length because no character produces more than one byte. stype
            // counts the bytes actually written.
            byte[] a = new byte[str.Length];
            int stype = 0;
            for (int i = 0; i < str.Length; i++)
            {
                int c = (Int32)str[i];

                switch (c)
                {
                    case 225:
                        a[stype] = 160;
                        stype++;
                        break;
                    case 193:
                        a[stype] = 181;
                        stype++;
                        break;
                    case 233:
                        a[stype] = 130;
                        stype++;
                        break;
                    case 201:
                        a[stype] = 144;
                        stype++;
                        break;

                    case 252:
                        a[stype] = 129;
                        stype++;
                        break;
                    case 220:
                        a[stype] = 154;
                        stype++;
                        break;
                    case 250:
                        a[stype] = 163;
                        stype++;
                        break;
                    case 218:
                        a[stype] = 233;
                        stype++;
                        break;

                    case 245:
                    // Two different character codes map to the same byte here, and likewise in the
                    // pair below and the two pairs further down.
                    case 337:
                        a[stype] = 139;
                        stype++;
                        break;
                    case 213:
                    case 336:
                        a[stype] = 138;
                        stype++;
                        break;

                    case 246:
                        a[stype] = 148;
                        stype++;
                        break;
                    case 214:
                        a[stype] = 153;
                        stype++;
                        break;
                    case 243:
                        a[stype] = 162;
                        stype++;
                        break;
                    case 211:
                        a[stype] = 224;
                        stype++;
                        break;
                    case 237:
                        a[stype] = 161;
                        stype++;
                        break;
                    case 205:
                        a[stype] = 214;
                        stype++;
                        break;

                    case 251:
                    case 369:
                        a[stype] = 251;
                        stype++;
                        break;
                    case 219:
                    case 368:
                        a[stype] = 235;
                        stype++;
                        break;

                    default:

                        // Unlisted characters pass through as their own code only when it is below
                        // 255. For example, "Ab" followed by a char of code 8364 yields 2 bytes,
                        // not 3.
                        if (str[i] < (char)255)
                        {
                            a[stype] = (byte)str[i];
                            stype++;
                        }

                        break;
                }


            }

            // Copies only the written bytes, so dropped characters leave no zero bytes at the end
            // of the result.
            byte[] a2 = new byte[stype];

            for (int i = 0; i < stype; i++)
            {
                a2[i] = a[i];
            }


            return a2;
        }


        /// <summary>
        /// Platform-invoke declaration of the Win32 CreateFile function. The result is wrapped in a
        /// SafeFileHandle, which closes the handle on disposal. SetLastError = true lets
        /// Marshal.GetLastWin32Error report why the call failed.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern SafeFileHandle CreateFile(
            string lpFileName,
            System.IO.FileAccess dwDesiredAccess,
            uint dwShareMode,
            IntPtr lpSecurityAttributes,
            System.IO.FileMode dwCreationDisposition,
            uint dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        /// <summary>
        /// Default kept when there is no 'afabontasnyom' row.
        /// </summary>
        private int afabontasnyom = 1;
        /// <summary>
        /// The shown constructor overwrites this default from its argument, as it does asztal_id,
        /// viptipus and asztalnev.
        /// </summary>
        public long asztalrendelesid = -1;

        public string alappenznem = " Ft";
        public string username = "";
        public string helyszinnev = "";
        /// <summary>
        /// Replaced by the 'szernev' setting when that row exists, after conversion through
        /// printing.ekezetconvert.
        /// </summary>
        public string szerviznev = "Szervizdíj";
        public long asztal_id = -1;
        /// <summary>
        /// Default kept when this machine has no 'nullaforintos' row.
        /// </summary>
        public int nullaforintos = 1;

        public int viptipus = -1;

        /// <summary>
        /// The four FisCat fields are each loaded from the setting of the same name, with NULL
        /// turned into "".
        /// </summary>
        public string FisCat1 = "";
        public string FisCat2 = "";
        public string FisCat3 = "";
        public string FisCat4 = "";


        /// <summary>
        /// Default kept when this machine has no 'penztartipus' row.
        /// </summary>
        public int penztartipus = 1;
        public string vonalkodpenztarport = "";

        public string pcdb = "";

        private int penztargyujto = 1;

        private long aktmunkanap = -1;

        public string asztalnev = "";


        /// <summary>
        /// Set from forgalommezok.fruitlog near the end of construction. It keeps -1 if
        /// construction fails before that point.
        /// </summary>
        private long maxfruitlogid = -1;
        /// <summary>
        /// One character per position. szamlarendezz reads positions 0 and 1 as digits, and this
        /// default makes both 0.
        /// </summary>
        public string rendelesmezok = "000000000";
        /// <summary>
        /// Initialized at declaration, so the dictionary exists before the constructor body starts
        /// indexing into it.
        /// </summary>
        public Dictionary<string, string> hibalista = new Dictionary<string, string>();
        /// <summary>
        /// Holds the venue layout strings under the keys fejlec, fejlec2, szamlainfo, lablec,
        /// szamlarendez, rendelesblokk, rendeles_osszegzes and osszevon, all as text.
        /// </summary>
        public Dictionary<string, string> pultonkent = new Dictionary<string, string>();






    }
}
