using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.ServiceProcess;

namespace SelviDor
{
    static class Program
    {
        /// <summary>
        /// A futó szolgáltatás példánya; indulás előtt null.
        /// </summary>
        public static SelviDor SelviDor;
        public static string szerviznev = "Szervizdíj";
        private static Dictionary<string, string> szavak;

        static void Main()
        {
            ServiceBase.Run(new SelviDor());
        }

        /// <summary>
        /// Leállítja a szolgáltatást és kilép, hogy a frissítő kicserélhesse a fájlokat
        /// (a mono-service a Stop után nem lép ki magától).
        /// </summary>
        public static void STOPP()
        {
            SelviDor.Stop();
            Environment.Exit(0);
        }

        /// <summary>
        /// A szöveg első n karaktere; rövidebb szövegnél a teljes szöveg.
        /// </summary>
        public static string Subs(string s, int n)
        {
            return s.Length > n ? s.Substring(0, n) : s;
        }

        /// <summary>
        /// Összeg szövege a számlán: ezres csoportosítás szóközzel, legfeljebb két tizedes.
        /// </summary>
        public static string szamformaz(double osszeg)
        {
            return osszeg.ToString("#,0.##", CultureInfo.InvariantCulture).Replace(",", " ");
        }

        public static string szava(string szo)
        {
            return szava(szo, 0);
        }

        /// <summary>
        /// A számla feliratai nyelvenként. A 0. és 1. nyelv a magyar szó maga, a többi a program
        /// melletti szavak.txt fájlból jön (nyelv, magyar szó, fordítás tabulátorral elválasztva);
        /// ha nincs fordítás, a magyar szó marad.
        /// </summary>
        public static string szava(string szo, int nyelv)
        {
            if (nyelv == 0 || nyelv == 1) return szo;
            if (szavak == null)
            {
                var uj = new Dictionary<string, string>();
                try
                {
                    string fajl = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "szavak.txt");
                    foreach (string sor in File.ReadAllLines(fajl))
                    {
                        string[] r = sor.Split('\t');
                        if (r.Length == 3) uj[r[0] + "\t" + r[1]] = r[2];
                    }
                }
                catch (Exception) { }
                szavak = uj;
            }
            string forditas;
            return szavak.TryGetValue(nyelv + "\t" + szo, out forditas) ? forditas : szo;
        }
    }
}
