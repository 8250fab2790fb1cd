/*
 * Property holder with a single uuid string and nothing else.
 */
namespace SelviDor
{
    public class wslogin
    {
        public string uuid { get; set; }
    }
}
