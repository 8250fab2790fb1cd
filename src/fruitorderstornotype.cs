/*
 * A plain data class holding gepid, helyszinid, userid and apikey together with a single
 * rendelesid; it has no behavior.
 */
using Newtonsoft.Json;

namespace SelviDor
{
    /// <summary>
    /// fruitorderstornotype sajatipus     
    /// </summary>
    public class fruitorderstornotype
    {
        /// <summary>
        /// gepid   
        /// </summary>
        public long gepid { get; set; }
        public long helyszinid { get; set; }
        public long userid { get; set; }
        public string apikey { get; set; }
        public long rendelesid { get; set; }
    }
}
