using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SelviDor
{
    /// <summary>
    /// logoláshoz értékek
    /// </summary>
    public static class logtipusok
    {
        /// <summary>
        /// Each property returns the same literal as its own name. These values are meant for
        /// fruitlogtype.tipus, so changing a literal splits log entries already written under the
        /// old text from new ones.
        /// </summary>
        public static string nyitas
        {
            get { return "nyitas"; }
        }
        public static string szerviz
        {
            get { return "szerviz"; }
        }
        public static string termekfelutes
        {
            get { return "termekfelutes"; }
        }
        public static string kedvezmeny
        {
            get { return "kedvezmeny"; }
        }
        public static string torles
        {
            get { return "torles"; }
        }
        public static string storno
        {
            get { return "storno"; }
        }
        public static string torlesall
        {
            get { return "torlesall"; }
        }
        public static string elonyugta
        {
            get { return "elonyugta"; }
        }
        public static string fizetes
        {
            get { return "fizetes"; }
        }
        public static string reszfizetes
        {
            get { return "reszfizetes"; }
        }
        public static string zaras
        {
            get { return "zaras"; }
        }
        public static string athelyezes
        {
            get { return "athelyezes"; }
        }
        public static string elvitel
        {
            get { return "elvitel"; }
        }
        /// <summary>
        /// This value and PenztarGepHiba keep their mixed case, unlike the lowercase rest, so any
        /// code that matches these names must match case as written.
        /// </summary>
        public static string VIP
        {
            get { return "VIP"; }
        }
        public static string PenztarGepHiba
        {
            get { return "PenztarGepHiba"; }
        }
    }

    /// <summary>
    /// kombinálható értékek a fizetések választására
    /// </summary>
    public class fizetesvalasztype
    {
        /// <summary>
        /// a termékek, vendégek, asztalok kiválasztásának módja
        /// 0=csak kijelöltek
        /// 1=összes
        /// 2=kivéve kijelölt
        /// </summary>
        public int mindenok { get; set; }

        /// <summary>
        /// 0=csak asztal
        /// 1=asztal és zárási sorok
        /// </summary>
        public int asztzar {set;get;}

        /// <summary>
        /// This list starts empty and not null, so callers can add messages without creating it
        /// first.
        /// </summary>
        public List<string> hibalista = new List<string>();

        /// <summary>
        /// By default the selection covers everything (mindenok = 1, all) and only the table
        /// (asztzar = 0), not the closing rows.
        /// </summary>
        public fizetesvalasztype()
        {
            mindenok = 1;
            asztzar = 0;
        }
    }

    /// <summary>
    /// kombinálható értékek a fizetések választására
    /// </summary>
    public class fizetesvalasztypefull
    {
        /// <summary>
        /// a termékek, vendégek, asztalok kiválasztásának módja
        /// 0=csak kijelöltek
        /// 1=összes
        /// 2=kivéve kijelölt
        /// </summary>
        public int mindenok { get; set; }

        /// <summary>
        /// Every text field starts as "", so a receipt part that is never filled joins into output
        /// as nothing instead of throwing.
        /// </summary>
        public List<string> hibalista = new List<string>();
        public string nyomtatkep = "";
        public string afabontas = "";
        public string vegosszeg = "";
        public string vegossz = "";
        public string fejlec = "";
        public string fejlec2 = "";
        public string lablec = "";
        public string szamlainfo = "";
        public string paramaqr = "";
        /// <summary>
        /// 42 is the starting line width in characters for the receipt layout.
        /// </summary>
        public int karakterszam = 42;

        /// <summary>
        /// első elhelyezett fizetési sor - fordított sorrend - első a legkésőbbi.
        /// </summary>
        public int vege_sor_szam = 0;

        /// <summary>
        /// utolsó elhelyezett fizetési sor - fordított sorrend - utolsó a legkorábbi.
        /// </summary>
        public int eleje_sor_szam = 0;

        /// <summary>
        /// Only mindenok is set here; the fields above already carry their own starting values.
        /// </summary>
        public fizetesvalasztypefull()
        {
            mindenok = 1;
        }
    }





    /// <summary>
    /// html parse-oláshoz kell
    /// a kikeresendő html szavak
    /// </summary>
    public class htmlszavak
    {
         public string szo { get; set; }
         /// <summary>
         /// This is null until set, since no constructor gives it a value.
         /// </summary>
         public string param { get; set; }
         /// <summary>
         /// kezd and hossz give a start position and a length; kezd + hossz is the position just
         /// after the matched word.
         /// </summary>
         public int kezd { get; set; }
         public int hossz { get; set; }
    }

    /// <summary>
    /// printpapaméterekhez kell
    /// </summary>
    public class printparameters
    {
        /// <summary>
        /// logófájl elérési útja
        /// </summary>
        public string logo { get; set; }

        /// <summary>
        /// nyelv azonosító, amin a nyomtatás készül
        /// </summary>
        public int aktnyelv { get; set; }

        /// <summary>
        /// a pultos által helyzetoptimizáláshoz esetleg kitöltött információ
        /// 1 - linebreaket cserél space-re
        /// 2 - nem linebreakel a doc-on belül
        /// 3 - minden szó végére linkebreak char-t tesz
        /// </summary>
        public string extraszoveg { get; set; }

        /// <summary>
        /// fejlecben szereplő szöveg
        /// </summary>
        public string fejlec { get; set; }

        /// <summary>
        /// fejléc szövegének rendezése
        /// 0-tól 2-ig
        /// </summary>
        public int fejlecrendez { get; set; }

        /// <summary>
        /// nyomtatvány fejrészében szereplő szöveg
        /// </summary>
        public string fejlec2 { get; set; }

        /// <summary>
        /// fejléc2 szövegének rendezése
        /// 0-tól 2-ig
        /// </summary>
        public int fejlec2rendez { get; set; }

        /// <summary>
        /// fiscat kategória 
        /// </summary>
        public string fiscat { get; set; }

        /// <summary>
        /// első elhelyezett fizetési sor - fordított sorrend - első a legkésőbbi.
        /// </summary>
        public int eleje_sor_szam { get; set; }

        /// <summary>
        /// utolsó elhelyezett fizetési sor - fordított sorrend - utolsó a legkorábbi.
        /// </summary>
        public int vege_sor_szam { get; set; }

        /// <summary>
        /// melyik asztal van kijelölve, azt tartlamazza, amikor a vmikaroci módot alkalmazzuk
        /// </summary>
        public long asztalrendelesid { get; set; }

        /// <summary>
        /// lapszéli margó 7 alapértékként
        /// </summary>
        public int margo { get; set; }

        /// <summary>
        /// rólunk infók - num mező - vezeték nélküli billentyűzetet várunk
        /// </summary>
        public string szamlainfo { get; set; }

        /// <summary>
        /// rólunk infója hova kerüljön
        /// 0 szamlainfo
        /// 1 fejlecinfo
        /// 2 lablecinfo
        /// </summary>
        public int szamlainforendez { get; set; }

        /// <summary>
        /// a nyomtatvány aljában található szöveg
        /// </summary>
        public string lablec { get; set; }

        /// <summary>
        /// lábléc szövegének rendezése
        /// 0-tól 2-ig
        /// </summary>
        public int lablecrendez { get; set; }

        /// <summary>
        /// aktív fizető eszközök, ahhoz, hogy legyen HUF fizetén, a HUF is a paraméterben kell legyen
        /// </summary>
        public string fizetoeszkozok { get; set; }

        /// <summary>
        /// nyomtatandó tömb
        /// csak termékek azonosítója
        /// </summary>
        public termekgridtype fizetgrid { get; set; }

        /// <summary>
        /// This has no initializer, so it stays null until assigned.
        /// </summary>
        public ObservableCollection<afabonttype> afalist { get; set; }

        /// <summary>
        /// eur-ban lévő végösszeget kiemeljük-e a dokumentumon
        /// </summary>
        public int eurokiemel { get; set; }

        /// <summary>
        /// forintban lévő végösszeget kiemeljük-e a dokumentumon
        /// </summary>
        public int forintkiemel { get; set; }

        /// <summary>
        /// kerekítési különbség kalkulált, de még nem elvégzett összege
        /// </summary>
        public double kerekiteszosszeg { get; set; }

        /// <summary>
        /// igazságosan meghatározott könyvelési összeg
        /// </summary>
        public double szamlaosszeg { get; set; }

        /// <summary>
        /// adott 1 százalékra eső összeg
        /// </summary>
        public double szervizszazalek { get; set; }

        /// <summary>
        /// borravaló összege
        /// </summary>
        public double borravalo { get; set; }

        /// <summary>
        /// kijelölt asztaltól függ, vanhozszallítás van-e neki
        /// </summary>
        public int hazhozszallitas { get; set; }

        /// <summary>
        ///  kijelölt asztaltól függ, hogy van-e hoteladat hozzákapsolva
        /// </summary>
        public int vanhotel { get; set; }
    }

    public class fruitorderfizettetes
    {
        public long userid { get; set; }
        public long helyszinid { get; set; }
        public long gepid { get; set; }
        public long asztalrendelesid { get; set; }
        /// <summary>
        /// These lists are public fields with no initializer, so they are null until a caller
        /// assigns them, unlike the other members, which are properties.
        /// </summary>
        public List<fruitorderfizettetestermekek> rendelesek;
        public List<fruitorderfizettetespenznemek> penznemek;
        /// <summary>
        /// Same name as printparameters.kerekiteszosszeg but spelled differently; map them by hand.
        /// </summary>
        public double kerekitesosszeg { get; set; }

        /// <summary>
        /// apikey, ha null vagy üres szöveg, akkor ellenőrzés nélkül lép be
        /// </summary>
        public string apikey { get; set; }
    }
    public class fruitorderfizettetespenznemek
    {
        public long fizetoeszkozid { get; set; }
        public double arfolyam { get; set; }
        public string rnev { get; set; }
        public string rovidnev { get; set; }
        public string hosszunev { get; set; }

        /// <summary>
        /// itt tartjuk számon, hogy kiegyensúlyozás utáni érték mennyire tér el az elvárttól
        /// ez lesz az irt_hiba
        /// </summary>
        public double aktosszeg { get; set; }
    }
    public class fruitorderfizettetestermekek
    {
        public long rendelesid { get; set; }
        public double darab { get; set; }
        public string nev { get; set; }
        public double ar { get; set; }
        public int aktiv { get; set; }
    }

    public class kioskvisszatype
    {
        /// <summary>
        /// This is a plain field that starts at 0, so a response that is built but never marked
        /// reports no error.
        /// </summary>
        public int vanhiba = 0;
        public string nyomtatas { get; set; }
        public int rendelesszam { get; set; }
        /// <summary>
        /// Nullable, so a missing invoice number can be told apart from 0.
        /// </summary>
        public long? szamlaszam { get; set; }
        public string hibauzenet { get; set; }
        public string tranzakcioszam { get; set; }
    }

    public class checksumtype
    {
        public string filename { get; set; }
        public string directory { get; set; }
        public string checksum { get; set; }
    }

    /// <summary>
    /// logolásbeli paraméterek
    /// </summary>
    public class fruitlogtype
    {
        /// <summary>
        /// The three free-text fields start as empty strings and not null. An entry that uses none
        /// of them still holds "" in each, while tipus and the nullable ids stay null unless set.
        /// </summary>
        public fruitlogtype()
        {
            field1 = "";
            field2 = "";
            field3 = "";
        }

        public long user_id { get; set; }
        public long helyszin_id { get; set; }
        public long gep_id { get; set; }
        public long munkanap_id { get; set; }
        public long asztal_rendeles_id { get; set; }
        /// <summary>
        /// Nullable, unlike asztal_rendeles_id, so a log entry can have no table.
        /// </summary>
        public long? asztal_id { get; set; }

        /// <summary>
        /// egy logításhoz kapcsolódó dolog idja
        /// </summary>
        public long? hivatkozas_id { get; set; }
        public DateTime datum { get; set; }

        /// <summary>
        /// log típusát meghatározó szöveg - const logika
        /// </summary>
        public string tipus { get; set; }
        public string field1 { get; set; }
        public string field2 { get; set; }
        public string field3 { get; set; }
    }



    public class historytotalvisszatype
    {
        /// <summary>
        /// This is not created by this class and stays null until assigned.
        /// </summary>
        public termekgridtype termekgrid { get; set; }
        public List<penznemektype> penznemek { get; set; }
        public double szervizdij { get; set; }
        public string kiosk_vonalkod { get; set; }
    }

    public class penznemektype
    {
        public long fizetoeszkozid { get; set; }
        public string hosszunev { get; set; }
        public string rovidnev { get; set; }
        public string rnev { get; set; }
        public double arfolyam { get; set; }
    }

    public class termekgridtype
    {

        public int vendeg_idx { get; set; }
        public double vendegar { get; set; }
        public double vendegkedvezmeny { get; set; }
        public double vendegszervizdij { get; set; }

        /// <summary>
        /// fogyasztásban vagy payed teljesen rajta marad, vagy keletkezik egy split
        /// </summary>
        public ObservableCollection<termekgridtyp> termekek { get; set; }

        /// <summary>
        /// This is a fixed array of 20 collections, one per course. Its length is set only in the
        /// constructor, so a setter that assigns a shorter array or nulls inside it breaks that
        /// guarantee.
        /// </summary>
        public ObservableCollection<termekgridtyp>[] termekkorok { get; set; }

        /// <summary>
        /// a vendég összes költése - innen lehet leiratni az áfákat is
        /// </summary>
        public double vendegosszeg { get { return vendegar + vendegszervizdij; } }

        /// <summary>
        /// Every one of the 20 course buckets is filled here, so callers can index
        /// termekkorok[0..19] without a null check; an index of 20 or more throws
        /// IndexOutOfRangeException.
        /// </summary>
        public termekgridtype()
        {
            // termekek starts empty and not null, so binding and enumeration work before any item
            // is added.
            termekek = new ObservableCollection<termekgridtyp>();
            termekkorok = new ObservableCollection<termekgridtyp>[20];
            for (int c = 0; c < 20; c++)
                termekkorok[c] = new ObservableCollection<termekgridtyp>();
        }


    }
}
