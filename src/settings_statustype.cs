/*
 * A data record pairing a settingsid and a text value with one gep_id.
 */
using Newtonsoft.Json;

namespace SelviDor
{
    public class settings_statustype
    {
        public long settingsid { get; set; }
        public string value { get; set; }
        public long gep_id { get; set; }
    }
}
