/*
 * Serves HTTP requests on pool threads through an HttpListener that the constructor starts and Run
 * begins draining. Each request's path is split into segments and routed. kioskorder and any
 * unmatched path go to the responder delegate passed in at construction, kioskkep returns an image
 * looked up by hash in a MySQL table, and register hands out a device number as a QR code after a
 * password check. The static random source and register lock are shared by every server instance
 * and every request thread, and Stop ends the accept loop by closing the listener.
 */
using System;
using System.ComponentModel.Design;
using System.Configuration.Install;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Security;
using System.IO;
using System.Diagnostics;
using System.Drawing.Printing;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.IO.Ports;
using MySql.Data.MySqlClient;
using Microsoft.Win32;
using HtmlAgilityPack;
using System.Data;
using System.Data.Odbc;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net.WebSockets;
using QRCoder;
using Newtonsoft.Json;



namespace SelviDor
{
    /// <summary>
    /// Represents a simple web server. 
    /// </summary>
    class WebServer
    {
        /// <summary>
        /// Shared cryptographic random source, used only by RandomString; being static, all request
        /// threads draw from the one instance.
        /// </summary>
        private static readonly RNGCryptoServiceProvider random = new RNGCryptoServiceProvider();
        // Register requests take a device number one at a time, so two never get the same one.
        private static readonly object registerzar = new object();
        /// <summary>
        /// Created with the object and started by the constructor, so every prefix must be added
        /// before Start runs there.
        /// </summary>
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Builds the reply for kioskorder and for every path no other branch matches; set once in
        /// the constructor and never null after it.
        /// </summary>
        private readonly Func<HttpListenerRequest, response> _responderMethod;
        /// <summary>
        /// Builds a string of length characters, drawing four fresh random bytes for each
        /// character; a length of zero gives an empty string, and a negative length throws when the
        /// array is allocated.
        /// </summary>
        public static string RandomString(int length)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789abcdefghijklmnopqrstvwxyz";
            char[] result = new char[length];
            byte[] data = new byte[4];
            for (int i = 0; i < length; i++)
            {
                random.GetBytes(data);
                // The four bytes are read as an unsigned 32-bit number and reduced modulo the
                // 61-character alphabet. For example, a value of 100 gives 100 % 61 = 39, and
                // index 39 is 'd', since 0–25 are upper case, 26–35 digits and lower case starts
                // at 36.
                result[i] = chars[(int)(BitConverter.ToUInt32(data, 0) % (uint)chars.Length)];
            }
            return new string(result);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WebServer"/> class.
        /// </summary>
        /// <param name="method">A method to handle the request and generate a response.</param>
        /// <param name="prefixes">URL prefixes that the server will listen to.</param>
        /// <exception cref="NotSupportedException">Thrown when listener is not supported on this OS.</exception>
        /// <exception cref="ArgumentException">Thrown when  method is null</exception>
        /// <exception cref="ArgumentException">Thrown  when prefixes are null or empty</exception>
        public WebServer(string[] prefixes, Func<HttpListenerRequest, response> method)
        {
            // Checked first, so an unsupported platform fails before any prefix is registered.
            if (!HttpListener.IsSupported)
            {
                throw new NotSupportedException(
                    "Needs Windows XP SP2, Server 2003 or later."
                );
            }

            // URI prefixes are required, for example 
            // "http://localhost:8080/index/".
            if (prefixes == null || prefixes.Length == 0)
            {
                throw new ArgumentException("prefixes");
            }

            // A responder method is required
            if (method == null)
            {
                throw new ArgumentException("method");
            }

            // All prefixes are added before Start; an invalid prefix makes Add throw, and the
            // listener is then never started.
            foreach (string s in prefixes)
            {
                _listener.Prefixes.Add(s);
            }

            _responderMethod = method;
            // The listener accepts connections from here on, but requests are only taken off its
            // queue once Run is called.
            _listener.Start();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WebServer"/> class.
        /// </summary>
        /// <param name="method">A method to handle the request and generate a response.</param>
        /// <param name="prefixes">URL prefixes that the server will listen to.</param>
        /// <exception cref="NotSupportedException">Thrown when listener is not supported on this OS.</exception>
        /// <exception cref="ArgumentException">Thrown when  method is null</exception>
        /// <exception cref="ArgumentException">Thrown  when prefixes are null or empty</exception>
        public WebServer(Func<HttpListenerRequest, response> method, params string[] prefixes)
           : this(prefixes, method) { }

        /// <summary>
        /// Runs the web server asynchronously.
        /// </summary>
        public void Run()
        {
            // The accept loop runs on a pool thread, so Run returns at once. GetContext blocks
            // until a request arrives and is evaluated on this loop thread before each per-request
            // work item is queued. Requests are therefore handled in parallel while accepting
            // continues. When Stop closes the listener, the blocked GetContext throws and the
            // empty catch ends the loop.
            ThreadPool.QueueUserWorkItem(o =>
            {
                try
                {
                    while (_listener.IsListening)
                    {
                        ThreadPool.QueueUserWorkItem((c) =>
                        {
                            // The state argument is the context that GetContext below passed in.
                            var ctx = c as HttpListenerContext;


                            try
                            {
                                ctx.Response.ContentEncoding = System.Text.Encoding.UTF8;
                                // Segment 0 is the empty text before the leading slash. RawUrl
                                // keeps any query string, so "/register?a=1" yields the segment
                                // "register?a=1" and reaches the default branch.
                                string[] keres = ctx.Request.RawUrl.Split('/'); //egyéb keresések
                                // Trailing empty segments are dropped, so "/register/" becomes
                                // ["", "register"] and counts as two segments, the same as
                                // "/register". A bare "/" loses both of its segments and falls
                                // through to the default branch.
                                for (int i = keres.Length - 1; i >= 0 && keres[i] == ""; i--)
                                {
                                    // Removes the element at index i, which is the current last
                                    // one, so the next pass checks the new last element.
                                    keres = keres.Where((val, idx) => idx!=i).ToArray();
                                }
                                // Matches any path whose first segment is kioskorder, whatever
                                // follows it. The delegate's reply is sent with CORS headers that
                                // allow any origin.
                                if (keres.Length>1 && keres[1] == "kioskorder"){
                                    ctx.Response.ContentEncoding = System.Text.Encoding.UTF8;
                                    response rsp = _responderMethod(ctx.Request);
                                    byte[] buf = System.Text.Encoding.UTF8.GetBytes(rsp.body);
                                    ctx.Response.Headers.Add("Access-Control-Allow-Methods","GET, POST, DELETE, PUT, OPTIONS");
                                    ctx.Response.Headers.Add("Access-Control-Allow-Origin","*");
                                    ctx.Response.StatusCode = rsp.status;
                                    // An empty content type means the delegate left it unset, and
                                    // the body is then sent as UTF-8 JSON.
                                    if (rsp.contenttype == "")
                                    {
                                        ctx.Response.ContentType = "application/json; charset=utf-8";
                                    }else
                                    {
                                        ctx.Response.ContentType = rsp.contenttype;
                                    }
                                    ctx.Response.ContentLength64 = buf.Length;
                                    ctx.Response.OutputStream.Write(buf, 0, buf.Length);
                                    ctx.Response.OutputStream.Close();
                                }
                                else
                                if (keres.Length == 3 && keres[1] == "kioskkep")
                                {
                                    // Only /kioskkep/<hash>, exactly two segments after the slash,
                                    // reaches here. Status and type are set before the lookup, so
                                    // a hash with no match still answers 200 with an empty
                                    // image/jpeg body.
                                    ctx.Response.StatusCode = 200;
                                    ctx.Response.ContentType = "image/jpeg";
                                    
                                    string dbname;
                                    // The database name is read from the local machine registry on
                                    // every image request. A missing subkey makes OpenSubKey
                                    // return null, the next open throws, and the outer catch logs
                                    // it.
                                    using (RegistryKey software = Registry.LocalMachine.OpenSubKey("Software", true))
                                    using (RegistryKey cydarel = software.OpenSubKey("CydaRel", true))
                                    using (RegistryKey adminpasswordtxt = cydarel.OpenSubKey("SelviDor", true))
                                        dbname = (string)adminpasswordtxt.GetValue("DBname");
                                    // Connects to MySQL on the local host, with a four-second
                                    // connect timeout.
                                    string myConnectionString = "Server=127.0.0.1;Port=3306;" + "uid=etterem;pwd=DB_PASSWORD;" + "database=" + dbname+ ";Allow User Variables=True;Connection Timeout=4;default command timeout=30;convert zero datetime=True";
                                    using (MySqlConnection connection = new MySqlConnection(myConnectionString))
                                    {
                                        connection.Open();

                                        // The hash may match either image column, and UNION ALL
                                        // covers both in one query. The result column takes the
                                        // first SELECT's name, which is why kiosk1 is read below
                                        // even when the match came from kiosk2.
                                        string sql = "SELECT kiosk1 FROM kiosk_kepek WHERE kiosk1hash = @hash "+
                                            "UNION ALL "+
                                            "SELECT kiosk2 FROM kiosk_kepek WHERE kiosk2hash = @hash ";
                                        using (MySqlCommand command = new MySqlCommand(sql, connection))
                                        {
                                            // The hash comes straight from the third path segment
                                            // and is bound as a parameter.
                                            command.Parameters.AddWithValue("@hash", keres[2]);
                                            using (MySqlDataReader reader = command.ExecuteReader())
                                            {
                                                if (reader.HasRows){
                                                    // Only the first matching row is used; its column
                                                    // holds Base64 text, which is decoded back to the
                                                    // image bytes.
                                                    reader.Read();

                                                    byte[] buf = System.Convert.FromBase64String(reader["kiosk1"].ToString());
                                                    ctx.Response.OutputStream.Write(buf, 0, buf.Length);
                                                    ctx.Response.OutputStream.Close();
                                                }
                                            }}
                                    }
                                    // Closes the stream on the no-match path as well.
                                    ctx.Response.OutputStream.Close();
                                }else
                                if (keres.Length == 2 && keres[1] == "register")
                                {
                                    Stream body = ctx.Request.InputStream;
                                    System.Text.Encoding encoding = ctx.Request.ContentEncoding;
                                    StreamReader bodyReader = new StreamReader(body, encoding);
                                    string break2 = bodyReader.ReadToEnd().Replace("kod=", "");
                                    // The posted body is expected as kod=<password>, and removing
                                    // the key text leaves the password to compare. Any other body,
                                    // including the empty one of a first GET, gets the password
                                    // form. The form has no action, so it posts back to this same
                                    // URL.
                                    if (break2 != "REGISTER_PASSWORD")
                                    {
                                        ctx.Response.StatusCode = 200;
                                        ctx.Response.ContentType = "text/html";
                                        string html = "<html><body>"+
                                            "<form name=\"form1\" method=\"post\">"+
                                            "Jelsz&oacute;:<input autocomplete=\"off\" type=\"password\" name=\"kod\">"+
                                            "<br>"+
                                            "<input type=\"submit\" value=\"Submit\"> "+
                                            "</form>"+
                                            "</body></html>";
                                        byte[] buffer = System.Text.Encoding.UTF8.GetBytes(html);
                                        ctx.Response.ContentLength64 = buffer.Length;
                                        ctx.Response.OutputStream.Write(buffer, 0, buffer.Length);
                                        ctx.Response.OutputStream.Close();
                                    }
                                    else
                                    lock (registerzar)
                                    {
                                        // Picking or creating the number, sending the QR image and
                                        // storing the code all run inside the lock. A second
                                        // register request therefore waits until this one has
                                        // stored its code.
                                        using (MySqlConnection connection = new MySqlConnection(Program.SelviDor.myConnectionString))
                                        {
                                            connection.Open();
                                            long gepid = -1;
                                            // Looks for the lowest reusable device number above 1:
                                            // a row with no stored code, or one where datum and
                                            // user_id are both null. MIN returns a single row,
                                            // which is NULL when nothing qualifies, and gepid then
                                            // stays -1.
                                            string sql = "SELECT min(gepid) as gepid FROM gep WHERE (IFNULL(emai, '') = ''  OR ( datum IS null AND user_id IS NULL)) AND gepid > 1; ";

                                            using (MySqlCommand command = new MySqlCommand(sql, connection))
                                            {
                                                using (MySqlDataReader reader = command.ExecuteReader())
                                                {
                                                    while (reader.Read())
                                                    {
                                                        if (!DBNull.Value.Equals(reader["gepid"]))
                                                        {
                                                            gepid = Convert.ToInt64(reader["gepid"]); continue;
                                                        }
                                                    }
                                                }
                                            }
                                            // With no reusable row, a new number one above the
                                            // current maximum is created; a maximum of 7 gives 8,
                                            // which is inserted. An empty table gives a NULL
                                            // maximum, so gepid goes from -1 to 0 and is rejected.
                                            // A maximum of 0 gives 1, also rejected, so numbers 0
                                            // and 1 are never handed out here.
                                            if (gepid == -1){
                                                gepid = -1;
                                                sql = "SELECT max(gepid) as maxgep FROM gep ";

                                                using (MySqlCommand command = new MySqlCommand(sql, connection))
                                                {
                                                    using (MySqlDataReader reader = command.ExecuteReader())
                                                    {
                                                        while (reader.Read())
                                                        {
                                                            if (!DBNull.Value.Equals(reader["maxgep"]))
                                                            {
                                                                gepid = Convert.ToInt64(reader["maxgep"]); continue;
                                                            }
                                                        }
                                                    }
                                                }
                                                gepid++;
                                                if (gepid > 1)
                                                {
                                                    sql = "INSERT INTO gep (gepid) VALUES ('" + gepid.ToString() + "')";
                                                    using (MySqlCommand command = new MySqlCommand(sql, connection))
                                                    {
                                                        command.ExecuteNonQuery();
                                                    }
                                                }
                                                else
                                                {
                                                    // Leaves the work item; the finally still closes the
                                                    // stream, so the client gets an empty 200 reply.
                                                    return;
                                                }
                                            }
                                            if (gepid != -1)
                                            {
                                                string serverip = ctx.Request.Url.ToString();
                                                serverip = serverip.Substring(0, serverip.IndexOf(":4546")).Replace("http://", "");

                                                // The QR payload is the device number, the host and
                                                // a fresh ten-character code joined by commas,
                                                // passed through printing.Base64EncodeUTF8.
                                                string kod = RandomString(10);
                                                string taj = printing.Base64EncodeUTF8(gepid.ToString()+","+ serverip + "," + kod);
                                                QRCodeGenerator qrGenerator = new QRCodeGenerator();
                                                // Uses error correction level Q; GetGraphic(20)
                                                // draws each module 20 pixels wide.
                                                QRCodeData qrCodeData = qrGenerator.CreateQrCode(taj, QRCodeGenerator.ECCLevel.Q);
                                                QRCode qrCode = new QRCode(qrCodeData);
                                                Bitmap qrCodeImage = qrCode.GetGraphic(20);
                                                ctx.Response.StatusCode = 200;
                                                ctx.Response.ContentType = "image/jpeg";
                                                // The image is sent and the stream closed before the
                                                // database update. If the update then fails, the
                                                // client already holds a code the row does not
                                                // record, and only the log shows it.
                                                qrCodeImage.Save(ctx.Response.OutputStream, ImageFormat.Jpeg);
                                                qrCodeImage.Dispose();
                                                ctx.Response.OutputStream.Close();
                                                // Stores printing.CreateMD5 of the code in emai
                                                // rather than the code itself. A non-empty emai
                                                // takes the row out of the first query's match only
                                                // when datum or user_id is also set.
                                                sql = "UPDATE gep SET emai = '" + printing.CreateMD5(kod) + "' WHERE gepid = '" + gepid.ToString() + "'";
                                                using (MySqlCommand command = new MySqlCommand(sql, connection))
                                                {
                                                    command.ExecuteNonQuery();
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Default branch: handled the same way as kioskorder, but
                                    // without the CORS headers.
                                    ctx.Response.ContentEncoding = System.Text.Encoding.UTF8;
                                    response rsp = _responderMethod(ctx.Request);
                                    // A null body makes GetBytes throw before any status is set;
                                    // the exception is logged and the client gets an empty reply.
                                    byte[] buf = System.Text.Encoding.UTF8.GetBytes(rsp.body);
                                    ctx.Response.StatusCode = rsp.status;
                                    if (rsp.contenttype == "")
                                    {
                                        ctx.Response.ContentType = "application/json; charset=utf-8";
                                    }
                                    else
                                    {
                                        ctx.Response.ContentType = rsp.contenttype;
                                    }
                                    ctx.Response.ContentLength64 = buf.Length;
                                    ctx.Response.OutputStream.Write(buf, 0, buf.Length);
                                    ctx.Response.OutputStream.Close();
                                }
                            }
                            catch (Exception ex)
                            {
                                // Failures are logged with message and stack trace, passing 1. The
                                // client receives only what was written before the exception.
                                Program.SelviDor.hiba(ex.Message + ex.StackTrace, 1);
                            }
                            finally{
                                // Runs on every path, including register's early return and after
                                // exceptions, so each context's stream is closed even when a
                                // branch already closed it.
                                ctx.Response.OutputStream.Close();
                            }
                        }, _listener.GetContext());
                    }
                }
                catch {  }
            });
        }

        /// <summary>
        /// Stops the web server.
        /// </summary>
        public void Stop()
        {
            // Stopping makes the blocked GetContext in Run's loop throw, which quietly ends the
            // accept loop. Close then releases the listener, so this instance cannot be started
            // again.
            _listener.Stop();
            _listener.Close();
        }
    }

    /// <summary>
    /// Reply built by the responder delegate. status becomes the HTTP status code and body is sent
    /// as UTF-8, so a null body throws in GetBytes. An empty contenttype makes the server send
    /// application/json with UTF-8.
    /// </summary>
    public struct response
    {
        public int status;
        public string body;
        public string contenttype;
    }
}
