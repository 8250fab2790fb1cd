using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SelviDor
{
    /// <summary>
    /// Pairs a file name with its checksum, so a client can compare and fetch only changed files.
    /// </summary>
    public class updateclass
    {
        /// <summary>
        /// file fájlnév, checksum 
        /// </summary>
        public string checksum { get; set; }
        public string file { get; set; }
    }
    /// <summary>
    /// geplista visszatérő érték   
    /// </summary>
    public class geplist
    {
        public long gepid { get; set; }
        public string ipcim { get; set; }
        /// <summary>
        /// Time of this terminal's last sync, used to spot terminals that have fallen behind.
        /// </summary>
        public DateTime uccsosync { get; set; }
        public int lesz { get; set; }
        public int felsz { get; set; }
        public string usernev { get; set; }
        public string hely { get; set; }
        public string verzio { get; set; }
        public string platform { get; set; }
        /// <summary>
        /// 1, ha a terminálnak újra kell kérnie a státuszokat.
        /// </summary>
        public int kellstatussync { get; set; }
    }
    /// <summary>
    /// hibalista visszatérő érték   
    /// </summary>
    public class hibaclass
    {
        public string hibanev { get; set; }
        public long gepid { get; set; }
        public DateTime ido { get; set; }
    }
    /// <summary>
    /// mygepszamclass visszatérő érték   
    /// </summary>
    public class mygepszamclass
    {
        /// <summary>
        /// The terminal number assigned to the caller, sent back together with the server version.
        /// </summary>
        public int mygepszam { get; set; }
        public string serverversion { get; set; }
        /// <summary>
        /// Table orders to be deleted, passed as one string rather than a list, so both sides must
        /// agree on its format.
        /// </summary>
        public string torlendoasztalrendelesek { get; set; }
        public string mydb { get; set; }
    }
    /// <summary>
    /// gepidtype sajatipus     
    /// </summary>
    public class gepidclass
    {
        /// <summary>
        /// apikey   
        /// </summary>
        public string apikey { get; set; }
        /// <summary>
        /// Identifies the calling terminal; tablak lists which tables and fields it wants synced.
        /// </summary>
        public int gepid { get; set; }
        public int helyszin { get; set; }
        public string verzio { get; set; }
        public string platform { get; set; }
        public tablamezokclass[] tablak { get; set; }
    }
    /// <summary>
    /// stornotype - stornovissza.php visszatérési érték    
    /// </summary>    
    public class stornovisszatype
    {
        /// <summary>
        /// maxrendid  
        /// </summary>
        public long maxrendid { get; set; }
        /// <summary>
        /// Highest ids per table after a cancellation, so terminals can resync from these points;
        /// status and error report the outcome.
        /// </summary>
        public long maxasztrendid { get; set; }
        public long maxszamlakafaid { get; set; }
        public long maxszamlakid { get; set; }
        public long asztrend_szamlak { get; set; }
        public long maxrendkifid { get; set; }
        public long maxtranid { get; set; }
        public long maxborravaloid { get; set; }
        public int status { get; set; }
        public string error { get; set; }
    }
    /// <summary>
    /// sajatipus - geprendeles     
    /// </summary>
    public class geprendelesclass
    {
        /// <summary>
        /// asztalrendelesek sajatipus   
        /// </summary>
        public string asztalrendelesek { get; set; }
        /// <summary>
        /// Each string field holds one table's data in serialized form rather than as typed lists.
        /// </summary>
        public string rendelesmodositokidk { get; set; }
        public string rendelesek { get; set; }
        public string hazhozwoltidk { get; set; }
        public string hazhozhonlapidk { get; set; }
        public string hazhoznetpinceridk { get; set; }
        public string asztal_rendeles_nevek { get; set; }
        public string tulajdonsag_vendeg { get; set; }
        public string borravalo { get; set; }
        public string rendeles_kifizetes { get; set; }
        public string asztal_rendeles_korok { get; set; }
        public string asztal_rendeles_kupon { get; set; }
        public int maxgepszam { get; set; }
        public int kdskibe { get; set; }
        public string aktholvan { get; set; }
        public string aktuser { get; set; }
        public string nyitottasztal { get; set; }
        public string aktasztal { get; set; }
        /// <summary>
        /// Nullable, so no active table can be told apart from id 0.
        /// </summary>
        public long? aktasztalid { get; set; }
    }

    /// <summary>
    /// rendelesidtype sajatipus     
    /// </summary>
    public class rendelesidek
    {
        /// <summary>
        /// vip_tranzakcio   
        /// </summary>
        public long vip_tranzakcio { get; set; }
        /// <summary>
        /// One last-seen id per synced table; field names follow the table names, so renaming one
        /// breaks the mapping.
        /// </summary>
        public long asztal_rendeles { get; set; }
        public long rendeles { get; set; }
        public long asztal_rendeles_szamlak { get; set; }
        public long rendeles_kifizetes { get; set; }
        public long borravalo { get; set; }
        public long asztal_rendeles_kupon { get; set; }
        public long rendeles_szamlak { get; set; }
        public long storno { get; set; }
        public long rendeles_blokk { get; set; }
        public long errorlog { get; set; }
        public long tulajdonsag_vendeg { get; set; }
        public long asztal_rendeles_nevek { get; set; }
        public long fruitlog { get; set; }
        public long hazhoz_futartranzakcio { get; set; }
        public long rendeles_szamlak_afa { get; set; }
        public long rendeles_modositok { get; set; }
        public long hazhoz_netpincer { get; set; }
        public long hazhoz_honlap { get; set; }
        public long hazhoz_wolt { get; set; }
    }
    /// <summary>
    /// tablamezokclass sajatipus     
    /// </summary>
    public class tablamezokclass
    {
        /// <summary>
        /// tablanev   
        /// </summary>
        public string tablanev { get; set; }
        /// <summary>
        /// tablaid   
        /// </summary>
        public string tablaid { get; set; }
        /// <summary>
        /// mezonevek   
        /// </summary>
        public string mezonevek { get; set; }
        /// <summary>
        /// tipus 
        ///          0: összes szinkron, 1: új rendelés szinkron
        /// </summary>
        public int tipus { get; set; }
    }
    /// <summary>
    /// tablaclass sajatipus     
    /// </summary>
    public class tablaclass
    {
        /// <summary>
        /// tablanev   
        /// </summary>
        public string tablanev { get; set; }
        /// <summary>
        /// tablaid   
        /// </summary>
        public string tablaid { get; set; }
        /// <summary>
        /// Highest ids already held for this table, so only newer rows are fetched.
        /// </summary>
        public long[] maxidek { get; set; }
    }
    //
    // Summary:
    //     Az rdlog tábla rekordjának megfelelő objektum.    
    //
    internal class modositassor
    {
        /// <summary>
        /// Internal only, so it never appears in the public contract; tablaid_szam is the numeric
        /// form of tablaid.
        /// </summary>
        public long modositasid { get; set; }
        public string tablanev { get; set; }
        public string tablaid { get; set; }
        public long tablaid_szam { get; set; }
    }
    /// <summary>
    /// lekérdezett rendelés adatok
    /// </summary>    
    public class rendelesadatok
    {
        public long rendelesid { get; set; }
        public string modositok { get; set; }
        public string tnev { get; set; }
        public string kiszerelesnev { get; set; }
        /// <summary>
        /// Quantity is a double, so fractional portions are allowed.
        /// </summary>
        public double termek_db { get; set; }
        public double fizetar { get; set; }
        public double fizet { get; set; }
    }

    /// <summary>
    /// szinkronrekordokat tartalmazza 
    ///     tipus: 0: csak a legújabb rekordok kérdezen le
    ///     1: a legújabb rekordok mellé raktározza, a felsorolt idszámot
    /// </summary>    
    public class szinkronadatok
    {
        /// <summary>
        /// A public field, not a property, and null until filled, so readers must check for null
        /// before use.
        /// </summary>
        public Dictionary<string, string> adatok = null;
        /// <summary>
        /// tablanev   
        /// </summary>
        public string tablanev { get; set; }
        /// <summary>
        /// tablaid   
        /// </summary>
        public string tablaid { get; set; }
        /// <summary>
        /// mezonevek   
        /// </summary>
        public string tablamezok { get; set; }
        /// <summary>
        /// tipus ( leírja milyen rekordokat kérdezünk le lsd fent )   
        /// </summary>
        public int tipus { get; set; }
        /// <summary>
        /// mid   
        /// </summary>
        public long mid { get; set; }
    }
    /// <summary>
    /// aktasztalgepadatok   
    /// </summary>
    public class aktasztalgepadatok
    {
        /// <summary>
        /// usernev   
        /// </summary>
        public string usernev { get; set; }
        /// <summary>
        /// terminalnev   
        /// </summary>
        public string terminalnev { get; set; }
    }
    /// <summary>
    /// szinkronfeladatok   
    ///         tipusok  0; ami újabb lett, 1: számlák
    /// </summary>    
    public class szinkronfeladatok
    {
        /// <summary>
        /// tablanev   
        /// </summary>
        public string tablanev { get; set; }
        /// <summary>
        /// tablaid  
        /// </summary>
        public string tablaid { get; set; }
        /// <summary>
        /// tablaid_szam  
        /// </summary>
        public long tablaid_szam { get; set; }
    }
}
