/*
 * Nested data classes with no logic of their own. termekfelutestype is a header holding gepid,
 * helyszinid, userid, asztalid and timing values plus a list of termefeltype items. Each item can
 * hold a list of rmodositotype entries. termekfelutestypeokeoke inherits the whole header and adds
 * an invoiceInfotype block and identifying strings. The constructors create none of the lists, so
 * each stays null until a caller assigns it.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SelviDor
{
    /// <summary>
    /// Every inherited header property stays available on this type, so an instance can be used
    /// wherever a termekfelutestype is expected.
    /// </summary>
    public class termekfelutestypeokeoke : termekfelutestype
    {
        /// <summary>
        /// invoiceInfo is a public field, not a property, and it is null until assigned;
        /// Newtonsoft.Json serializes public fields by default, so it is written alongside the
        /// properties.
        /// </summary>
        public invoiceInfotype invoiceInfo;
        public int kioszk { get; set; }
        public string orderNumber { get; set; }
        public string tableName { get; set; }
        /// <summary>
        /// orderIdentifier   
        /// </summary>
        public string orderIdentifier { get; set; }
        public string deviceName { get; set; }

    }
    public class invoiceInfotype
    {
        public string name { get; set; }
        public string countryCode { get; set; }
        public string zip { get; set; }
        public string city { get; set; }
        public string street { get; set; }
        public string streetNumber { get; set; }
        public string floor { get; set; }
        public string taxNumber { get; set; }
        public string taxNumberFull { get; set; }
        public string email { get; set; }
    }
    /// <summary>
    /// termekfelutestype sajatipus     
    /// </summary>

    public class termekfelutestype
    {
       
        /// <summary>
        /// Only invoiced is set here. rendelesek stays null, and the nullable idozitett, szekszam,
        /// ujaktivkor and fizetve stay null until a caller fills them.
        /// </summary>
        public termekfelutestype()
        {
            invoiced = 0;
        }
        /// <summary>
        /// idozitett   
        /// </summary>
        public DateTime? idozitett { get; set; }
        /// <summary>
        /// megjegyzes   
        /// </summary>
        public string comment { get; set; }
        /// <summary>
        /// gepid   
        /// </summary>
        public long gepid { get; set; }
        public long helyszinid { get; set; }
        public long userid { get; set; }
        public string apikey { get; set; }
        public long asztalid { get; set; }
        /// <summary>
        /// Being int?, szekszam can be null, which is distinct from a value of 0.
        /// </summary>
        public int? szekszam { get; set; }
        public int invoiced { get; set; }
        public string uuid { get; set; }
        public int? ujaktivkor { get; set; }
        public long asztalrendelesid { get; set; }
        public string version { get; set; }
        public string asztalnev { get; set; }
        public string usernev { get; set; }
        /// <summary>
        /// This list is not created by the constructor, so code reading it must expect null when
        /// none was supplied.
        /// </summary>
        public List<termefeltype> rendelesek { get; set; }

        public int? fizetve { get; set; }

    }
    /// <summary>
    /// termefeltype sajatipus     
    /// </summary>
    public class termefeltype
    {
        /// <summary>
        /// rendelesid   
        /// </summary>
        public long rendelesid { get; set; }
        public long termekkiszerelesid { get; set; }
        /// <summary>
        /// darab   
        /// </summary>
        public double darab { get; set; }
        /// <summary>
        /// vendeg and kor are plain ints, so every item carries a value, 0 when none is given.
        /// </summary>
        public int vendeg { get; set; }
        public int kor { get; set; }
        /// <summary>
        /// egyediazonosito and termekkapcssorszam are public fields rather than properties, and
        /// both default to null.
        /// </summary>
        public string egyediazonosito;
        /// <summary>
        /// - kapcs -sorszama   
        /// </summary>
        public string termekkapcssorszam;
        public string extra_modos { get; set; }
        /// <summary>
        /// nullbol kell osszerakni   
        /// </summary>
        public  List<rmodositotype> modositok { get; set; }
        /// <summary>
        /// elvitel and idoszakos_ar are set to null, the same value these nullable types get by
        /// default. modositok is not created, so it also starts null.
        /// </summary>
        public termefeltype()
        {
            elvitel = null;
            idoszakos_ar = null;
        }
        public long? elvitel { get; set; }
        public int? menu_id { get; set; }
        /// <summary>
        /// A null idoszakos_ar stays distinct from a value of 0.
        /// </summary>
        public double? idoszakos_ar { get; set; }

    }
    /// <summary>
    /// rmodositotype sajatipus     
    /// </summary>
    public class rmodositotype
    {
        /// <summary>
        /// darab is an int here, while the item-level termefeltype.darab is a double.
        /// </summary>
        public string modosito_nev { get; set; }
        /// <summary>
        /// modositoid   
        /// </summary>
        public long modositoid { get; set; }
        /// <summary>
        /// modcsoportid is nullable, so a modifier entry can carry no group value at all.
        /// </summary>
        public long? modcsoportid { get; set; }
        /// <summary>
        /// darab   
        /// </summary>
        public int darab { get; set; }
        /// <summary>
        /// felar   
        /// </summary>
        public double felar { get; set; }
    }
}
