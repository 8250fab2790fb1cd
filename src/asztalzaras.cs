/*
 * An empty class with no members, fields or behavior.
 */
using Newtonsoft.Json;

namespace SelviDor
{
    public class asztalzaras
    {
    }
}
