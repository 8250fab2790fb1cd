/*
 * Result and response shapes. fullfelutvissza wraps a list of felutvissza items, each with its own
 * modifier list. rendelesszam groups rendelesszam_rendeles lines, and prioreladasvalasztype
 * carries a status result with preset defaults. The classes marked XmlRoot("Response") map XML
 * replies through System.Xml.Serialization, and they differ only in how much of Response they
 * bind: ErrorCode alone, Data as text, Data/RequestLine1/ReceiptNo, or Data/RequestLine1/ApNum.
 * Collections are created at construction, so they start empty rather than null.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace SelviDor
{
    /// <summary>
    /// fullfelutvissza sajat tipus
    /// </summary>    
    public class fullfelutvissza
    {
        /// <summary>
        /// This list is created with the object, so a fresh instance serializes it as an empty
        /// array, not null.
        /// </summary>
        public List<felutvissza> felutottek = new List<felutvissza>();
        /// <summary>
        /// kiosk_vonalkod starts as an empty string. aktiv_kor and asztalrendelesid stay 0, and
        /// vip_id stays null.
        /// </summary>
        public fullfelutvissza()
        {
            kiosk_vonalkod = "";
        }
        public int aktiv_kor { get; set; }
        public long asztalrendelesid { get; set; }
        public string kiosk_vonalkod { get; set; }
        public string vip_id { get; set; }
    }
    /// <summary>
    /// fullfelutvissza csak visszaadott tipusok fruitsunfluttomor-notification.fruit-hoz
    /// </summary>
    public class felutvissza
    {
        public felutvissza()
        {
            
        }
        /// <summary>
        /// darab   
        /// </summary>
        public double darab { get; set; }
        public long termekid { get; set; }
        public long rendelesid { get; set; }
        /// <summary>
        /// menu_id and rkapcsid are nullable, so null stays distinct from an id of 0.
        /// </summary>
        public long? menu_id { get; set; }
        public long? rkapcsid { get; set; }
        public long termekkiszerelesid { get; set; }
        /// <summary>
        ///a termék ára, ami a rendelés tál táblájában is szerepel   
        /// </summary>
        public double ar { get; set; }
        public string nev { get; set; }
        public int kor { get; set; }
        public int vendeg { get; set; }
        public string extra_modos { get; set; }
        /// <summary>
        /// This public field starts as an empty list, whereas termefeltype.modositok on the
        /// submitting side starts null.
        /// </summary>
        public List<rmodositotype> modositok = new List<rmodositotype>();  
    }

    /// <summary>
    /// fullrendelesszam - prioreladasvalasz     
    /// </summary>    
    public class rendelesszam
    {
        /// <summary>
        /// tetelek is created here, so a new rendelesszam has an empty line list instead of null.
        /// </summary>
        public rendelesszam()
        {            
            tetelek = new List<rendelesszam_rendeles>();
        }
        /// <summary>
        /// rendelesszam   
        /// </summary>
        public int rendeles_szam { get; set; }
        public long rendeles_id { get; set; }
        /// <summary>
        /// DateTime is not nullable, so when unset it holds DateTime.MinValue.
        /// </summary>
        public DateTime asztalnyitas_ido { get; set; }
        public int storno { get; set; }
        public List<rendelesszam_rendeles> tetelek { get; set; }
    }
    public class rendelesszam_rendeles
    {
        public rendelesszam_rendeles()
        {}
        /// <summary>
        /// termeknev   
        /// </summary>
        public string termeknev { get; set; }
        public double termek_db { get; set; }
        /// <summary>
        /// Modifiers are held only as plain strings, starting as an empty list.
        /// </summary>
        public List<string> modositok = new List<string>();  
    }
    /// <summary>
    /// prioreladasvalaszkezeseptype sajatipus     
    /// </summary>
    public class prioreladasvalasztype
    {
        /// <summary>
        /// siker and ujra start at 0 and both strings start empty, so reading transzam or hiba
        /// gives "" rather than null.
        /// </summary>
        public prioreladasvalasztype()
        {
            siker = 0;
            transzam = "";
            hiba = "";
            ujra = 0;
        }
        public int siker { get; set; }
        public int ujra { get; set; }
        public string transzam { get; set; }
        public string hiba { get; set; }
    }

    /// <summary>
    /// XmlRoot maps the Response root element, and ErrorCode and Data bind to child elements of the
    /// same name. In the sample below, the receipt value ends up in Data.RequestLine1.ReceiptNo,
    /// and ErrorCode is kept as the text "0".
    /// </summary>
    [XmlRoot("Response")]
    public class priorcashResponse2
    {

        // <?xml version="1.0" encoding="UTF-8"?>
        //<Response>
        //  <ErrorCode>0</ErrorCode>
        //  <Data>
        //    <RequestLine1>
        //      <ReceiptNo>2019/000-000124</ReceiptNo>
        //    </RequestLine1>
        //  </Data>
        //</Response>
        public string ErrorCode { get; set; }
        public priorcashResponseDataType Data { get; set; }
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor like this one to create the
        /// object while reading.
        /// </summary>
        public priorcashResponse2()
        {
           
        }
    }
    public class priorcashResponseDataType
    {
        /// <summary>
        /// The property name must match the RequestLine1 element exactly, because XML element
        /// matching is case-sensitive.
        /// </summary>
        public priorcashResponseDataTypeRequest1 RequestLine1 { get; set; }


        public priorcashResponseDataType()
        {

        }
    }
    public class priorcashResponseDataTypeRequest1
    {
        /// <summary>
        /// The receipt number is kept as text, with no parsing.
        /// </summary>
        public string ReceiptNo { get; set; }
        
    }

    /// <summary>
    /// Only ErrorCode is bound. XmlSerializer skips unknown elements by default, so any Response,
    /// including one with Data, can be read through this class just to check the code.
    /// </summary>
    [XmlRoot("Response")]
    public class priorcashResponseAlap
    {
        public string ErrorCode { get; set; }
        public priorcashResponseAlap()
        {
            
        }
    }

    /// <summary>
    /// Data is a string here, which suits a Response whose Data element holds text rather than
    /// nested elements.
    /// </summary>
    [XmlRoot("Response")]
    public class priorcashResponse
    {
        public string ErrorCode { get; set; }
        public string Data { get; set; }

    }
    /// <summary>
    /// This class uses the same Response root, but Data must contain a RequestLine1 element whose
    /// ApNum child is read as text.
    /// </summary>
    [XmlRoot("Response")]
    public class priorcashrdresponse
    {
        public string ErrorCode { get; set; }
        public priorcashrddata Data { get; set; }

    }

    public class priorcashrddata
    {
        public priorcashrdRequestLine1 RequestLine1 { get; set; }
    }

    public class priorcashrdRequestLine1
    {
        public string ApNum { get; set; }
    }

}
