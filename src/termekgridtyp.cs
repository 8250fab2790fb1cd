using System.Collections.Generic;
using System.Linq;

namespace SelviDor
{
    /// <summary>
    /// Egy fizetendő rendelés sor (termekgridtype.termekek eleme). Az árak egységárak; a módosítós
    /// árak, a darab szövege és a módosítók nevei a többi mezőből számolódnak, mert az osszevon
    /// összevonás csak az alapmezőket másolja.
    /// </summary>
    public class termekgridtyp
    {
        public long rendelesid { get; set; }
        /// <summary>
        /// null: önálló sor; = rendelesid: menü fej; = a fej rendelesid-je: menü elem
        /// </summary>
        public long? menu_id { get; set; }
        public long termekid { get; set; }
        public long termekkiszerelesid { get; set; }
        public string termeknev { get; set; }
        public string kiszerelesnev { get; set; }
        public string termeknev_teljes { get; set; }
        public double termekdarab { get; set; }
        /// <summary>
        /// kedvezményes egységár módosítók nélkül
        /// </summary>
        public double termekar { get; set; }
        /// <summary>
        /// listaár módosítók nélkül
        /// </summary>
        public double teljesar { get; set; }
        public double kedvezmenyszazalek { get; set; }
        public double afa_ertek { get; set; }
        public long afaid { get; set; }
        public int termekszerviz { get; set; }
        public string fizetosmodositonevek { get; set; } = "";
        public List<modositokgridtype> modositok { get; set; } = new List<modositokgridtype>();

        public double termekarmod { get { return termekar + modositok.Sum(m => m.modosito_ar * m.modosito_darab); } }
        public double teljesarmod { get { return teljesar + modositok.Sum(m => m.modosito_teljesar * m.modosito_darab); } }
        public string darab { get { return termekdarab.ToString(); } }
        public string modositonevek { get { return string.Join("\n", modositok.Select(m => m.modosito_nev)); } }
    }

    public class modositokgridtype
    {
        public long modositoid { get; set; }
        public string modosito_nev { get; set; }
        public double modosito_ar { get; set; }
        public double modosito_teljesar { get; set; }
        public int modosito_darab { get; set; }
    }

    /// <summary>
    /// A printer tábla egy sora, ahogy a nyomtatás használja.
    /// </summary>
    public class printertype
    {
        public int karakterszam { get; set; }
        public int eleje_sor_szam { get; set; }
        public int vege_sor_szam { get; set; }
        public int tipus { get; set; }
        public int margo { get; set; }
        public string printernev { get; set; }
        public string ip { get; set; }
        public int port { get; set; }
    }

    /// <summary>
    /// printer.tipus értékei. A 3 a soros port / eszköz út (fizetes.nyomtatas), ezért a nyugta250.
    /// </summary>
    public enum printertipetype
    {
        helyi = 0,
        POS = 1,
        xpdp80 = 2,
        nyugta250 = 3
    }
}
