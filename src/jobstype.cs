/*
 * Plain property holders: a job wraps a jobdata object with an orderUUID and a fruitOrder, while a
 * separate flat record holds product fields.
 */
using System;
namespace SelviDor
{
    public class job
    {
        public string jobType { get; set; }
        public long jobID { get; set; }
        public jobdata data { get; set; }
        /// <summary>
        /// With no default here, an unset validUntil is DateTime.MinValue.
        /// </summary>
        public DateTime validUntil { get; set; }
    }

    public class jobdata
    {
        public string orderUUID { get; set; }
        public termekfelutestypeokeoke fruitOrder { get; set; }
    }

    public class termekkiszkapcsadatoktype
    {
        public string nev { get; set; }
        public string kiszerelesnev { get; set; }
        public long termekid { get; set; }
        public long szulo { get; set; }
        public long fokat { get; set; }
        public int drs { get; set; }
        public double pult_ar { get; set; }
        public int afa_ertek { get; set; }
        public int kapkedvez { get; set; }
        /// <summary>
        /// Nullable, unlike the other numeric fields, so a missing value stays distinct from zero.
        /// </summary>
        public Nullable<int> termekszerviz { get; set; }
        public Nullable<int> repohar { get; set; }
        public long afaid { get; set; }


    }

}
