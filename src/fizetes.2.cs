/*
 * Sends text requests to a cash register over HTTP and keeps a daily text log of each exchange.
 * penztargepkuldes posts a string to the address in vonalkodpenztarport, waits, reads the reply,
 * and writes both directions through priorlog. priorlog appends to a per-day file in a prlogs
 * folder beside the running assembly.
 */
using System;
using System.Net;
using System.IO.Ports;
using System.Text;
using System.Threading;
#pragma warning disable 0168
#pragma warning disable 0219
#pragma warning disable 0414
using System.Diagnostics;
using System.Reflection;
using RJCP.IO.Ports;
using Newtonsoft.Json.Linq;
using System.Web.Hosting;
using System.Net.Mail;
using System.Net.Configuration;
using System.Data.Common;

using MySql.Data.MySqlClient;

using SocketIOClient;

using QRCoder;
using System.Runtime.Remoting.Contexts;
using SelviDor;
using System.IO;

using Newtonsoft.Json;

namespace SelviDor
{
    public partial class fizetes
    {
        /// <summary>
        /// Appends the message plus CRLF to today's log file. Any exception is caught and passed to
        /// hiba with level 1, so a logging failure does not stop the caller.
        /// </summary>
        public void priorlog(string uzenet)
        {

            try
            {
                {
                    var withBlock = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\prlogs";
                    // The folder is created the first time it is needed.
                    if (!System.IO.Directory.Exists(withBlock))
                        System.IO.Directory.CreateDirectory(withBlock);
                    // The file name is today's date with colons, spaces, dots, dashes and slashes
                    // stripped, so one file per day; the exact text follows the machine's culture
                    // and includes the midnight time part.
                    string filename =withBlock + @"\"+ DateTime.Today.Date.ToString().Replace(":", "").Replace(" ", "").Replace(".", "").Replace("-", "").Replace("/", "") + ".txt";
                    System.IO.File.AppendAllText(filename, uzenet + "\r\n");
                }
            }
            catch (Exception e)
            {
                Program.SelviDor.hiba(e.Message + e.StackTrace, 1L);
            }
        }
        /// <summary>
        /// Returns the raw response body. Nothing here catches errors, so a connection failure, an
        /// HTTP error status or the 15000 ms timeout reaches the caller as an exception, after only
        /// the outgoing line has been logged.
        /// </summary>
        public string penztargepkuldes(string str)
        {
            string uri = "http://" + vonalkodpenztarport + "/Request";
            HttpWebRequest request = System.Net.WebRequest.Create(uri) as HttpWebRequest;
            request.Method = "POST";
            request.KeepAlive = true;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            request.ServicePoint.Expect100Continue = true;
            request.ContentType = "application/x-www-form-urlencoded";
            request.Timeout = 15000;
            request.Headers.Add("UrlEncoded", "1");
            priorlog("==>\t" + DateTime.Now.ToString() + "\t" + str);
            // Disposing the writer closes the request stream, which completes the body before
            // GetResponse is called.
            using (System.IO.Stream s = request.GetRequestStream())
            {
                using (System.IO.StreamWriter sw = new System.IO.StreamWriter(s, Encoding.UTF8))
                    sw.Write(str);
            }
            string result = "";
            // Pauses for priorcashwait milliseconds after sending and before asking for the
            // response.
            System.Threading.Thread.Sleep(priorcashwait);
            using (System.IO.Stream rs = ((HttpWebResponse)request.GetResponse()).GetResponseStream())
            {
                using (var sr = new System.IO.StreamReader(rs, Encoding.UTF8))
                {
                    result = sr.ReadToEnd();
                }
            }
            priorlog("<==\t" + DateTime.Now.ToString() + "\t" + result);
            return result;
        }
    }
}
