/*
 * Polls a remote status service and a remote update server on a five-minute timer. It copies
 * per-machine status values into the local MySQL settings table and keeps the program folder in
 * step with a server-side MD5 manifest. The constructor runs updatecheck once directly; later runs
 * come from the timer, which updatecheck stops while downloading and restarts in its finally
 * block. Each run posts the registry API key and upserts 'statust' and 'lasttimestatus' rows. When
 * Program.SelviDor.vanupdate is non-zero, it then compares the manifest with a cached local
 * checksum list and downloads the files that differ. Names containing "selvidorupd" go straight
 * into the program folder, others into its update subfolder, and a fully verified staging run
 * calls Program.STOPP() instead of restarting the timer.
 */
using Microsoft.Win32;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Timers;
using System.Web;

namespace SelviDor
{
    public class update
    {
        /// <summary>
        /// Run counter that controls when chekcsumbetolt rescans local files: a scan happens when
        /// it is 0, then it counts up and is reset to 0 once it passes 10, so every eleventh run
        /// that reaches the update stage rescans.
        /// </summary>
        public int nehabetolt;
        public string apikey = "";
        /// <summary>
        /// Set to 1 when a "selvidorupd" file had to be refreshed; the finally block of updatecheck
        /// then rebuilds the local checksum list so the new file is seen on the next compare.
        /// </summary>
        private int kellchecksum;
        /// <summary>
        /// Local files, each with its directory relative to the program folder, its file name and
        /// its lowercase hex MD5; compared entry by entry against the server manifest.
        /// </summary>
        public List<checksumtype> checksum;
        /// <summary>
        /// 1 after an update stage that finished without an exception, 0 after one that threw; lets
        /// connection-level WebExceptions be logged only on the first failure after a success.
        /// </summary>
        private int utolsosikeresvolte;
        /// <summary>
        /// Becomes 1 only after every staged file downloaded and verified; the finally block then
        /// calls Program.STOPP() rather than restarting the timer.
        /// </summary>
        private int kellupdate;
        /// <summary>
        /// Raises updatecheck every five minutes once started; it is started and stopped from
        /// inside updatecheck, not by the constructor.
        /// </summary>
        protected System.Timers.Timer timer1;
        /// <summary>
        /// Construction blocks the calling thread for the initial 10-second wait plus one complete
        /// updatecheck run, including its own wait and any downloads. Any exception is written to a
        /// fixed text file and, when Program.SelviDor exists, logged together with the line number
        /// of the throwing frame.
        /// </summary>
        public update()
        {
            try
            {
                Thread.Sleep(10000);
                Program.SelviDor.hiba("UPDATE START", 1);


                // Interval is 5 × 60 × 1000 = 300000 ms. The timer is not started here; the direct
                // updatecheck call below starts it from its finally block, unless that run
                // completed a staged update.
                timer1 = new System.Timers.Timer(5 * 60 * 1000);
                timer1.Elapsed += new ElapsedEventHandler(updatecheck);

                // First check runs synchronously here with the timer as sender and no event
                // arguments.
                updatecheck(timer1, null);
                // Opened with write access under HKLM; if a subkey is missing, OpenSubKey returns
                // null and the next call throws into the catch below.
                RegistryKey lmk = Registry.LocalMachine.OpenSubKey("Software", true);
                lmk = lmk.OpenSubKey("FruitSync", true);
                apikey = (string)lmk.GetValue("Apikey");

            }
            catch (Exception ex)
            {
                // Written before the null check so the message is kept even when Program.SelviDor
                // is not yet available for logging.
                File.WriteAllText(@"c:\etterem\alma.txt", ex.Message);
                StackTrace trace = new StackTrace(ex, true);
                if (Program.SelviDor != null)
                {
                    Program.SelviDor.hiba(ex.Message + ex.StackTrace + " " + trace.GetFrame(0).GetFileLineNumber().ToString(), 1);
                }
            }
        }


        /// <summary>
        /// Hashes the file contents with MD5 and returns the 16-byte digest as 32 lowercase hex
        /// characters. Any failure, such as a missing or locked file, returns "", which differs
        /// from any non-empty manifest checksum, so callers treat that file as absent or stale.
        /// </summary>
        private string CalculateChecksum(string filename)
        {
            try
            {
                using (var md5 = System.Security.Cryptography.MD5.Create())
                {
                    using (var stream = File.OpenRead(filename))
                    {
                        // BitConverter yields uppercase pairs joined by dashes; the dashes are
                        // replaced, then RemoveSpecialCharacters drops every character outside its
                        // kept set, so only the hex digits remain, lowercased to match the
                        // manifest text.
                        return RemoveSpecialCharacters(BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "\u200C\u200B").ToLower());
                    }

                }
            }

