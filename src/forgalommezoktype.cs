/*
 * A value type of 21 long properties, each named after a record kind, carrying one number per
 * name.
 */
using Newtonsoft.Json;

namespace SelviDor
{
    /// <summary>
    /// forgalommezoktype - törlendő rekordokat adja ki    
    /// </summary>    
    public struct forgalommezoktype
    {
        /// <summary>
        /// As a struct, a default instance has every property at 0, and assigning it to another
        /// variable copies all 21 values rather than sharing them.
        /// </summary>
        public long asztal_rendeles { get; set; }
        public long rendeles { get; set; }
        public long asztal_rendeles_szamlak { get; set; }
        public long rendeles_kifizetes { get; set; }
        public long borravalo { get; set; }
        public long asztal_rendeles_kupon { get; set; }
        public long rendeles_szamlak { get; set; }
        public long storno { get; set; }
        public long rendeles_blokk { get; set; }
        public long tulajdonsag_vendeg { get; set; }
        public long asztal_rendeles_nevek { get; set; }
        public long asztal_rendeles_korok { get; set; }
        public long errorlog { get; set; }
        public long vip_tranzakcio { get; set; }
        public long fruitlog { get; set; }
        public long hazhoz_futartranzakcio { get; set; }
        public long rendeles_szamlak_afa { get; set; }
        public long hazhoz_netpincer { get; set; }
        public long hazhoz_honlap { get; set; }
        public long hazhoz_wolt { get; set; }
        public long rendeles_modositok { get; set; }

    }

}
