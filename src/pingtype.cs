/*
 * Holds a ping reply as a success string and a message string.
 */
namespace SelviDor
{
    public class pingtype
    {
        public string success { get; set; }
        public string message { get; set; }
    }
}