            catch (Exception ex)
            {
                return "";
            }

        }
        /// <summary>
        /// True when candidate resolves to a path inside baseDir. Example: baseDir "C:\app",
        /// candidate "C:\app\lang\hu.txt" gives true; candidate "C:\app\..\x.dll" resolves to
        /// "C:\x.dll" and gives false.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string candidate)
        {
            string root = Path.GetFullPath(baseDir);
            // The trailing separator stops a sibling folder with a longer name, such as
            // "C:\app2\x.dll", from passing the prefix test for "C:\app".
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            // GetFullPath resolves ".." and "." segments, so a manifest path that climbs out of
            // the folder is compared in its real location.
            string full = Path.GetFullPath(candidate);
            // Ordinal, case-insensitive prefix test, in line with Windows path case rules.
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Keeps only ASCII letters, digits, '.' and '_'; for example "a-b c.d" becomes "abc.d". A
        /// null input throws inside the loop and is returned unchanged by the catch.
        /// </summary>
        public string RemoveSpecialCharacters(string str)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (char c in str)
                {
                    if ((c == '.') || (c == '_') || (c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'))
                    {
                        sb.Append(c);
                    }
                }
                return sb.ToString();
            }
            catch (Exception ex)
            {
                return str;
            }
        }

        /// <summary>
        /// Replaces the list with a new empty one before scanning, so after a failure it is empty
        /// or partial rather than stale. The scan is recursive over the whole program folder,
        /// including the update subfolder and the running executable.
        /// </summary>
        private void chekcsumbetolt()
        {
            checksum = new List<checksumtype>();
            try
            {
                // Ends with a backslash so that cutting this prefix off a full path below leaves a
                // relative path with no leading separator.
                string thisExePath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\";
                string updatedir = thisExePath + "update\\";
                string[] files;
                checksumtype x;
                files = Directory.GetFiles(thisExePath, "*.*", SearchOption.AllDirectories);
                for (int i = 0; i < files.Length; i++)
                {
                    try
                    {
                        x = new checksumtype();
                        // Example: program folder "C:\app\", file "C:\app\lang\hu.txt" gives
                        // directory "lang"; a file in the folder root gives "", and "a\b\c.txt"
                        // gives "a\b".
                        x.directory = Path.GetDirectoryName(files[i].Substring(thisExePath.Length)).Trim(Path.DirectorySeparatorChar);
                        x.filename = Path.GetFileName(files[i]);
                        // An unreadable file is still listed with checksum "", so it never matches
                        // the manifest and is treated as needing download.
                        x.checksum = CalculateChecksum(files[i]);
                        checksum.Add(x);
                    }
                    catch (Exception ex)
                    {
                        // Only this file is left out of the list; the scan goes on with the next
                        // one.
                        if (Program.SelviDor != null)
                        {
                            Program.SelviDor.hiba(ex.Message + ex.StackTrace, 1);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (Program.SelviDor != null)
                {
                    Program.SelviDor.hiba(ex.Message + ex.StackTrace, 1);
                }
            }
        }

        /// <summary>
        /// Forwards to Program.SelviDor.hiba and swallows any exception, including the one raised
        /// when Program.SelviDor is null, so catch blocks can log without throwing again.
        /// </summary>
        public void hiba(string str, long gepid)
        {
            try
            {
                Program.SelviDor.hiba(str, gepid);
            }
            catch
            {

            }
        }
        /// <summary>
        /// Encodes the text as Windows-1252 bytes and returns them as Base64; for example "ab"
        /// becomes bytes 0x61 0x62 and then "YWI=".
        /// </summary>
        public string Base64Encode(string plainText)
        {
            var plainTextBytes = Encoding.GetEncoding(1252).GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }
        /// <summary>
        /// Two stages, each with its own error handling: a failure in the status sync is logged and
        /// does not stop the update stage. The finally block decides between rescanning, stopping
        /// the program through Program.STOPP() and restarting the timer.
        /// </summary>
        public void updatecheck(System.Object sender, ElapsedEventArgs e)
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            String result = "";
            try
            {
                // Adds 10 seconds of delay to every run, on the timer thread or, for the first
                // run, on the constructing thread.
                Thread.Sleep(10000);

                // ServicePointManager settings are process-wide, so this affects every later
                // HttpWebRequest and WebClient in the process.
                ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Ssl3 | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                ServicePointManager.Expect100Continue = true;

                // URL comes from the "statusurl" setting, with the built-in address as the
                // fallback when it is not set.
                HttpWebRequest httpWebRequest = WebRequest.Create(SelviDor.beallitas("statusurl", "https://api.vendor-service.example/sys20/get_status.php")) as HttpWebRequest;
                httpWebRequest.Accept = "application/json";
                httpWebRequest.Method = "POST";
                httpWebRequest.KeepAlive = true;
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";
                httpWebRequest.Timeout = 15000;


                // Key is read again on every run, so a registry change takes effect without a
                // restart; a missing key throws into the status catch and skips only the status
                // sync.
                RegistryKey lmk = Registry.LocalMachine.OpenSubKey("Software", true);
                lmk = lmk.OpenSubKey("FruitSync", true);
                apikey = (string)lmk.GetValue("Apikey");

                // Body is form-encoded despite the variable name; UrlEncode escapes characters
                // such as '&' and '=' inside the key.
                string jsonString = "apikey=" + HttpUtility.UrlEncode(apikey);
                fruit_statustype fo;
                using (System.IO.Stream stream = httpWebRequest.GetRequestStream())
                using (var writer = new StreamWriter(stream, Encoding.Default))
                {
                    writer.Write(jsonString);
                }
                // GetResponse throws a WebException on a non-success HTTP status, which the status
                // catch logs with result still empty.
                using (System.IO.Stream stream = httpWebRequest.GetResponse().GetResponseStream())
                using (StreamReader reader = new StreamReader(stream, Encoding.Default))
                {
                    result = reader.ReadToEnd();
                }

                // A reply of "null" deserializes to null and fails at the siker check; the catch
                // then logs the raw reply.
                fo = JsonConvert.DeserializeObject<fruit_statustype>(result);
                if (fo.siker == 1)
                {
                    using (MySqlConnection conn = new MySqlConnection(Program.SelviDor.myConnectionString))
                    {
                        conn.Open();
                        // Both lists are read before any change, so rows inserted during this run
                        // are not in them.
                        List<settings_statustype> settings_statust = new List<settings_statustype>();
                        List<settings_statustype> settings_statust2 = new List<settings_statustype>();
                        string query = "SELECT * FROM settings WHERE var = 'statust'";
                        using (MySqlCommand myCommand = new MySqlCommand(query, conn))
                        using (MySqlDataReader rdr = myCommand.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                settings_statustype x = new settings_statustype();
                                x.gep_id = Convert.ToInt64(rdr["gep_id"].ToString());
                                x.settingsid = Convert.ToInt64(rdr["settingsid"].ToString());
                                x.value = rdr["value"].ToString();
                                settings_statust.Add(x);
                            }
                        }

                        query = "SELECT * FROM settings WHERE var = 'lasttimestatus'";
                        using (MySqlCommand myCommand = new MySqlCommand(query, conn))
                        using (MySqlDataReader rdr = myCommand.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                settings_statustype x = new settings_statustype();
                                x.gep_id = Convert.ToInt64(rdr["gep_id"].ToString());
                                x.settingsid = Convert.ToInt64(rdr["settingsid"].ToString());
                                x.value = rdr["value"].ToString();
                                settings_statust2.Add(x);
                            }
                        }

                        // -1 means the table maximum has not been read yet. It is read at most
                        // once per run, then incremented per insert, so inserts get consecutive
                        // ids: with a maximum of 41, the first two new rows get 42 and 43.
                        Int64 maxid = -1;
                        for (int i = 0; i < fo.adatok.Count; i++)
                        {
                            int tal = 0;
                            // The loop condition checks tal, so the scan ends right after the
                            // first row with a matching gep_id; only that row is compared and
                            // updated.
                            for (int t = 0; t < settings_statust.Count && tal==0; t++)
                            {
                                if (fo.adatok[i].gepid == settings_statust[t].gep_id)
                                {
                                    tal = 1;
                                }
                                // Rewrites the value and sets modo to 1 only when the server value
                                // differs; rows whose value is unchanged are left untouched.
                                if (fo.adatok[i].gepid == settings_statust[t].gep_id && fo.adatok[i].value != settings_statust[t].value)
                                {
                                    query = "UPDATE settings SET value = @value, modo = 1 WHERE settingsid = @settingsid";
                                    using (MySqlCommand myCommand = new MySqlCommand(query, conn))
                                    {
                                        myCommand.Parameters.AddWithValue("@value", fo.adatok[i].value);
                                        myCommand.Parameters.AddWithValue("@settingsid", settings_statust[t].settingsid);
                                        myCommand.ExecuteNonQuery();
                                    }
                                }
                            }
                            // No 'statust' row exists for this machine, so a new one is inserted.
                            if (tal == 0)
                            {
                                if (maxid == -1)
                                {
                                    // IFNULL makes an empty table start at 0, so the first
                                    // inserted id is 1.
                                    query = "SELECT IFNULL(max(settingsid), 0) as maxid FROM settings";
                                    using (MySqlCommand myCommand = new MySqlCommand(query, conn))
                                    using (MySqlDataReader rdr = myCommand.ExecuteReader())
                                    {
                                        while (rdr.Read())
                                        {
                                            maxid = Convert.ToInt64(rdr["maxid"].ToString());
                                        }
                                    }
                                }
                                maxid++;
                                query = "INSERT INTO settings (settingsid, gep_id, var, value) VALUES (@settingsid, @gep_id, @var, @value)";
                                using (MySqlCommand myCommand = new MySqlCommand(query, conn))
                                {
                                    myCommand.Parameters.AddWithValue("@value", fo.adatok[i].value);
                                    myCommand.Parameters.AddWithValue("@var", "statust");
                                    myCommand.Parameters.AddWithValue("@gep_id", fo.adatok[i].gepid);
                                    myCommand.Parameters.AddWithValue("@settingsid", maxid);
                                    myCommand.ExecuteNonQuery();
                                }

                                // The INSERT leaves modo out, so a separate UPDATE sets it to 1 on
                                // the new row.
                                query = "UPDATE settings SET modo = 1 WHERE settingsid=@settingsid";
                                using (MySqlCommand myCommand = new MySqlCommand(query, conn))
                                {
                                    myCommand.Parameters.AddWithValue("@settingsid", maxid);
                                    myCommand.ExecuteNonQuery();
                                }
                            }


                        }

                        // Second pass for 'lasttimestatus': unlike the first, it rewrites the
                        // matching row with the server time on every run, changed or not.
                        for (int i = 0; i < fo.adatok.Count; i++)
                        {
                            int tal = 0;
                            for (int t = 0; t < settings_statust2.Count && tal == 0; t++)
                            {
                                if (fo.adatok[i].gepid == settings_statust2[t].gep_id)
                                {
                                    tal = 1;
                                    query = "UPDATE settings SET value = @value, modo = 1 WHERE settingsid = @settingsid";
                                    using (MySqlCommand myCommand = new MySqlCommand(query, conn))
                                    {
                                        // Stored value is the Base64 of fo.ido in "yyyy-MM-dd
                                        // HH:mm:ss" form, not the plain timestamp.
                                        myCommand.Parameters.AddWithValue("@value", Base64Encode(fo.ido.ToString("yyyy-MM-dd HH:mm:ss")));
                                        myCommand.Parameters.AddWithValue("@settingsid", settings_statust2[t].settingsid);
                                        myCommand.ExecuteNonQuery();
                                    }
                                }
                            }
                            if (tal == 0)
                            {
                                // maxid is shared with the first pass, so the table maximum is
                                // read here only when the first pass inserted nothing.
                                if (maxid == -1)
                                {
                                    query = "SELECT max(settingsid) as maxid FROM settings";
                                    using (MySqlCommand myCommand = new MySqlCommand(query, conn))
                                    using (MySqlDataReader rdr = myCommand.ExecuteReader())
                                    {
                                        while (rdr.Read())
                                        {
                                            maxid = Convert.ToInt64(rdr["maxid"].ToString());
                                        }
                                    }
                                }
                                maxid++;
                                query = "INSERT INTO settings (settingsid, gep_id, var, value) VALUES (@settingsid, @gep_id, @var, @value)";
                                using (MySqlCommand myCommand = new MySqlCommand(query, conn))
                                {
                                    myCommand.Parameters.AddWithValue("@value", Base64Encode(fo.ido.ToString("yyyy-MM-dd HH:mm:ss")));
                                    myCommand.Parameters.AddWithValue("@var", "lasttimestatus");
                                    myCommand.Parameters.AddWithValue("@gep_id", fo.adatok[i].gepid);
                                    myCommand.Parameters.AddWithValue("@settingsid", maxid);
                                    myCommand.ExecuteNonQuery();
                                }

                                query = "UPDATE settings SET modo = 1 WHERE settingsid=@settingsid";
                                using (MySqlCommand myCommand = new MySqlCommand(query, conn))
                                {
                                    myCommand.Parameters.AddWithValue("@settingsid", maxid);
                                    myCommand.ExecuteNonQuery();
                                }
                            }


                        }

                        settings_statust.Clear();
                        settings_statust2.Clear();
                    }
                    // Reached only when siker is 1 and every database step succeeded; flags each
                    // entry of gepek with kellstatussync = 1.
                    if (Program.SelviDor != null && Program.SelviDor.gepek != null)
                    {
                        for (int i = 0; i < Program.SelviDor.gepek.Count; i++)
                        {
                            Program.SelviDor.gepek[i].kellstatussync = 1;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Raw reply is logged first so a malformed or rejected response can be inspected;
                // it is "" when the failure came before the reply was read.
                hiba("FRUIT STATUS "+result, 1);
                hiba(ex.Message + ex.StackTrace, 1);
            }

            try
            {
                // Returning here still passes through the finally block, which starts the timer
                // for the next run.
                if (Program.SelviDor.vanupdate == 0)
                {
                    return;
                }
                // Stopped so a timer tick cannot start a second run while files are compared and
                // downloaded; the finally block starts it again.
                timer1.Stop();
                // File names and directories are appended directly, so this base URL needs a
                // trailing slash.
                string updateservertarget = SelviDor.beallitas("updateurl", @"https://download.vendor-service.example/selvidor/");



                string path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\";
                string updatedir = path + "update\\";

                if (!Directory.Exists(updatedir))
                {
                    Directory.CreateDirectory(updatedir);
                }

                // Also rebuilds when the list was never built. The counter cycle gives scans on
                // runs 1, 12, 23 and so on of this stage.
                if (nehabetolt == 0 || checksum == null)
                {
                    chekcsumbetolt();
                }
                nehabetolt++;
                if (nehabetolt > 10)
                {
                    nehabetolt = 0;
                }


                // Same process-wide setting as above, with Tls added.
                ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Ssl3 | System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                ServicePointManager.Expect100Continue = true;
                String checksumlist = @"" + updateservertarget + @"selvidor.md5";

                HttpWebRequest httpWebRequest2 = (HttpWebRequest)WebRequest.Create(checksumlist);
                httpWebRequest2.AllowWriteStreamBuffering = false;
                httpWebRequest2.AllowReadStreamBuffering = false;

                // Same credentials serve the Basic header for the manifest and the WebClient
                // downloads below.
                string username = "supp";
                string password = "PASSWORD_PLACEHOLDER";
                // HTTP Basic value: Base64 of "username:password" taken as ISO-8859-1 bytes.
                string svcCredentials = System.Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(username + ":" + password));
                httpWebRequest2.Headers.Add("Authorization", "Basic " + svcCredentials);


                using (System.IO.Stream stream = httpWebRequest2.GetResponse().GetResponseStream())
                using (StreamReader reader = new StreamReader(stream, Encoding.Default))
                {
                    result = reader.ReadToEnd();
                }

                // Manifest lines are "checksum path" split on single spaces; lines with any other
                // number of parts, such as paths with spaces or two-space separators, are ignored.
                string[] crecords = result.Split('\n');
                List<checksumtype> xrecords = new List<checksumtype>();
                for (int i = 0; i < crecords.Length; i++)
                {
                    if (crecords[i] != "")
                    {
                        string[] cdata = crecords[i].Split(' ');
                        if (cdata.Length == 2)
                        {
                            checksumtype cs = new checksumtype();
                            cs.checksum = cdata[0];
                            // Drops '*' and a trailing '\r' from CRLF text, then splits on
                            // backslash. Example: "abc123 *lang\hu.txt" gives checksum "abc123",
                            // directory "lang", file "hu.txt"; paths more than one folder deep are
                            // skipped.
                            string[] ddata = cdata[1].Replace("*", "").Replace("\r", "").Split('\\');
                            if (ddata.Length == 1)
                            {

                                cs.directory = "";
                                cs.filename = ddata[0];
                                xrecords.Add(cs);
                            }
                            else if (ddata.Length == 2)
                            {

                                cs.directory = ddata[0];
                                cs.filename = ddata[1];
                                xrecords.Add(cs);
                            }
                        }
                    }
                }

                // torlendok collects files to stage under update\, torlendok2 those with
                // "selvidorupd" in their name, written in place.
                List<checksumtype> torlendok = new List<checksumtype>();
                List<checksumtype> torlendok2 = new List<checksumtype>();
                for (int j = 0; j < xrecords.Count; j++)
                {
                    int tal = 0;
                    for (int i = 0; i < checksum.Count; i++)
                    {
                        // Directory and file name are matched case-insensitively; an entry with a
                        // differing checksum or no local match at all is queued for download.
                        if (xrecords[j].filename.ToLower() == checksum[i].filename.ToLower() && xrecords[j].directory.ToLower() == checksum[i].directory.ToLower())
                        {
                            tal = 1;

                            if (xrecords[j].checksum != checksum[i].checksum)
                            {
                                if (xrecords[j].filename.ToLower().IndexOf("selvidorupd") != -1)
                                {
                                    torlendok2.Add(xrecords[j]);
                                }
                                else
                                {
                                    torlendok.Add(xrecords[j]);
                                }
                            }
                        }

                    }
                    if (tal == 0)
                    {
                        if (xrecords[j].filename.ToLower().IndexOf("selvidorupd") != -1)
                        {
                            torlendok2.Add(xrecords[j]);
                        }
                        else
                        {
                            torlendok.Add(xrecords[j]);
                        }
                    }
                }


                // Direct files are handled first; a failure here returns before any staging
                // download starts.
                if (torlendok2.Count > 0)
                {
                    kellchecksum = 1;
                    for (int t = 0; t < torlendok2.Count; t++)
                    {
                        // URLs use '/', local paths use '\'; both come from the same manifest
                        // directory and file name.
                        string targetfile = updateservertarget;
                        if (torlendok2[t].directory != "")
                        {
                            targetfile = targetfile + torlendok2[t].directory + "/";
                        }
                        targetfile = targetfile + torlendok2[t].filename;

                        string bininfofile = path;
                        if (torlendok2[t].directory != "")
                        {
                            bininfofile = bininfofile + torlendok2[t].directory + "\\";
                        }
                        bininfofile = bininfofile + torlendok2[t].filename;
                        // Entries resolving outside the program folder are logged and skipped, not
                        // downloaded.
                        if (!IsInsideFolder(path, bininfofile))
                        {
                            hiba(bininfofile + " skipped", 1);
                            continue;
                        }
                        int lekell = 1;
                        // A file already holding the expected checksum is kept, for example one
                        // downloaded on an earlier run before the next rescan; a mismatched one is
                        // deleted before downloading.
                        if (File.Exists(bininfofile))
                        {
                            if (CalculateChecksum(bininfofile) == torlendok2[t].checksum)
                            {
                                lekell = 0;
                            }
                            else
                            {
                                File.Delete(bininfofile);
                            }
                        }
                        if (lekell == 1)
                        {

                            // With an empty directory this is the program folder itself, which
                            // already exists, so the call does nothing.
                            Directory.CreateDirectory(path + torlendok2[t].directory);
                            int most = 1;
                            int csediteletg = 0;
                            // Up to 5 attempts; each download is verified and deleted on mismatch.
                            // An exception from DownloadFile ends the loop and the run through the
                            // catch blocks.
                            while (most == 1 && csediteletg < 5)
                            {
                                csediteletg++;
                                using (WebClient wc = new WebClient())
                                {
                                    wc.Credentials = new System.Net.NetworkCredential(username, password);
                                    wc.DownloadFile(targetfile, bininfofile);

                                }

                                if (CalculateChecksum(bininfofile) == torlendok2[t].checksum)
                                {
                                    most = 0;
                                }
                                else
                                {
                                    File.Delete(bininfofile);
                                }
                            }
                            // After five failed attempts the file is absent, so its checksum is ""
                            // and the run returns, leaving the remaining files for a later run.
                            if (CalculateChecksum(bininfofile) != torlendok2[t].checksum)
                            {
                                File.Delete(bininfofile);
                                return;
                            }
                        }
                    }
                }


                if (torlendok.Count > 0)
                {
                    // Held at 0 while downloading, so an early return or exception cannot trigger
                    // Program.STOPP().
                    kellupdate = 0;
                    for (int t = 0; t < torlendok.Count; t++)
                    {
                        string targetfile = updateservertarget;
                        if (torlendok[t].directory != "")
                        {
                            targetfile = targetfile + torlendok[t].directory + "/";
                        }
                        targetfile = targetfile + torlendok[t].filename;

                        // Staged copies mirror the manifest layout under the update subfolder
                        // instead of replacing live files.
                        string bininfofile = updatedir;
                        if (torlendok[t].directory != "")
                        {
                            bininfofile = bininfofile + torlendok[t].directory + "\\";
                        }
                        bininfofile = bininfofile + torlendok[t].filename;
                        if (!IsInsideFolder(updatedir, bininfofile))
                        {
                            hiba(bininfofile + " skipped", 1);
                            continue;
                        }

                        Program.SelviDor.hiba(bininfofile + " Download", 1);

                        int lekell = 1;
                        if (File.Exists(bininfofile))
                        {
                            if (CalculateChecksum(bininfofile) == torlendok[t].checksum)
                            {
                                lekell = 0;
                            }
                            else
                            {
                                File.Delete(bininfofile);
                            }
                        }
                        if (lekell == 1)
                        {

                            Directory.CreateDirectory(updatedir + torlendok[t].directory);
                            int most = 1;
                            int csediteletg = 0;
                            while (most == 1 && csediteletg < 5)
                            {
                                csediteletg++;
                                using (WebClient wc = new WebClient())
                                {
                                    wc.Credentials = new System.Net.NetworkCredential(username, password);
                                    wc.DownloadFile(targetfile, bininfofile);

                                }

                                if (CalculateChecksum(bininfofile) == torlendok[t].checksum)
                                {
                                    most = 0;
                                }
                                else
                                {
                                    File.Delete(bininfofile);
                                }
                            }
                            // On failure the run ends with kellupdate at 0, so the timer restarts;
                            // files already staged stay and pass the existing-file check next
                            // time.
                            if (CalculateChecksum(bininfofile) != torlendok[t].checksum)
                            {
                                Program.SelviDor.hiba(bininfofile + " sikertelen", 1);
                                File.Delete(bininfofile);
                                return;
                            }
                            Program.SelviDor.hiba(bininfofile + " sikeres", 1);
                        }
                    }
                    // Reached only when every staging entry was verified or skipped by the folder
                    // check.
                    kellupdate = 1;
                }
                // Records success so the next connection-level WebException is logged.
                utolsosikeresvolte = 1;
            }

            catch (WebException web)
            {
                // Closed connections, failed connects and failed name lookups are logged only on
                // the first failure after a success, so an offline machine does not log every run;
                // other statuses, such as timeouts or HTTP errors, are always logged.
                if (web.Status == WebExceptionStatus.ConnectionClosed || web.Status == WebExceptionStatus.ConnectFailure || web.Status == WebExceptionStatus.NameResolutionFailure)
                {
                    if (utolsosikeresvolte == 1)
                    {
                        if (Program.SelviDor != null)
                        {
                            Program.SelviDor.hiba(web.Message + web.StackTrace, 1);
                        }
                    }
                }
                else
                {
                    if (Program.SelviDor != null)
                    {
                        Program.SelviDor.hiba(web.Message + web.StackTrace, 1);
                    }
                }

                utolsosikeresvolte = 0;
            }
            catch (Exception ex)
            {
                // Any other failure also resets the success flag and is logged.
                utolsosikeresvolte = 0;

                if (Program.SelviDor != null)
                {
                    Program.SelviDor.hiba(ex.Message + ex.StackTrace, 1);
                }
            }
            finally
            {
                // Rescans after a direct file was replaced, so the next compare uses the new hash.
                if (kellchecksum == 1)
                {
                    chekcsumbetolt();
                }
                // After a complete staging run the program is stopped and the timer is not
                // restarted, so no further checks run in this process.
                if (kellupdate == 1)
                {
                    Program.STOPP();
                }
                else
                {
                    timer1.Start();
                }
            }
        }
    }
}
