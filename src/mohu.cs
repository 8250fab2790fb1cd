/*
 * Polls a remote service every three minutes for new barcode records and forwards them to another
 * endpoint. Each poll first obtains an OAuth access token with a client-credentials POST. It then
 * sends that token as a bearer header on a GET that returns a JSON list of barcodes. If the list
 * passes the duplicate check below, it is POSTed as form data together with the program's API key.
 * The timer is stopped for the length of a poll and restarted in a finally block, so polls do not
 * overlap, and progress, forward replies and errors are reported through Program.SelviDor.hiba at
 * level 1.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Timers;
using System.Web;
using Timer = System.Timers.Timer;

namespace SelviDor
{
    internal class mohu
    {

        /// <summary>
        /// Interval of 180000 ms, three minutes. It is created in the constructor but only started
        /// by mohucheck's finally block, so the first scheduled tick comes three minutes after the
        /// first poll finishes.
        /// </summary>
        protected Timer timer1;
        /// <summary>
        /// pocId of the first barcode in the last list that was forwarded. It starts empty, so the
        /// first non-empty list is forwarded unless its first pocId is also empty.
        /// </summary>
        public string utolsovonalkod = "";

        /// <summary>
        /// Blocks the caller for 15 seconds, then runs the first poll synchronously on the calling
        /// thread, so construction takes at least that long plus the poll's network time.
        /// </summary>
        public mohu()
        {
            try
            {
                Thread.Sleep(15000);
                timer1 = new Timer(180000);
                timer1.Elapsed += mohucheck;
                // Passing null event arguments works because mohucheck never reads them.
                mohucheck(this, null);
            }
            catch (Exception e1)
            {
                StackTrace st = new StackTrace(e1, true);
                if (Program.SelviDor != null)
                    Program.SelviDor.hiba(e1.Message + e1.StackTrace + " " + st.GetFrame(0).GetFileLineNumber(), 1);
            }
        }

        /// <summary>
        /// Runs one full poll, both from the timer and directly from the constructor. Each HTTP
        /// call has a 15-second timeout.
        /// </summary>
        public void mohucheck(object sender, ElapsedEventArgs e)
        {
            string ret = "";
            string postData;
            string access_token;
            string apikey;
            string url;
            HttpWebRequest httpWebRequest;

            try
            {
                // Without an update object or API key the poll ends here. The finally block still
                // restarts the timer, so the check repeats every three minutes until a key
                // appears.
                if (Program.SelviDor.update == null) return;
                if (Program.SelviDor.update.apikey == "") return;
                apikey = Program.SelviDor.update.apikey;

                // Stopped before the network calls so that a slow poll cannot be re-entered by the
                // next Elapsed event.
                timer1.Stop();
                url = SelviDor.beallitas("mohutokenurl", "https://mohu-b2b-login-uat.de-c1.eu1.cloudhub.io/oauth/access-token");
                var request = WebRequest.Create(url) as HttpWebRequest;
                request.Method = "POST";
                request.KeepAlive = true;
                request.ServicePoint.Expect100Continue = true;
                request.ContentType = "application/x-www-form-urlencoded";
                request.Timeout = 15000;

                // Client-credentials grant, sent as a URL-encoded form body.
                postData = "client_id=YOUR_CLIENT_ID";
                postData += "&client_secret=YOUR_CLIENT_SECRET";
                postData += "&grant_type=CLIENT_CREDENTIALS";

                using (var streamWriter = request.GetRequestStream())
                {
                    using (var writer = new StreamWriter(streamWriter, Encoding.Default))
                    {
                        writer.Write(postData);
                    }
                }
                using (var resp = ((HttpWebResponse)request.GetResponse()).GetResponseStream())
                {
                    using (var reader = new StreamReader(resp, Encoding.UTF8))
                    {
                        ret = reader.ReadToEnd();
                    }
                }
                // Only access_token from the reply is used; scope and token_type are deserialized
                // but not read.
                mohutokenresponsetype tr = JsonConvert.DeserializeObject<mohutokenresponsetype>(ret);
                access_token = tr.access_token;

                Program.SelviDor.hiba("Access token received", 1);

                url = SelviDor.beallitas("mohubarcodeurl", "https://eu1.anypoint.mulesoft.com/mocking/api/v1/sources/exchange/assets/9fbfb18e-aa93-44e7-ab06-1ae42ec6afd8/rvms-to-drs/1.0.55/m/rpo/refillables/new");
                httpWebRequest = WebRequest.Create(url) as HttpWebRequest;
                httpWebRequest.Method = "GET";
                httpWebRequest.KeepAlive = true;
                httpWebRequest.Accept = "application/json";
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.ServicePoint.Expect100Continue = true;
                httpWebRequest.Headers.Add("Authorization", "Bearer " + access_token);
                httpWebRequest.Timeout = 15000;
                ret = "";
                using (var resp = ((HttpWebResponse)httpWebRequest.GetResponse()).GetResponseStream())
                {
                    using (var reader = new StreamReader(resp, Encoding.UTF8))
                    {
                        ret = reader.ReadToEnd();
                    }
                }
                List<mohubarcoderesponse> barcodes = JsonConvert.DeserializeObject<List<mohubarcoderesponse>>(ret);
                // An empty list forwards nothing and leaves the marker unchanged.
                if (barcodes.Count > 0)
                {
                    // The duplicate check compares only the first pocId. With the marker at "A", a
                    // reply of just [A] is skipped, while [A, B] or [C] is forwarded. A list of
                    // more than one item is therefore forwarded on every poll, even when
                    // unchanged.
                    if (barcodes.Count > 1 || barcodes[0].pocId != utolsovonalkod)
                    {
                        url = SelviDor.beallitas("mohuforwardurl", "https://api.vendor.example/mohu/newbarcodes.php");
                        request = WebRequest.Create(url) as HttpWebRequest;
                        request.Method = "POST";
                        request.KeepAlive = true;
                        request.ServicePoint.Expect100Continue = true;
                        request.ContentType = "application/x-www-form-urlencoded";
                        request.Timeout = 15000;
                        string barcoderequest = JsonConvert.SerializeObject(barcodes);
                        // Both fields are URL-encoded, so '&' or '+' in the key or the JSON reach
                        // the receiver as they are.
                        string requeststring = "apikey=" + HttpUtility.UrlEncode(apikey) + "&barcodes=" + HttpUtility.UrlEncode(barcoderequest);
                        using (var streamWriter = request.GetRequestStream())
                        {
                            using (var writer = new StreamWriter(streamWriter, Encoding.Default))
                            {
                                writer.Write(requeststring);
                            }
                        }
                        using (var resp = ((HttpWebResponse)request.GetResponse()).GetResponseStream())
                        {
                            using (var reader = new StreamReader(resp, Encoding.UTF8))
                            {
                                ret = reader.ReadToEnd();
                            }
                        }
                        Program.SelviDor.hiba(ret, 1);
                        // The marker is updated only once the forward has been answered, so a
                        // failed POST is retried on the next poll.
                        utolsovonalkod = barcodes[0].pocId;
                    }
                }
                return;
            }
            catch (WebException e1)
            {
                using (WebResponse response = e1.Response)
                {
                    var httpResponse = response as HttpWebResponse;
                    // A WebException with no HTTP response, such as a timeout or DNS failure, is
                    // logged with its message; an error reply is logged with its body.
                    if (httpResponse == null) { Program.SelviDor.hiba(e1.Message, 1); return; }
                    // Both branches read the error body. For 400 and 401 the body is logged alone;
                    // for any other status the status name is logged before it.
                    if ((httpResponse.StatusCode == HttpStatusCode.Unauthorized) || (httpResponse.StatusCode == HttpStatusCode.BadRequest))
                    {
                        using (var data = new StreamReader(e1.Response.GetResponseStream(), Encoding.UTF8))
                            ret = data.ReadToEnd();
                        Program.SelviDor.hiba(ret, 1);
                    }
                    else
                    {
                        using (var data = new StreamReader(e1.Response.GetResponseStream(), Encoding.UTF8))
                            ret = data.ReadToEnd();
                        Program.SelviDor.hiba(httpResponse.StatusCode + " " + ret, 1);
                    }
                }
                return;
            }
            catch (Exception e2)
            {
                // Catches deserialization and other non-network failures. The log includes the
                // line number of the top stack frame, which is 0 when no symbol file is available.
                // If Program.SelviDor itself is null, nothing is logged.
                StackTrace st = new StackTrace(e2, true);
                if (Program.SelviDor != null)
                    Program.SelviDor.hiba(e2.Message + e2.StackTrace + " " + st.GetFrame(0).GetFileLineNumber(), 1);
                return;
            }
            finally
            {
                // Runs on every exit path, including the early returns, so polling continues after
                // any failure.
                timer1.Start();
            }
        }
    }


    /// <summary>
    /// JSON shape of the token endpoint's reply.
    /// </summary>
    public class mohutokenresponsetype
    {
        public string access_token { get; set; }
        public string scope { get; set; }
        public string token_type { get; set; }
    }
    /// <summary>
    /// One barcode record as returned by the GET. The list is serialized again with these two
    /// properties for the forward.
    /// </summary>
    public class mohubarcoderesponse
    {
        public string pocId { get; set; }
        public double value { get; set; }
    }
}
