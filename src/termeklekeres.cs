/*
 * Data shapes with no logic. Container classes hold List fields that are created at construction.
 * fulltermek groups termektype, kategoriatype, asztaltype and menutype lists along with several
 * int and string values. fullmodosito groups modositotype, modcsoporttype and
 * modcsoport_modositoktype lists, the last pairing a modcsoport_id with a modositok_id to link the
 * other two. fulluser, fullasztal and fullhelyszin each wrap a single list. settingstype pairs a
 * gepid with a list of var/value entries.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SelviDor
{
    /// <summary>
    /// termektype sajatipus     
    /// </summary>
    public class termektype
    {
        /// <summary>
        /// termekid   
        /// </summary>
        public long termekid { get; set; }
        public long termekkiszerelesid { get; set; }
        public long szulo { get; set; }
        /// <summary>
        /// szulo is a plain long, while menu_id and termekkiszkapcs are nullable, so those two can
        /// be null rather than 0.
        /// </summary>
        public long? menu_id { get; set; }
        public long? termekkiszkapcs { get; set; }
        public int vankore { get; set; }
        public string nev { get; set; }
        public double ar { get; set; }
        public string szin { get; set; }
        public string termekora { get; set; }
        public string termek_mod { get; set; }
        public string termek_mod_kot { get; set; }
    }
    public class kategoriatype
    {
        public long kategoriaid { get; set; }
        public long kategoriaszulo { get; set; }
        public string kategorianev { get; set; }
        public string szin { get; set; }

        /// <summary>
        /// kat_sorrend is nullable, so a category may carry no value here; null stays distinct from
        /// 0.
        /// </summary>
        public int? kat_sorrend { get; set; }
    }
    /// <summary>
    /// asztaltype is the element type of both fulltermek.asztalok and fullasztal.asztalok.
    /// </summary>
    public class asztaltype
    {
        public long asztalid { get; set; }
        public long asztalrendelesid { get; set; }
        public int posx { get; set; }
        public int posy { get; set; }
        public int meretx { get; set; }
        public int szek { get; set; }
        public int meretz { get; set; }
        public int emelet { get; set; }
        public int alakzat { get; set; }
        public int vankds { get; set; }
        public string nev { get; set; }
        public string jogszintek { get; set; }
    }
    /// <summary>
    /// fullmodosito sajat tipus
    /// </summary>    
    public class fullmodosito
    {
        /// <summary>
        /// All three lists are created with the object, so an empty result serializes as three
        /// empty arrays rather than nulls.
        /// </summary>
        public List<modositotype> modositok = new List<modositotype>();
        public List<modcsoport_modositoktype> modcsoport_modositok = new List<modcsoport_modositoktype>();
        public List<modcsoporttype> modcsoport = new List<modcsoporttype>();
    }
    /// <summary>
    /// modositotype - modositok
    /// </summary>
    public class modositotype
    {
        /// <summary>
        /// modositoid   
        /// </summary>
        public long modositoid { get; set; }
        public string modosito_nev { get; set; }
        public double felar { get; set; }
    }
    /// <summary>
    /// modcsoport_modositoktype - modcsoport_modositok      
    /// </summary>
    public class modcsoport_modositoktype
    {
        /// <summary>
        /// modcsoport_modosito_id   
        /// </summary>
        public long modcsoportmodid { get; set; }
        /// <summary>
        /// modcsoport_id   
        /// </summary>
        public long modcsoport_id { get; set; }
        /// <summary>
        /// modosito_id
        /// </summary>
        public long modositok_id { get; set; }
    }
    /// <summary>
    /// modcsoporttype - modcsoport      
    /// </summary>
    public class modcsoporttype
    {
        /// <summary>
        /// modcsoport_id   
        /// </summary>
        public long modcsoportid { get; set; }
        public string modcsoportnev { get; set; }
        /// <summary>
        /// mindarab and maxdarab are plain ints, so both are always present, defaulting to 0 when
        /// not supplied.
        /// </summary>
        public int mindarab { get; set; }
        public int maxdarab { get; set; }
    }
    /// <summary>
    /// fulluser sajat tipus
    /// </summary>    
    public class fulluser
    {
        /// <summary>
        /// The list is created with the object, so a container with no users holds an empty list,
        /// not null.
        /// </summary>
        public List<usertype> userek = new List<usertype>();
    }
    /// <summary>
    /// usertype - userek
    /// </summary>
    public class usertype
    {
        /// <summary>
        /// userid   
        /// </summary>
        public long userid { get; set; }
        public string nev { get; set; }
        public string jogok { get; set; }
        public string password { get; set; }
        public int kep { get; set; }
        public long jog_szint_id { get; set; }
    }

    /// <summary>
    /// settingstype - queryby kapott érték
    /// </summary>
    public class settings
    {
        /// <summary>
        /// var is a contextual keyword in C#, so it is valid as a property name. Each settings
        /// instance holds one var/value pair of strings.
        /// </summary>
        public string var { get; set; }
        public string value { get; set; }
    }
    public class settingstype
    {
        public long gepid { get; set; }
        /// <summary>
        /// beallitasok is not initialized, so it is null until assigned, unlike the List fields of
        /// the container classes.
        /// </summary>
        public List<settings> beallitasok { get; set; }
    }

    /// <summary>
    /// fulltermek sajat tipus
    /// </summary>    
    public class fulltermek
    {        
        /// <summary>
        /// The four lists are public fields created at construction, while the members after the
        /// constructor are properties.
        /// </summary>
        public List<termektype> termekek = new List<termektype>();
        public List<kategoriatype> kategoriak = new List<kategoriatype>();
        public List<asztaltype> asztalok = new List<asztaltype>();
        public List<menutype> menuk = new List<menutype>();        
        /// <summary>
        /// vanfizetes, gyorsterminal and szekszam are set to 0, the value an int gets by default
        /// anyway. The five string properties stay null.
        /// </summary>
        public fulltermek()
        {
            vanfizetes = 0;
            gyorsterminal = 0;
            szekszam = 0;
        }

        public int vanfizetes { get; set; }
        public int gyorsterminal { get; set; }
        public int szekszam { get; set; }
        public string okeokel { get; set; }
        public string raiffeiseaccnum { get; set; }
        public string raiffeisenapi { get; set; }
        public string leading { get; set; }
        public string afrpem { get; set; }

    }
    /// <summary>
    /// menutype - menuk    
    /// </summary>
    public class menutype
    {
        /// <summary>
        /// menuid
        /// </summary>
        public long menu_id { get; set; }
        /// <summary>
        /// menu_id and menuid are separate properties, each serialized under its own name, and
        /// nothing here keeps them equal.
        /// </summary>
        public long menuid { get; set; }
        public int almenuid { get; set; }
        public string almenu_nev { get; set; }
        public string almenu_termek { get; set; }
        
    }
    /// <summary>
    /// fullasztal sajat tipus
    /// </summary>    
    public class fullasztal
    {        
        /// <summary>
        /// Holds only asztaltype items, without the other lists of fulltermek.
        /// </summary>
        public List<asztaltype> asztalok = new List<asztaltype>();        
    }
    /// <summary>
    /// fullhelyszin sajat tipus
    /// </summary>    
    public class fullhelyszin
    {        
        /// <summary>
        /// The list is created at construction, so a new instance never has a null helyszinek.
        /// </summary>
        public List<helyszintype> helyszinek = new List<helyszintype>();        
    }
    /// <summary>
    /// helyszintype - helyszinek
    /// </summary>
    public class helyszintype
    {
        /// <summary>
        /// helyszinid      
        /// </summary>
        public long helyszinid { get; set; }
        public string helyszinnev { get; set; }
    }

}
