/*
 * Two data classes: fruit_statustype holds an ido timestamp, an int siker and a list of
 * fruit_statusgeptype entries, each pairing a gepid with a text value.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SelviDor
{
    /// <summary>
    /// fruit_stat.php adatok         
    /// </summary>  
    public class fruit_statustype
    {           
        public DateTime ido { get; set; }
        public int siker { get; set; }
        /// <summary>
        /// This list is never initialized, so it is null until assigned.
        /// </summary>
        public List<fruit_statusgeptype> adatok { get; set; }
    }
    /// <summary>
    /// fruit_stat.php adatok : gepid, value
    /// </summary>    
    public class fruit_statusgeptype
    {
        public long gepid { get; set; }
        public string value { get; set; }
    }   
}
