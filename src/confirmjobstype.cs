/*
 * Property holders for a job confirmation, with nested data and error objects under one outer
 * type.
 */
namespace SelviDor
{
    public class confirmJobstype
    {
        /// <summary>
        /// A new instance starts with both nested objects non-null and with success set to the
        /// string "true".
        /// </summary>
        public confirmJobstype()
        {
            data = new confirmJobsdatatype();
            error = new confirmJobserrortype();
            success = "true";
        }
        public long jobID { get; set; }
        public string success { get; set; }
        public confirmJobsdatatype data { get; set; }
        public confirmJobserrortype error { get; set; }
    }

    public class confirmJobsdatatype
    {
        public int rendelesszam { get; set; }
    }

    public class confirmJobserrortype
    {
        public int code { get; set; }
        public string message { get; set; }
    }
}
