/*
 * Describes a time window. idoszak_kezdete and idoszak_vege are minute counts that idoszak formats
 * as "HH:MM - HH:MM", and napok turns the digit string nap into Hungarian day names. Each of the
 * nullable id and amount properties can be absent on its own.
 */
using System;
using Newtonsoft.Json;

namespace SelviDor
{
    public class idoszakostype
    {
        
        public int idoszak_kezdete { get; set; }
        public int idoszak_vege { get; set; }
        public string nap { get; set; }

        public long? termek_id { get; set; }
        public long? termekkiszereles_id { get; set; }
        public long? kategoria_id { get; set; }
        public double? fix_ar { get; set; }
        public double? osszeg { get; set; }
        public double? szazalekos { get; set; }
        public long id_kedv_id { get; set; }
        public string duplanulla(string be)
        {
            if (be.Length == 2) { return be; }
            else
            {
                // 0 + be is an int concatenated with a string, so "5" becomes "05". Any length
                // other than 2, such as 3 or 0, also gets the prefix, and a null be throws at
                // be.Length.
                return (0 + be);
            }
        }
        public string idoszak
        {

            get
            {
                // For example, idoszak_kezdete 510 gives oka 8 and okm 30, and idoszak_vege 1020
                // gives 17 and 0, so the result is "08:30 - 17:00".
                double oka = Math.Truncate((double)idoszak_kezdete / 60);
                double okm = idoszak_kezdete - oka * 60;

                double oua = Math.Truncate((double)idoszak_vege / 60);
                double oum = idoszak_vege - oua * 60;
                return duplanulla(oka.ToString()) + ":" + duplanulla(okm.ToString()) + " - " + duplanulla(oua.ToString()) + ":" + duplanulla(oum.ToString());
            }
        }

        public string idoszaknev { get; set; }

        public string napok
        {

            get
            {
                // The day names contain no digits, so a later replacement never rewrites an
                // earlier one. "1,6" becomes "Hétfő,Szombat", other characters are kept, and a
                // null nap throws.
                return nap.Replace("1", "Hétfő").Replace("2", "Kedd").Replace("3", "Szerda").Replace("4", "Csütörtök").Replace("5", "Péntek").Replace("6", "Szombat").Replace("7", "Vasárnap");
            }
        }
    }
    
}
