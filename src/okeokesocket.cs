/*
 * Keeps a socket.io connection to a remote server open, turns each batch of incoming jobs into
 * orders in the local MySQL database, and confirms them back to the server. The constructor starts
 * a 30-second timer and the first connect attempt. DoClientWebSocket builds a fresh client,
 * registers its handlers and logs in once connected. On a "newJobs" event, each job's order goes
 * through kioskorder, which writes the order, its items, modifiers and audit rows inside a
 * transaction, then prints and returns a result whose order number is sent back in "confirmJobs".
 * The shared kezdoido timestamp is refreshed by login acks, job events and pong replies, and
 * timer1_Tick uses it to choose between sending a ping and rebuilding the connection.
 */
namespace SelviDor
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Threading.Tasks;
    using System.Timers;
    using Microsoft.Win32;
    using MySql.Data.MySqlClient;
    using Newtonsoft.Json;
    using SocketIOClient;

    public class okeokesocket
    {
        #region Properties
        /// <summary>
        /// Millisecond timestamp of the last sign that the server is alive. It is set at
        /// construction and then refreshed by the login ack, by each newJobs message and by a
        /// "pong" reply to PING. timer1_Tick subtracts it from the current time: more than 50000 ms
        /// leads to a ping, more than 70000 ms rebuilds the client. Only differences between two
        /// such values are used, so the tick epoch itself never matters.
        /// </summary>
        private long kezdoido = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
        /// <summary>
        /// Fires every 30 seconds on a thread-pool thread and drives every reconnect, because the
        /// client is built with the library's own reconnection turned off.
        /// </summary>
        protected System.Timers.Timer timer1;
        /// <summary>
        /// The current socket.io client, or null between a teardown and the next connect.
        /// DoClientWebSocket and timer1_Tick both replace it. The handlers registered in
        /// DoClientWebSocket read this field rather than a captured local, so an emit made from a
        /// handler goes through whichever client is stored here at that moment.
        /// </summary>
        SocketIOClient.SocketIO client;
        /// <summary>
        /// Set to 1 while DoClientWebSocket is between its entry check and its finally block, and 0
        /// otherwise. A call that finds 1 returns at once, so a timer tick that arrives during a
        /// slow connect does not build a second client on top of the first.
        /// </summary>
        int DoClientWebSocketrunning = 0;
        #endregion Properties
        public okeokesocket()
        {
            try
            {
                Program.SelviDor.hiba("OKEOKE created", 1);
                // The timer starts before the first connect attempt. If that attempt fails, the
                // first tick 30 seconds later finds the client null or not connected and tries
                // again.
                this.timer1 = new System.Timers.Timer(30000);
                this.timer1.Elapsed += new System.Timers.ElapsedEventHandler(this.timer1_Tick);
                this.timer1.Start();
                Program.SelviDor.hiba("OKEOKE created", 1);
                // The returned Task is not awaited, so the constructor returns while the
                // connection is still being set up. DoClientWebSocket catches and logs its own
                // errors, so none of them reach the catch below.
                DoClientWebSocket();
            }
            catch (Exception ex)
            {
                // Only failures in creating or starting the timer, or in the logging calls, end up
                // here. The object is still constructed, but without a running timer nothing
                // retries later.
                Program.SelviDor.hiba(ex.Message + ex.StackTrace, 1);
            }
        }
        /// <summary>
        /// Appends one line to a per-day text file under c:\selvidorlogs\brandapp, creating both
        /// folders on first use. Any failure is logged through hiba and never reaches the caller,
        /// so socket handlers can call this freely.
        /// </summary>
        public void brandapplog(string uzenet)
        {
            try
            {
                string FolderPath = @"c:\selvidorlogs";
                if (!Directory.Exists(FolderPath))
                {
                    Directory.CreateDirectory(FolderPath);
                }
                FolderPath = @"c:\selvidorlogs\brandapp";
                if (!Directory.Exists(FolderPath))
                {
                    Directory.CreateDirectory(FolderPath);
                }
                // The file name is today's date with ':', ' ', '.', '-' and '/' stripped from its
                // culture-dependent ToString form, so all messages of one day go to the same file.
                // For example, "2024. 03. 05. 0:00:00" becomes "20240305000000.txt". The exact
                // digits follow the machine's regional settings.
                string logfile = FolderPath + "\\" + System.DateTime.Today.Date.ToString().Replace(":", "").Replace(" ", "").Replace(".", "").Replace("-", "").Replace("/", "") + ".txt";
                File.AppendAllText(logfile, DateTime.Now.ToString() + " " + uzenet + "\r\n");

            }
            catch (Exception ex)
            {
                Program.SelviDor.hiba(ex.Message + ex.StackTrace, 1);
            }
        }
        /// <summary>
        /// Replaces any existing client with a new one, wires up the event handlers and awaits
        /// ConnectAsync. The login and the job processing do not happen here: they run later in the
        /// handlers, when the server sends events on the connection this method opens.
        /// </summary>
        private async Task DoClientWebSocket()
        {
               // Re-entry guard: the flag is 1 only while another call is still inside the try
               // block below, and that call resets it in finally.
               if (DoClientWebSocketrunning == 1)
            {
                return;
            }
            try
            {
                DoClientWebSocketrunning = 1;
                Program.SelviDor.hiba("OKEOKE start", 1);

                // The server address comes from SelviDor.beallitas, called with the key
                // "brandappurl" and a literal address as its arguments. If the result is not a
                // valid absolute URI, the Uri constructor throws and the catch at the end of this
                // method logs it.
                Uri uri = new Uri(SelviDor.beallitas("brandappurl", "https://integrations.okeoke.io"));
                // Tears down the previous client before a new one is built. DisconnectAsync is not
                // awaited, and each call sits in its own empty catch, so a failure in
                // disconnecting does not prevent Dispose, and neither one stops the field from
                // being cleared.
                if (client != null)
                {
                    try
                    {
                        client.DisconnectAsync();
                    }
                    catch
                    {

                    }

                    try
                    {
                        client.Dispose();
                    }
                    catch
                    {

                    }
                    client = null;
                }

                // Connects over WebSocket only, on the "/device.sock" path, and gives up a connect
                // attempt after 5 seconds. Reconnection is off, so after a drop the library does
                // not reconnect by itself. Recovery rests on timer1_Tick, which discards the
                // client and calls this method again.
                client = new SocketIOClient.SocketIO(uri, new SocketIOOptions
                {
                    Path = "/device.sock",
                    Transport = SocketIOClient.Transport.TransportProtocol.WebSocket,
                    Reconnection = false,
                    ReconnectionDelay = 1000,
                    ReconnectionDelayMax = 5000,
                    ConnectionTimeout = TimeSpan.FromSeconds(5),
                    ReconnectionAttempts = 5
                });

                // The login payload carries Program.SelviDor.brandappapi as its uuid. It is sent
                // from OnConnected, so every new connection logs in again.
                wslogin login = new wslogin();
                login.uuid = Program.SelviDor.brandappapi;
                // Socket errors are only written to the brand app log. Connection state is not
                // changed here; a broken link is handled on the next timer tick.
                client.OnError += async (sender, e) =>
                {
                    try
                    {
                        brandapplog("Brand App socket error " + e);
                    }
                    catch (Exception)
                    {

                    }
                };
                // The server-side "connect_error" event is logged the same way as OnError. Its own
                // try block keeps a logging failure inside the handler.
                client.On("connect_error", async (err) =>
                {
                    try
                    {
                        brandapplog("Brand App socket error " + err);
                    }
                    catch (Exception)
                    {

                    }
                });

                // A disconnect does nothing here. The next timer tick sees Connected as false and
                // rebuilds the client, so a dropped link can stay down for up to 30 seconds.
                client.OnDisconnected += async (sender, e) =>
                {
                    
                };
                // Runs after every successful connect. It logs the event and then emits "login"
                // with an acknowledgement callback.
                client.OnConnected += async (sender, e) =>
                {
                    Program.SelviDor.hiba("OKEOKE CONNECTED", 1);
                    brandapplog("Brand App socket connected");
                    // The acknowledgement resets kezdoido and logs the login whatever the server
                    // replies, because the reply content is never inspected. If no acknowledgement
                    // arrives, kezdoido ages and the timer eventually pings or reconnects.
                    await client.EmitAsync("login", response =>
                    {

                        try
                        {
                            kezdoido = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                            brandapplog("Brand App socket logged in");
                            Program.SelviDor.hiba("Brand App socket logged in", 1);

                        }
                        catch (Exception)
                        {

                        }
                    }, login);
                };

                // Handles one batch of jobs. Every job's order is created through kioskorder, and
                // one "confirmJobs" message then lists all of the batch's results. Any exception
                // thrown in the handler, including one raised in the middle of the loop, lands in
                // the outer catch and no confirmation is sent for that batch.
                client.On("newJobs", message =>
                {
                    try
                    {
                        if (message != null)
                        {
                            // Logging and the liveness timestamp have their own try, so a failure
                            // in writing the log file cannot stop the job from being processed.
                            try
                            {
                            brandapplog("<== " + message);
                            kezdoido = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;

                        }
                            catch (Exception)
                            {

                            }
                            // The event payload is parsed as a list of lists, and only the first
                            // inner list is used as the batch. Dates must match the given pattern,
                            // for example "2024-03-05T14:30:00Z". An empty outer list makes
                            // kaja[0] throw, which ends in the catch below with nothing confirmed.
                            List<List<job>> kaja = JsonConvert.DeserializeObject<List<List<job>>>(message.ToString(), new Newtonsoft.Json.Converters.IsoDateTimeConverter { DateTimeFormat = "yyyy-MM-ddTHH:mm:ssZ" });
                            List <confirmJobstype> ujconfirm = new List<confirmJobstype>();
                            for (int ii = 0; ii < kaja[0].Count; ii++)
                            {
                                // kioskorder returns null when its outer catch fires. Reading
                                // rendelesszam from null then throws, which sends the whole
                                // handler to the catch, so jobs already written earlier in this
                                // loop also go unconfirmed.
                                kioskvisszatype val = kioskorder(kaja[0][ii].data.fruitOrder);
                                // Each confirmation pairs the incoming jobID with the order number
                                // produced by kioskorder, so the server can match its jobs to
                                // local orders.
                                confirmJobstype ujelem = new confirmJobstype();
                                ujelem.jobID = kaja[0][ii].jobID;
                                ujelem.success = "true";
                                ujelem.data.rendelesszam = val.rendelesszam;
                                ujelem.error.code = 0;
                                ujconfirm.Add(ujelem);
                            }
                            string ujconfirmstring = JsonConvert.SerializeObject(ujconfirm);
                            // The full confirmation JSON is also written to the general log
                            // through hiba, whether or not any jobs were in the batch.
                            Program.SelviDor.hiba(ujconfirmstring, 1);
                            if (ujconfirm.Count > 0)
                            {
                                // This emit is not awaited. The outgoing JSON is written to the
                                // brand app log only inside the acknowledgement callback, next to
                                // the reply, so a confirmation the server never answers leaves no
                                // "==>" line.
                                client.EmitAsync("confirmJobs", response =>
                                {
                                    brandapplog("==> " + ujconfirmstring);
                                    brandapplog("<== " + response);
                                }, ujconfirm);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Program.SelviDor.hiba(ex.Message + ex.StackTrace, 1);
                    }
                });

                // All handlers are registered before this call, so an early OnConnected or newJobs
                // event is not missed. The "connecting..." line is written only after ConnectAsync
                // has returned.
                await client.ConnectAsync();
                brandapplog("Brand App socket connecting...");

            }
            catch (Exception ex)
            {
                // This catches failures from Uri parsing, client construction and ConnectAsync.
                // The client field stays set, so the next timer tick finds it not connected and
                // tears it down.
                Program.SelviDor.hiba(ex.Message + ex.StackTrace, 1);
            }
            finally
            {
                // The flag is cleared on both the success path and the failure path, so a later
                // tick can always try again.
                DoClientWebSocketrunning = 0;
            }
        }
        /// <summary>
        /// Turns one incoming order into database rows and a printed ticket. It either finds the
        /// open asztal_rendeles row for the table or creates one, then adds one rendeles row per
        /// item, plus a linked row where the product has one, together with the modifier rows and
        /// fruitlog audit rows. Everything up to the commit uses one connection inside one
        /// transaction. After the commit it sets the active course and prints. Failures inside the
        /// transaction return the object with vanhiba = 1 and the exception message; failures
        /// outside it return null.
        /// </summary>
        public static kioskvisszatype kioskorder(termekfelutestypeokeoke rendelesfelutes)
        {
            try
            {
                string logfile1 = "";
                string hiba = "";
                int kiirhat = 0;
                kioskvisszatype visszatype = new kioskvisszatype();
                using (MySqlConnection conn = new MySqlConnection(Program.SelviDor.myConnectionString))
                {
                    long asztalrendelesid = 0;
                    int lezarva = 0;
                    int maxvendeg = 0;
                    conn.Open();
                    // -1 marks "no override"; any other value replaces the user id given with the
                    // order.
                    long userid = -1;

                    // Only a non-empty brandappuser setting is read. Its value then replaces the
                    // incoming userid, so all orders from this source are recorded under one
                    // configured user.
                    hiba = "SELECT value FROM settings where var = 'brandappuser' AND IFNULL(value, '') != '' ";
                    using (MySqlCommand cmd8 = new MySqlCommand(hiba, conn))
                    {
                        using (MySqlDataReader rdr8 = cmd8.ExecuteReader())
                        {
                            if (rdr8.HasRows)
                            {
                                rdr8.Read();
                                long.TryParse(rdr8["value"].ToString(), out userid);
                                // TryParse leaves 0 when the text is not a number, and 0 is mapped
                                // to -1 as well. For example, "12" sets the user to 12, while
                                // "abc" or "0" keeps the userid that came with the order.
                                if (userid == 0) userid = -1;
                            }
                        }
                    }
                    if (userid != -1)
                    {
                        rendelesfelutes.userid = userid;
                    }

                    string szamlacim = "";
                    // The invoice details are stored only when a non-empty name is present.
                    // Otherwise szamlacim stays "" and the column is later written as NULL.
                    if (rendelesfelutes.invoiceInfo != null && rendelesfelutes.invoiceInfo.name != "" && rendelesfelutes.invoiceInfo.name != null)
                    {
                        var options = new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii };
                        szamlacim = JsonConvert.SerializeObject(rendelesfelutes.invoiceInfo, options);
                    }



                    double elosztokorevincs = 0;
                    using (MySqlTransaction sqlTransaction = conn.BeginTransaction())
                    {
                        try
                        {

                            double revisionvendor = 0;
                            // gepid is forced to 1, so every id range used below is 0 < id <
                            // 100000000. A helyszinid of 0 falls back to 16, which also picks the
                            // pult_ar_16 price column in the item queries.
                            rendelesfelutes.gepid = 1;
                            if (rendelesfelutes.helyszinid == 0) { rendelesfelutes.helyszinid = 16; }


                            long munkanapid = -1;

                            // Takes the most recently opened munkanap row with tipus 1 and status
                            // 0. The loop keeps the last row read, and LIMIT 1 makes that the only
                            // row.
                            hiba = "select munkanapid from munkanap where tipus = 1 and status = 0 ORDER BY nyitas_ido DESC limit 1";
                            using (MySqlCommand cmd9 = new MySqlCommand(hiba, conn))
                            {
                                using (MySqlDataReader rdr9 = cmd9.ExecuteReader())
                                {
                                    while (rdr9.Read())
                                    {
                                        munkanapid = Convert.ToInt64(rdr9["munkanapid"]);
                                    }
                                }
                            }

                            // No matching workday means the order is refused. Nothing has been
                            // written yet at this point, so returning here leaves the database
                            // unchanged.
                            if (munkanapid == -1)
                            {
                                visszatype.hibauzenet = "Nincs nyitott munkanap!";
                                visszatype.vanhiba = 1;
                                if (kiirhat == 1) Program.SelviDor.serverlogs("<=== " + DateTime.Now.ToString() + "\r\n" + visszatype.hibauzenet);
                                return visszatype;
                            }


                            int vendegnum;
                            #region UPDATED_METHOD
                            // Looks for an already open order, meaning status IS NULL, on the
                            // table. If one is found, its items are added to it. asztalid values
                            // below -1 skip the lookup, so asztalrendelesid stays 0 and a new
                            // order is always created.
                            if (rendelesfelutes.asztalid >= -1)
                            {
                                // asztalid -1 means a virtual table. It has no asztal row and is
                                // matched by its name in virt_nev instead.
                                if (rendelesfelutes.asztalid == -1)
                                {
                                    hiba = "SELECT asztalrendelesid, IFNULL(szekszam, 0) as szekszam FROM asztal_rendeles WHERE asztal_id is null AND virt_nev = @virt_nev AND status is null";
                                    using (MySqlCommand cmd4 = new MySqlCommand(hiba, conn))
                                    {
                                        // The incoming name is Base64-decoded and passed through
                                        // ekezetconvert_vissza, the same transform used when
                                        // virt_nev is written below, so a second order for the
                                        // same virtual name finds the order the first one created.
                                        cmd4.Parameters.AddWithValue("@virt_nev", printing.ekezetconvert_vissza(printing.Base64DecodeUTF8(rendelesfelutes.asztalnev)));
                                        using (MySqlDataReader rdr4 = cmd4.ExecuteReader())
                                        {
                                            while (rdr4.Read())
                                            {
                                                asztalrendelesid = Convert.ToInt64(rdr4["asztalrendelesid"]);
                                                // If several open rows match, the last one read
                                                // wins. maxvendeg receives the stored seat count,
                                                // with NULL read as 0, and is raised later in the
                                                // existing-order branch.
                                                int.TryParse(rdr4["szekszam"].ToString(), out maxvendeg);
                                            }
                                        }
                                    }
                                }
                                else
                                {


                                    hiba = "SELECT asztalrendelesid, IFNULL(szekszam, 0) as szekszam FROM asztal_rendeles WHERE asztal_id = @asztal_id AND status is null";

                                    using (MySqlCommand cmd4 = new MySqlCommand(hiba, conn))
                                    {
                                        cmd4.Parameters.AddWithValue("@asztal_id", rendelesfelutes.asztalid);
                                        using (MySqlDataReader rdr4 = cmd4.ExecuteReader())
                                        {
                                            while (rdr4.Read())
                                            {
                                                asztalrendelesid = Convert.ToInt64(rdr4["asztalrendelesid"]);
                                                int.TryParse(rdr4["szekszam"].ToString(), out maxvendeg);
                                            }
                                        }
                                    }
                                }
                            }
                            // kioszkid defaults to 1 and is used as elonyugta_penznem when fizetve
                            // is 3. A setting that does not parse sets it to 0, because TryParse
                            // writes 0 on failure.
                            long kioszkid = 1;
                            hiba = "SELECT * FROM settings WHERE var = 'kioskszep' AND IFNULL(value, '') != ''";
                            using (MySqlCommand cmd2 = new MySqlCommand(hiba, conn))
                            {
                                using (MySqlDataReader rdr2 = cmd2.ExecuteReader())
                                {
                                    while (rdr2.Read())
                                    {
                                        long.TryParse(rdr2["value"].ToString(), out kioszkid);

                                    }
                                }
                            }

                            long lastid4 = 0;
                            // Each machine owns a block of 100000000 ids: machine g uses ids
                            // strictly between (g-1)*100000000 and g*100000000. With gepid 1 the
                            // query returns the highest fruitlogid below 100000000, or 0 when none
                            // exists. lastid4 is incremented before each audit insert, so the
                            // first id on an empty table is 1.
                            hiba = "SELECT IFNULL(max(fruitlogid), " + ((rendelesfelutes.gepid - 1) * 100000000).ToString() + ") as maxid FROM fruitlog  WHERE fruitlogid > " + ((rendelesfelutes.gepid - 1) * 100000000).ToString() + " AND fruitlogid < " + (rendelesfelutes.gepid * 100000000).ToString();
                            using (MySqlCommand cmd10 = new MySqlCommand(hiba, conn))
                            {
                                using (MySqlDataReader rdr10 = cmd10.ExecuteReader())
                                {
                                    while (rdr10.Read())
                                    {
                                        lastid4 = Convert.ToInt64(rdr10["maxid"]);
                                    }
                                }
                            }

                            double szervizdij = 0;
                            // revisionvendor decides whether item prices are stored net of the
                            // service fee: 1 applies to every item and 2 only to items not marked
                            // elvitel. Commas are turned into dots before conversion.
                            hiba = "SELECT IFNULL(value,0) as value FROM settings WHERE var = 'forditottszerviz' and gep_id = -1";
                            using (MySqlCommand cmdszer = new MySqlCommand(hiba, conn))
                            {
                                using (MySqlDataReader rdrszer = cmdszer.ExecuteReader())
                                {
                                    while (rdrszer.Read())
                                    {
                                        revisionvendor = Convert.ToDouble(rdrszer["value"].ToString().Replace(",", "."));
                                    }
                                }
                            }
                            // The service fee is read only when auto_szerviz is 1 for this
                            // machine. Otherwise szervizdij stays 0, and neither the fee audit row
                            // nor the price reduction happens.
                            int szerviz = 0;
                            hiba = "SELECT IFNULL(value,0) as value FROM settings WHERE var = 'auto_szerviz' and gep_id = @gepid";
                            using (MySqlCommand cmdszer2 = new MySqlCommand(hiba, conn))
                            {
                                cmdszer2.Parameters.AddWithValue("@gepid", rendelesfelutes.gepid);
                                using (MySqlDataReader rdrszer2 = cmdszer2.ExecuteReader())
                                {
                                    while (rdrszer2.Read())
                                    {
                                        szerviz = Convert.ToInt32(rdrszer2["value"]);
                                    }
                                }
                            }
                            if (szerviz == 1)
                            {
                                hiba = "SELECT IFNULL(value,0) as value FROM settings WHERE var = 'szervizdij' and gep_id = -1";
                                using (MySqlCommand cmdszer = new MySqlCommand(hiba, conn))
                                {
                                    using (MySqlDataReader rdrszer = cmdszer.ExecuteReader())
                                    {
                                        while (rdrszer.Read())
                                        {
                                            // Both separators are replaced by the current
                                            // culture's decimal separator, so "12.5" and "12,5"
                                            // both parse as 12.5 under either a dot or a comma
                                            // culture. A failed parse leaves szervizdij at 0.
                                            double.TryParse(rdrszer["value"].ToString().Replace(",", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator).Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator), out szervizdij);
                                        }
                                    }
                                }
                            }
                            #region UPDATED_METHOD
                            // New-order branch. It allocates the order id, works out the seat
                            // count and the fee, makes sure the KIOSK address exists, inserts the
                            // asztal_rendeles row and writes the opening audit rows.
                            if (asztalrendelesid == 0)
                            {
                                hiba = "SELECT IFNULL(max(asztalrendelesid), " + ((rendelesfelutes.gepid - 1) * 100000000).ToString() + ") as maxid FROM asztal_rendeles  WHERE asztalrendelesid > " + ((rendelesfelutes.gepid - 1) * 100000000).ToString() + " AND asztalrendelesid < "
                                    + (rendelesfelutes.gepid * 100000000).ToString();
                                using (MySqlCommand cmd100 = new MySqlCommand(hiba, conn))
                                {
                                    using (MySqlDataReader rdr100 = cmd100.ExecuteReader())
                                    {
                                        while (rdr100.Read())
                                        {

                                            // The next order id is the highest id in this
                                            // machine's block plus one. For example, an empty
                                            // table gives 0 + 1 = 1, and a highest id of 57 gives
                                            // 58.
                                            asztalrendelesid = Convert.ToInt64(rdr100["maxid"]) + 1;
                                        }
                                    }
                                }
                                if (asztalrendelesid == 0)
                                {
                                    visszatype.hibauzenet = "Szerver hiba! asztal_rendeles";
                                    visszatype.vanhiba = 1;
                                    if (kiirhat == 1) Program.SelviDor.serverlogs("<=== " + DateTime.Now.ToString() + "\r\n" + visszatype.hibauzenet);
                                    return visszatype;
                                }


                                vendegnum = 0;
                                long? asztalvip = null;
                                // For a real table, the asztal row supplies the default seat count
                                // (szek) and a linked VIP customer. A table flagged nincsszerviz
                                // or szemelyzet sets the fee to 0 for this order.
                                if (rendelesfelutes.asztalid > 0)
                                {
                                    hiba = "select szek, avip_id, IFNULL(nincsszerviz, 0) as nincsszerviz, IFNULL(szemelyzet, 0) as szemelyzet FROM asztal LEFT JOIN vip_ugyfel ON ugyfelid = avip_id where asztalid = @asztal_id";

                                    using (MySqlCommand cmd3 = new MySqlCommand(hiba, conn))
                                    {
                                        cmd3.Parameters.AddWithValue("@asztal_id", rendelesfelutes.asztalid);
                                        using (MySqlDataReader rdr3 = cmd3.ExecuteReader())
                                        {
                                            while (rdr3.Read())
                                            {
                                                vendegnum = Convert.ToInt32(rdr3["szek"]);
                                                if (!DBNull.Value.Equals(rdr3["avip_id"]))
                                                {
                                                    asztalvip = Convert.ToInt64(rdr3["avip_id"]);
                                                }
                                                if (rdr3["nincsszerviz"].ToString() == "1")
                                                {
                                                    szervizdij = 0;
                                                }
                                                if (rdr3["szemelyzet"].ToString() == "1")
                                                {
                                                    szervizdij = 0;
                                                }
                                            }
                                        }
                                    }
                                }
                                try
                                {
                                    // A seat count sent with the order replaces the table's szek.
                                    // The try keeps a failing conversion from aborting the order;
                                    // vendegnum then keeps its previous value.
                                    if (rendelesfelutes.szekszam != null) vendegnum = (int)rendelesfelutes.szekszam;
                                }
                                catch (Exception ex)
                                {
                                    Program.SelviDor.hiba(ex.Message + " " + ex.StackTrace, 1);
                                }

                                // The seat count is finally raised to the highest seat number used
                                // by any item. For example, szek 4 with items on seats 2 and 6
                                // gives 6.
                                for (int ii = 0; ii < rendelesfelutes.rendelesek.Count; ii++)
                                {
                                    if (rendelesfelutes.rendelesek[ii].vendeg > vendegnum) { vendegnum = rendelesfelutes.rendelesek[ii].vendeg; }
                                }

                                #region hazhoz
                                // Finds the address id of the customer named 'KIOSK' with no city
                                // and neither row invalidated. It becomes the order's
                                // hazhozcim_id. If several match, LIMIT 1 keeps one.
                                long alaphazhoz = 0;
                                hiba = @"SELECT * FROM hazhoz_ugyfel
                        JOIN hazhoz_cimek ON ugyfelid = ugyfel_id
                        WHERE invalid IS NULL AND cinvalid IS NULL AND nev = 'KIOSK' AND varos IS NULL AND cimekid IS NOT null" +
     " LIMIT 1";
                                using (MySqlCommand cmd3 = new MySqlCommand(hiba, conn))
                                {
                                    cmd3.Parameters.AddWithValue("@gepid", rendelesfelutes.gepid);
                                    using (MySqlDataReader rdr3 = cmd3.ExecuteReader())
                                    {
                                        while (rdr3.Read())
                                        {
                                            Int64.TryParse(rdr3["cimekid"].ToString(), out alaphazhoz);

                                        }
                                    }
                                }
                                // If there is no KIOSK address yet, a customer row and an address
                                // row are created with the next ids in this machine's blocks. For
                                // example, a highest ugyfelid of 41 and a highest cimekid of 77
                                // give customer 42 and address 78, and 78 is then used for this
                                // order.
                                if (alaphazhoz == 0)
                                {
                                    long cli = (rendelesfelutes.gepid - 1) * 100000000;

                                    hiba = "SELECT IFNULL(max(ugyfelid), " + ((rendelesfelutes.gepid - 1) * 100000000).ToString() + ") FROM hazhoz_ugyfel WHERE ugyfelid > " + ((rendelesfelutes.gepid - 1) * 100000000).ToString() + " AND ugyfelid < " + (rendelesfelutes.gepid * 100000000).ToString();
                                    using (MySqlCommand cmd3 = new MySqlCommand(hiba, conn))
                                    {
                                        cli = (long)cmd3.ExecuteScalar();
                                    }



                                    long cim = (rendelesfelutes.gepid - 1) * 100000000;

                                    hiba = "SELECT IFNULL(max(cimekid), " + ((rendelesfelutes.gepid - 1) * 100000000).ToString() + ") FROM hazhoz_cimek WHERE cimekid > " + ((rendelesfelutes.gepid - 1) * 100000000).ToString() + " AND cimekid < " + (rendelesfelutes.gepid * 100000000).ToString();
                                    using (MySqlCommand cmd3 = new MySqlCommand(hiba, conn))
                                    {
                                        cim = (long)cmd3.ExecuteScalar();
                                    }

                                    cli++;
                                    cim++;
                                    alaphazhoz = cim;

                                    hiba = @"INSERT INTO hazhoz_ugyfel (ugyfelid, nev, leiras) VALUES ('" + cli.ToString() + "', 'KIOSK', 'KIOSK')";
                                    using (MySqlCommand cmd3 = new MySqlCommand(hiba, conn))
                                    {
                                        cmd3.ExecuteNonQuery();
                                    }
                                    hiba = @"INSERT INTO hazhoz_cimek (cimekid, ugyfel_id) VALUES ('" + cim.ToString() + "', '" + cli.ToString() + "')";
                                    using (MySqlCommand cmd3 = new MySqlCommand(hiba, conn))
                                    {
                                        cmd3.ExecuteNonQuery();
                                    }

                                }
                                #endregion

                                // For a real table whose name was not sent, the name is read from
                                // asztal, passed through ekezetconvert and Base64-encoded. This
                                // gives it the same form as a name that arrives with the order,
                                // which later code decodes.
                                if (rendelesfelutes.asztalid > 0 && rendelesfelutes.asztalnev == null)
                                {
                                    hiba = "SELECT nev FROM asztal WHERE asztalid = @asztalid";
                                    using (MySqlCommand cmd3 = new MySqlCommand(hiba, conn))
                                    {
                                        cmd3.Parameters.AddWithValue("@asztalid", rendelesfelutes.asztalid);
                                        using (MySqlDataReader rdr3 = cmd3.ExecuteReader())
                                        {
                                            while (rdr3.Read())
                                            {
                                                rendelesfelutes.asztalnev = printing.Base64EncodeUTF8(printing.ekezetconvert(rdr3["nev"].ToString()));
                                            }
                                        }
                                    }
                                }
                                // An empty string rather than null is passed to Base64DecodeUTF8
                                // further down.
                                if (rendelesfelutes.asztalnev == null) rendelesfelutes.asztalnev = "";

                                // The order id is spliced into the SQL as a number, and every
                                // other value is bound as a parameter. Statuses start as NULL, so
                                // the order counts as open for the next lookup.
                                hiba = @"INSERT INTO asztal_rendeles (asztal_rendeles_megjegyzes, hazhozfutar_id, hazhoz_tipus, elonyugta_penznem, kiosk_uuid, hazhozcim_id, invoiced, asztalrendelesid, szekszam, asztal_id, kezdoido, gep_id,
                                        munkanap_id, rendeles_user_id, virt_nev, helyszin_id, szervizdij, vip_id, status, hazhoznemvoltmeg, hazhoz_szamlacim, kiosk_adatok, kiosk_fizetve, kiosk_terminal)" +
                                        @"VALUES 
                                        ( @asztal_rendeles_megjegyzes, @hazhozfutar_id, @hazhoz_tipus, @elonyugta_penznem, @kiosk_uuid, @hazhozcim_id, @invoiced, " + asztalrendelesid.ToString() + ", @szekszam, @asztal_id, " +
                                        @" @kezdoido, @gepid, @munkanap_id, @userid, @virt_nev, @helyszin_id , @szervizdij, @vip_id, @status, @hazhoznemvoltmeg, @hazhoz_szamlacim, @kiosk_adatok, @kiosk_fizetve, @kiosk_terminal)";

                                using (MySqlCommand cmd100 = new MySqlCommand(hiba, conn))
                                {
                                    string megjegyzes = "";
                                    // A missing payment code counts as 0. The codes 0 to 3 each
                                    // add one fixed label to the remark, and any other code adds
                                    // none.
                                    if (rendelesfelutes.fizetve == null)
                                    {
                                        rendelesfelutes.fizetve = 0;
                                    }
                                    cmd100.Parameters.AddWithValue("@kiosk_fizetve", rendelesfelutes.fizetve);

                                    if (rendelesfelutes.fizetve == 0)
                                    {
                                        if (megjegyzes != "") { megjegyzes += " "; }
                                        megjegyzes = megjegyzes + "NINCS FIZETVE!";
                                    }
                                    if (rendelesfelutes.fizetve == 1)
                                    {
                                        if (megjegyzes != "") { megjegyzes += " "; }
                                        megjegyzes = megjegyzes + "FIZETVE! Készpénz";
                                    }
                                    if (rendelesfelutes.fizetve == 2)
                                    {
                                        if (megjegyzes != "") { megjegyzes += " "; }
                                        megjegyzes = megjegyzes + "FIZETVE! Bankkártya";
                                    }
                                    if (rendelesfelutes.fizetve == 3)
                                    {
                                        if (megjegyzes != "") { megjegyzes += " "; }
                                        megjegyzes = megjegyzes + "FIZETVE! SZÉP kártya";
                                    }
                                    // The customer comment follows the payment label, separated by
                                    // a space. For example, fizetve 2 with the comment "no onion"
                                    // gives the Bankkártya label followed by " no onion".
                                    if (rendelesfelutes.comment != null)
                                    {
                                        if (megjegyzes != "") { megjegyzes += " "; }
                                        megjegyzes = megjegyzes + rendelesfelutes.comment;
                                    }
                                    cmd100.Parameters.AddWithValue("@asztal_rendeles_megjegyzes", printing.ekezetconvert_vissza(megjegyzes));


                                    if (rendelesfelutes.orderIdentifier == null) rendelesfelutes.orderIdentifier = "";
                                    if (rendelesfelutes.deviceName == null) rendelesfelutes.deviceName = "";
                                    if (rendelesfelutes.orderNumber == null) rendelesfelutes.orderNumber = "";

                                    string kioskadatok = "";
                                    // The three kiosk fields are kept on one line each, with empty
                                    // ones still taking a line. For example, orderNumber "12",
                                    // identifier "" and device "K1" give "12\n\nK1". If all three
                                    // are empty, the column is NULL.
                                    if (rendelesfelutes.orderNumber != "" || rendelesfelutes.orderIdentifier != "" || rendelesfelutes.deviceName != "")
                                    {
                                        kioskadatok = rendelesfelutes.orderNumber + "\n" + rendelesfelutes.orderIdentifier + "\n" + rendelesfelutes.deviceName;
                                    }
                                    if (kioskadatok == "")
                                    {
                                        cmd100.Parameters.AddWithValue("@kiosk_adatok", DBNull.Value);
                                    }
                                    else
                                    {
                                        cmd100.Parameters.AddWithValue("@kiosk_adatok", printing.ekezetconvert_vissza(kioskadatok));
                                    }
                                    if (rendelesfelutes.deviceName == "")
                                    {
                                        cmd100.Parameters.AddWithValue("@kiosk_terminal", DBNull.Value);
                                    }
                                    else
                                    {
                                        cmd100.Parameters.AddWithValue("@kiosk_terminal", printing.ekezetconvert_vissza(rendelesfelutes.deviceName));
                                    }
                                    if (rendelesfelutes.uuid == null || rendelesfelutes.uuid == "")
                                    {
                                        cmd100.Parameters.AddWithValue("@kiosk_uuid", DBNull.Value);
                                    }
                                    else
                                    {
                                        cmd100.Parameters.AddWithValue("@kiosk_uuid", rendelesfelutes.uuid);
                                    }





                                    // A virtual table has no asztal_id and is identified only by
                                    // its decoded name. Any other asztalid, including values below
                                    // -1, is stored as it is.
                                    if (rendelesfelutes.asztalid == -1)
                                    {
                                        cmd100.Parameters.AddWithValue("@asztal_id", DBNull.Value);
                                        cmd100.Parameters.AddWithValue("@virt_nev", printing.ekezetconvert_vissza(printing.Base64DecodeUTF8(rendelesfelutes.asztalnev)));
                                    }
                                    else
                                    {
                                        cmd100.Parameters.AddWithValue("@asztal_id", rendelesfelutes.asztalid);
                                        string virtnev = "";
                                        // A name that fails to decode is logged and stored as
                                        // NULL, and the order still goes ahead.
                                        try
                                        {
                                            virtnev = printing.ekezetconvert_vissza(printing.Base64DecodeUTF8(rendelesfelutes.asztalnev));
                                        }
                                        catch (Exception ex)
                                        {
                                            Program.SelviDor.hiba(ex.Message + ex.StackTrace, 1);
                                        }
                                        if (virtnev != "")
                                        {
                                            cmd100.Parameters.AddWithValue("@virt_nev", virtnev);
                                        }
                                        else
                                        {
                                            cmd100.Parameters.AddWithValue("@virt_nev", DBNull.Value);
                                        }

                                    }
                                    if (!asztalvip.HasValue)
                                    {
                                        cmd100.Parameters.AddWithValue("@vip_id", DBNull.Value);
                                    }
                                    else
                                    {
                                        cmd100.Parameters.AddWithValue("@vip_id", asztalvip.Value);
                                    }

                                    // The payment code is mapped to the stored method: 1 gives 0,
                                    // 2 gives 1, 3 gives the configured kioszkid, and anything
                                    // else gives NULL.
                                    if (rendelesfelutes.fizetve == 1)
                                    {
                                        cmd100.Parameters.AddWithValue("@elonyugta_penznem", 0);
                                    }
                                    else if (rendelesfelutes.fizetve == 2)
                                    {
                                        cmd100.Parameters.AddWithValue("@elonyugta_penznem", 1);
                                    }
                                    else if (rendelesfelutes.fizetve == 3)
                                    {
                                        cmd100.Parameters.AddWithValue("@elonyugta_penznem", kioszkid);
                                    }
                                    else
                                    {
                                        cmd100.Parameters.AddWithValue("@elonyugta_penznem", DBNull.Value);
                                    }


                                    cmd100.Parameters.AddWithValue("@hazhozfutar_id", -1);
                                    if (szamlacim == null || szamlacim == "")
                                    {
                                        cmd100.Parameters.AddWithValue("@hazhoz_szamlacim", DBNull.Value);
                                    }
                                    else
                                    {
                                        cmd100.Parameters.AddWithValue("@hazhoz_szamlacim", szamlacim);
                                    }

                                    // kioszk 1 marks the order type as 10, and every other value
                                    // gives 11.
                                    if (rendelesfelutes.kioszk == 1)
                                    {
                                        cmd100.Parameters.AddWithValue("@hazhoz_tipus", 10);
                                    }
                                    else
                                    {
                                        cmd100.Parameters.AddWithValue("@hazhoz_tipus", 11);
                                    }

                                    // Only asztalid values below -1 set this flag. These are the
                                    // same orders that skipped the open-order lookup above.
                                    if (rendelesfelutes.asztalid < -1)
                                    {
                                        cmd100.Parameters.AddWithValue("@hazhoznemvoltmeg", 1);
                                    }
                                    else
                                    {
                                        cmd100.Parameters.AddWithValue("@hazhoznemvoltmeg", DBNull.Value);
                                    }

                                    cmd100.Parameters.AddWithValue("@invoiced", rendelesfelutes.invoiced);
                                    cmd100.Parameters.AddWithValue("@szekszam", vendegnum);
                                    cmd100.Parameters.AddWithValue("@kezdoido", System.DateTime.Now);
                                    cmd100.Parameters.AddWithValue("@gepid", rendelesfelutes.gepid);
                                    cmd100.Parameters.AddWithValue("@munkanap_id", munkanapid);
                                    cmd100.Parameters.AddWithValue("@userid", rendelesfelutes.userid);
                                    cmd100.Parameters.AddWithValue("@szervizdij", szervizdij);
                                    cmd100.Parameters.AddWithValue("@helyszin_id", rendelesfelutes.helyszinid);
                                    cmd100.Parameters.AddWithValue("@status", DBNull.Value);
                                    // alaphazhoz has been set by the lookup or by the insert
                                    // above. If it is still 0, the address column is NULL.
                                    if (alaphazhoz == 0)
                                    {
                                        cmd100.Parameters.AddWithValue("@hazhozcim_id", DBNull.Value);
                                    }
                                    else
                                    {
                                        cmd100.Parameters.AddWithValue("@hazhozcim_id", alaphazhoz);

                                    }
                                    cmd100.ExecuteNonQuery();
                                }
                                // Opening audit row for the new order. A virtual table is logged
                                // with a null table id here, unlike the item rows further down,
                                // which use 0.
                                fruitlogtype ujfruitlog = new fruitlogtype();
                                ujfruitlog.tipus = logtipusok.nyitas;
                                ujfruitlog.hivatkozas_id = asztalrendelesid;
                                ujfruitlog.asztal_rendeles_id = (Int64)asztalrendelesid;
                                ujfruitlog.user_id = rendelesfelutes.userid;
                                ujfruitlog.helyszin_id = rendelesfelutes.helyszinid;
                                ujfruitlog.munkanap_id = (Int64)munkanapid;
                                ujfruitlog.gep_id = rendelesfelutes.gepid;
                                ujfruitlog.datum = System.DateTime.Now;
                                if (rendelesfelutes.asztalid == -1)
                                {
                                    ujfruitlog.asztal_id = null;
                                }
                                else
                                {
                                    ujfruitlog.asztal_id = (Int64)rendelesfelutes.asztalid;
                                }
                                // lastid4 is incremented before every audit insert, so the ids
                                // continue the block. For example, a highest fruitlogid of 300
                                // gives 301 for the opening row and 302 for the fee row.
                                lastid4++;

                                fizetes.fruigloginsert(ujfruitlog, sqlTransaction, lastid4);

                                // A separate audit row records the fee percentage when one
                                // applies. field1 holds szervizdij.ToString(), which follows the
                                // current culture, so 12.5 may appear as "12,5".
                                if (szervizdij != 0)
                                {
                                    #region FRUITLOG_4
                                    ujfruitlog = new fruitlogtype();
                                    ujfruitlog.asztal_rendeles_id = (Int64)asztalrendelesid;
                                    ujfruitlog.user_id = rendelesfelutes.userid;
                                    ujfruitlog.helyszin_id = rendelesfelutes.helyszinid;
                                    ujfruitlog.munkanap_id = (Int64)munkanapid;
                                    ujfruitlog.gep_id = rendelesfelutes.gepid;
                                    ujfruitlog.datum = System.DateTime.Now;
                                    ujfruitlog.tipus = logtipusok.szerviz;
                                    ujfruitlog.hivatkozas_id = asztalrendelesid;
                                    if (rendelesfelutes.asztalid == -1)
                                    {
                                        ujfruitlog.asztal_id = null;
                                    }
                                    else
                                    {
                                        ujfruitlog.asztal_id = (Int64)rendelesfelutes.asztalid;
                                    }
                                    ujfruitlog.field1 = szervizdij.ToString();
                                    lastid4++;

                                    fizetes.fruigloginsert(ujfruitlog, sqlTransaction, lastid4);
                                    #endregion
                                }
                            }
                            else
                            {
                                // Existing-order branch. Only the name and the seat count are
                                // brought up to date; the order row itself and its fee are left
                                // unchanged.
                                if (rendelesfelutes.asztalid > 0 && rendelesfelutes.asztalnev == null)
                                {
                                    hiba = "SELECT nev FROM asztal WHERE asztalid = @asztalid";
                                    using (MySqlCommand cmd3 = new MySqlCommand(hiba, conn))
                                    {
                                        cmd3.Parameters.AddWithValue("@asztalid", rendelesfelutes.asztalid);
                                        using (MySqlDataReader rdr3 = cmd3.ExecuteReader())
                                        {
                                            while (rdr3.Read())
                                            {
                                                rendelesfelutes.asztalnev = printing.Base64EncodeUTF8(printing.ekezetconvert(rdr3["nev"].ToString()));
                                            }
                                        }
                                    }
                                }
                                if (rendelesfelutes.asztalnev == null) rendelesfelutes.asztalnev = "";
                                // The stored seat count is raised only when an item uses a higher
                                // seat. For example, a stored 3 with items on seats 2 and 5 is
                                // updated to 5, while items on seats 1 and 2 leave it at 3.
                                int voltujvend = 0;
                                for (int ii = 0; ii < rendelesfelutes.rendelesek.Count; ii++)
                                {
                                    if (rendelesfelutes.rendelesek[ii].vendeg > maxvendeg)
                                    {
                                        maxvendeg = rendelesfelutes.rendelesek[ii].vendeg;
                                        voltujvend = 1;
                                    }
                                }

                                if (voltujvend == 1)
                                {
                                    // modo = -1 is set together with the new seat count.
                                    hiba = "UPDATE asztal_rendeles SET modo = -1,szekszam =  '" + maxvendeg.ToString() + "' WHERE asztalrendelesid =  '" + asztalrendelesid.ToString() + "'";
                                    using (MySqlCommand cmd4 = new MySqlCommand(hiba, conn))
                                    {
                                        cmd4.ExecuteNonQuery();
                                    }
                                }
                            }

                            #endregion UPDATED_METHOD

                            // logfile1 collects the comma-separated rendeles ids created below. It
                            // is passed to konyhanyomtato after the commit, so only this order's
                            // new items are printed.
                            logfile1 = "";
                            #endregion UPDATED_METHOD

                            // Builds the transaction-number prefix from two registry values under
                            // HKLM\Software. Any failure, such as a missing key, a non-numeric
                            // value or no write access for the keys opened writable, leaves the
                            // prefix empty, and the number is then just the order id.
                            string tranzakcioelotag = "";
                            try
                            {
                                string dbszam;
                                int etterem;
                                using (RegistryKey software = Registry.LocalMachine.OpenSubKey("Software", true))
                                using (RegistryKey regkulcs = software.OpenSubKey("FruitSync", true))
                                {
                                    dbszam = ((string)regkulcs.GetValue("DBname")).Replace("fruit_", "");
                                    etterem = int.Parse((string)regkulcs.GetValue("Etterem"));
                                }
                                // The database number goes to 4 hex digits and Etterem to 3. For
                                // example, a database number 26 and Etterem "5" give "001A" +
                                // "005" = "001A005", and order 58 then gets "001A00558".
                                string dbhex = Convert.ToInt32(dbszam).ToString("X");
                                while (dbhex.Length < 4) { dbhex = "0" + dbhex; }
                                string etteremhex = etterem.ToString("X");
                                while (etteremhex.Length < 3) { etteremhex = "0" + etteremhex; }
                                tranzakcioelotag = dbhex + etteremhex;
                            }
                            catch (Exception)
                            {
                            }
                            string tranzakcioszam = tranzakcioelotag + asztalrendelesid.ToString();
                            Program.SelviDor.idoszakosfeltolt(conn);

                            long rendelesekvissza = 0;
                            long lastid2 = 0;

                            // Item and modifier ids continue from the highest ids in this
                            // machine's blocks, in the same way as the order and audit ids above.
                            hiba = "SELECT IFNULL(max(rendelesid), " + ((rendelesfelutes.gepid - 1) * 100000000).ToString() + ") as maxid FROM rendeles  WHERE rendelesid > " + ((rendelesfelutes.gepid - 1) * 100000000).ToString() + " AND rendelesid < " + (rendelesfelutes.gepid * 100000000).ToString();
                            using (MySqlCommand cmd11 = new MySqlCommand(hiba, conn))
                            {
                                using (MySqlDataReader rdr11 = cmd11.ExecuteReader())
                                {
                                    while (rdr11.Read())
                                    {
                                        rendelesekvissza = Convert.ToInt64(rdr11["maxid"]);
                                    }
                                }
                            }

                            hiba = "SELECT IFNULL(max(rendelesmodositokid), " + ((rendelesfelutes.gepid - 1) * 100000000).ToString() + ") as maxid FROM rendeles_modositok  WHERE rendelesmodositokid > " + ((rendelesfelutes.gepid - 1) * 100000000).ToString() + " AND rendelesmodositokid < " + (rendelesfelutes.gepid * 100000000).ToString();
                            using (MySqlCommand cmd12 = new MySqlCommand(hiba, conn))
                            {
                                using (MySqlDataReader rdr12 = cmd12.ExecuteReader())
                                {
                                    while (rdr12.Read())
                                    {
                                        lastid2 = Convert.ToInt64(rdr12["maxid"]);
                                    }
                                }
                            }
                            // Tracks the current run of menu items. A run shares the menu_id of
                            // its first item so that the items can be grouped later.
                            int? aktivmenu = null;
                            long? aktivmenuid = null;

                            for (int i = 0; i < rendelesfelutes.rendelesek.Count; i++)
                            {
                                double addmodcsop = 0;
                                string extraformid = "";
                                string extraformszoveg = "";
                                // Modifiers are flattened once per unit. For example, modifier 7
                                // in group 3 with darab 2 and felar 100, plus modifier 9 with no
                                // group and felar 50, give ids "7,7,9", groups "3,3," and a
                                // surcharge of 250. A null group still adds its comma, so the two
                                // lists stay position-aligned.
                                for (int ii = 0; ii < rendelesfelutes.rendelesek[i].modositok.Count; ii++)
                                {
                                    for (int iii = 0; iii < rendelesfelutes.rendelesek[i].modositok[ii].darab; iii++)
                                    {
                                        if (extraformid != "")
                                        {
                                            extraformid = extraformid + ",";
                                            extraformszoveg = extraformszoveg + ",";
                                        }
                                        extraformid = extraformid + (rendelesfelutes.rendelesek[i].modositok[ii].modositoid).ToString();
                                        if (rendelesfelutes.rendelesek[i].modositok[ii].modcsoportid != null)
                                        {
                                            extraformszoveg = extraformszoveg + (rendelesfelutes.rendelesek[i].modositok[ii].modcsoportid).ToString();
                                        }
                                        addmodcsop = addmodcsop + rendelesfelutes.rendelesek[i].modositok[ii].felar;

                                    }
                                }
                                termefeltype akttermekfelt = rendelesfelutes.rendelesek[i];







                                // The main item takes the next id. This id is also what the linked
                                // item's rkapcsid, the modifier rows and the audit row refer to.
                                rendelesekvissza++;
                                long fotetelid = rendelesekvissza;
                                if (logfile1 != "") { logfile1 = logfile1 + ","; }
                                logfile1 = logfile1 + (rendelesekvissza.ToString());
                                long termekid = -1;


                                string termeknev = ""; double afaszaz = 0; double termekar = 0;
                                long alkat = 0;
                                long fokat = 0;
                                int fszer = 0, frepo = 0;
                                long? termekkiszkapcs = null;

                                // Looks up name, product id, tax rate, price and categories for
                                // the packaging id. Items marked elvitel use eafa_ertek when it is
                                // set. The price column is chosen by location, so helyszinid 16
                                // reads pult_ar_16. If no row is found, termekid stays -1 and the
                                // item adds no rows, although its id was already counted and added
                                // to logfile1.
                                if (akttermekfelt.elvitel == null)
                                {
                                    hiba = "select nev, termekid, IFNULL(afa_ertek, 0) as afa_ertek, IFNULL(pult_ar_" + rendelesfelutes.helyszinid + ",0) as ar, IFNULL(k.kategoriaid, 0) as alkat, IFNULL(k2.kategoriaid, 0) as fokat, IFNULL(termekszerviz, 0) as termekszerviz, IFNULL(repohar, 0) as repohar, termekkiszkapcs" +
                                        " from termek " +
                                        " left JOIN kategoria k ON k.kategoriaid = szulo " +
                                        " left JOIN kategoria k2 ON k2.kategoriaid = k.kategoriaszulo " +
                                        " join termek_kiszereles ON termek_id = termekid" +
                                        " join afa on termek.afa_id = afaid" +
                                        " where termekkiszerelesid = '" + akttermekfelt.termekkiszerelesid + "'";
                                }
                                else
                                {
                                    hiba = "select nev, termekid, IFNULL(IFNULL(eafa_ertek, afa_ertek), 0) as afa_ertek, IFNULL(pult_ar_" + rendelesfelutes.helyszinid + ",0) as ar, IFNULL(k.kategoriaid, 0) as alkat, IFNULL(k2.kategoriaid, 0) as fokat, IFNULL(termekszerviz, 0) as termekszerviz, IFNULL(repohar, 0) as repohar, termekkiszkapcs " +
                                        " from termek " +
                                        " left JOIN kategoria k ON k.kategoriaid = szulo " +
                                        " left JOIN kategoria k2 ON k2.kategoriaid = k.kategoriaszulo " +
                                        " join termek_kiszereles ON termek_id = termekid" +
                                        " join afa on termek.afa_id = afaid" +
                                        " where termekkiszerelesid = '" + akttermekfelt.termekkiszerelesid + "'";
                                }
                                using (MySqlCommand cmd3 = new MySqlCommand(hiba, conn))
                                {
                                    cmd3.Parameters.AddWithValue("@gepid", rendelesfelutes.gepid);
                                    using (MySqlDataReader rdr3 = cmd3.ExecuteReader())
                                    {
                                        while (rdr3.Read())
                                        {
                                            if (!DBNull.Value.Equals(rdr3["termekkiszkapcs"]))
                                            {
                                                termekkiszkapcs = Convert.ToInt64(rdr3["termekkiszkapcs"].ToString());
                                            }
                                            termeknev = rdr3["nev"].ToString();
                                            termekid = Convert.ToInt64(rdr3["termekid"]);
                                            afaszaz = Convert.ToDouble(rdr3["afa_ertek"]);
                                            termekar = Convert.ToDouble(rdr3["ar"]);
                                            alkat = Convert.ToInt64(rdr3["alkat"]);
                                            fokat = Convert.ToInt64(rdr3["fokat"]);
                                            fszer = Convert.ToInt32(rdr3["termekszerviz"]);
                                            frepo = Convert.ToInt32(rdr3["repohar"]);
                                        }
                                    }
                                }






                                // Turns the current hour into a 1-based position in the termekora
                                // string for the SQL SUBSTR checks. For example, 00:xx gives "00",
                                // then "0", then 1, and 14:xx gives 15. Only products whose
                                // character at that position is '1' are available now.
                                DateTime now = DateTime.Now;
                                string ora = now.ToString("HH");
                                if (ora.Substring(0, 1) == "0") { ora = ora.Substring(1, 1); }
                                int orasz = Convert.ToInt32(ora) + 1;
                                ora = orasz.ToString();

                                double pult_ar = 0;
                                if (termekkiszkapcs != null)
                                {
                                    hiba = @"SELECT IF(kategoriaszulo = 0, kategoriaid, kategoriaszulo) as fokat,  IFNULL(termek.kapkedvez, 1) AS kapkedvez, szulo, afaid, termekszerviz, kiszerelesnev, repohar, nev, termekid, IFNULL(drs, 0) as drs, 
                                    IFNULL(pult_ar_" + rendelesfelutes.helyszinid + @", 0) as pult_ar, afa_ertek, IFNULL(eafa_ertek, afa_ertek) as eafa_ertek
                                        FROM termek
                                        JOIN afa ON afa_id = afaid
                                        JOIN termek_kiszereles ON termek_id = termekid AND kisz_valid IS null
                                        JOIN kiszereles ON kiszereles_id = kiszerelesid
                                        JOIN kategoria ON szulo = kategoriaid
                                        WHERE inaktiv IS NULL AND SUBSTR(termekora, " + ora + @", 1) = '1' AND termekkiszerelesid = " + termekkiszkapcs.ToString();
                                    using (MySqlCommand cmd3 = new MySqlCommand(hiba, conn))
                                    {
                                        cmd3.Parameters.AddWithValue("@gepid", rendelesfelutes.gepid);
                                        using (MySqlDataReader rdr3 = cmd3.ExecuteReader())
                                        {
                                            while (rdr3.Read())
                                            {
                                                pult_ar = Convert.ToDouble(rdr3["pult_ar"].ToString());
                                            }
                                        }
                                    }
                                }

                                // A time-based special price comes from
                                // Program.SelviDor.idoszakos_ar, but a price sent with the item
                                // takes priority. A null result is stored as NULL.
                                double? idoszakos_ar = Program.SelviDor.idoszakos_ar(termekar, akttermekfelt.termekkiszerelesid, termekid, alkat, fokat);
                                if (akttermekfelt.idoszakos_ar != null)
                                {
                                    idoszakos_ar = akttermekfelt.idoszakos_ar;
                                }

                                // Consecutive items with the same menu_id share the id of the
                                // first item in the run, and an item without a menu ends the run.
                                // For example, items A(5), B(5), C(none), D(5) with ids 101 to 104
                                // get menu_id 101, 101, NULL and 104.
                                if (akttermekfelt.menu_id == null)
                                {
                                    aktivmenu = null;
                                    aktivmenuid = null;
                                }
                                else
                                {
                                    if (aktivmenu == null || akttermekfelt.menu_id != aktivmenu)
                                    {
                                        aktivmenu = akttermekfelt.menu_id;
                                        aktivmenuid = rendelesekvissza;
                                    }
                                }

                                if (termekid != -1)
                                {
                                    hiba = @" INSERT INTO rendeles (rend_user_id, termek_nev, rendelesid, asztal_rendeles_id, termek_id, termek_db, termek_ar, szek_id, rendelesido , ter_ki_id , gep_id, user_id, idoszakos_ar, rpult_id, kor_szam, modositok, modosito_osszeg, tar_start, tar_ido, 
                        r_tarifa, rafaertek, extra_modos, elvitel, menu_id, rtermekszerviz, rrepohar) VALUES 
                        (@userid, " +
                                    "@termeknev , " + rendelesekvissza.ToString() + ", " +
                                    asztalrendelesid.ToString() + ", " +
                                    "@termekid, " +
                                    "@termek_db, @termek_ar, " +
                                    "@szek_id, " +
                                    "@rendelesido , " +
                                    "@ter_ki_id , " +
                                    "@gepid, " +
                                    "@userid, @idoszakos_ar, @helyszin_id, @kor_szam, @modositok, @modosito_osszeg, @tar_start, @tar_ido, " +
                                    "@r_tarifa, @afa_ertek, @extra_modos, @elvitel, @menu_id, @rtermekszerviz, @rrepohar)";
                                    hiba = hiba.Replace("''", "null");
                                    using (MySqlCommand cmd200 = new MySqlCommand(hiba, conn))
                                    {
                                        cmd200.Parameters.AddWithValue("@userid", rendelesfelutes.userid);
                                        cmd200.Parameters.AddWithValue("@termeknev", termeknev);
                                        cmd200.Parameters.AddWithValue("@termekid", termekid);
                                        cmd200.Parameters.AddWithValue("@termek_db", akttermekfelt.darab);
                                        // With a service fee, the stored price has the fee taken
                                        // out. For example, 1120 with a 12% fee is stored as 1120
                                        // / 1.12 = 1000. Mode 1 does this for every item, and mode
                                        // 2 only for items not marked elvitel.
                                        if (revisionvendor == 1 && szervizdij > 0)
                                        {
                                            cmd200.Parameters.AddWithValue("@termek_ar", termekar / (1 + (szervizdij / 100)));
                                        }
                                        else if (revisionvendor == 2 && szervizdij > 0 && akttermekfelt.elvitel == null)
                                        {
                                            cmd200.Parameters.AddWithValue("@termek_ar", termekar / (1 + (szervizdij / 100)));
                                        }
                                        else
                                        {
                                            cmd200.Parameters.AddWithValue("@termek_ar", termekar);
                                        }
                                        cmd200.Parameters.AddWithValue("@szek_id", akttermekfelt.vendeg);
                                        cmd200.Parameters.AddWithValue("@rendelesido", DateTime.Now);
                                        cmd200.Parameters.AddWithValue("@ter_ki_id", akttermekfelt.termekkiszerelesid);
                                        cmd200.Parameters.AddWithValue("@gepid", rendelesfelutes.gepid);
                                        cmd200.Parameters.AddWithValue("@helyszin_id", rendelesfelutes.helyszinid);
                                        cmd200.Parameters.AddWithValue("@kor_szam", akttermekfelt.kor);
                                        cmd200.Parameters.AddWithValue("@afa_ertek", afaszaz);
                                        if (aktivmenuid == null)
                                        {
                                            cmd200.Parameters.AddWithValue("@menu_id", DBNull.Value);
                                        }
                                        else
                                        {
                                            cmd200.Parameters.AddWithValue("@menu_id", (long)aktivmenuid);
                                        }
                                        if (idoszakos_ar == null)
                                        {
                                            cmd200.Parameters.AddWithValue("@idoszakos_ar", DBNull.Value);
                                            elosztokorevincs = elosztokorevincs + (termekar + addmodcsop) * akttermekfelt.darab;
                                        }
                                        else
                                        {
                                            cmd200.Parameters.AddWithValue("@idoszakos_ar", (double)idoszakos_ar);
                                            elosztokorevincs = elosztokorevincs + ((double)idoszakos_ar + addmodcsop) * akttermekfelt.darab;
                                        }
                                        if (extraformid == "")
                                        {
                                            cmd200.Parameters.AddWithValue("@modositok", DBNull.Value);
                                        }
                                        else
                                        {
                                            // Stored as the id list, a newline, then the group
                                            // list, for example "7,7,9\n3,3,". NULL is stored when
                                            // the item has no modifiers.
                                            cmd200.Parameters.AddWithValue("@modositok", (extraformid + "\n" + extraformszoveg));
                                        }
                                        cmd200.Parameters.AddWithValue("@modosito_osszeg", addmodcsop);
                                        // Quotes are stripped before decoding. If extra_modos is
                                        // null, Replace throws, and the whole order is rolled back
                                        // through the catch at the end.
                                        cmd200.Parameters.AddWithValue("@extra_modos", printing.ekezetconvert_vissza(printing.Base64DecodeUTF8(akttermekfelt.extra_modos.Replace("'", "").Replace("\"", ""))));
                                        cmd200.Parameters.AddWithValue("@tar_start", DBNull.Value);
                                        cmd200.Parameters.AddWithValue("@tar_ido", DBNull.Value);
                                        cmd200.Parameters.AddWithValue("@r_tarifa", DBNull.Value);
                                        if (akttermekfelt.elvitel == null)
                                        {
                                            cmd200.Parameters.AddWithValue("@elvitel", DBNull.Value);
                                        }
                                        else
                                        {
                                            cmd200.Parameters.AddWithValue("@elvitel", 1);
                                        }
                                        cmd200.Parameters.AddWithValue("@rtermekszerviz", fszer);
                                        cmd200.Parameters.AddWithValue("@rrepohar", frepo);



                                        cmd200.ExecuteNonQuery();
                                    }


                                    // One rendeles_modositok row is written per modifier entry,
                                    // with its unit price and count, not one row per unit.
                                    for (int ii = 0; ii < rendelesfelutes.rendelesek[i].modositok.Count; ii++)
                                    {
                                        long lastmodosid = -1;
                                        // Looks for a live row with the same modifier, group and
                                        // item and locks it with FOR UPDATE. In SQL a NULL group
                                        // never matches "= NULL", so a modifier without a group
                                        // always takes the insert path.
                                        hiba = "SELECT rendelesmodositokid FROM rendeles_modositok WHERE modosito_id = @modosito_id AND modcsoportmod_id = @modcsoportmod_id AND rendeles_id =@rendeles_id AND invalid IS NULL FOR UPDATE";
                                        using (MySqlCommand cmd4 = new MySqlCommand(hiba, conn, sqlTransaction))
                                        {
                                            cmd4.Parameters.AddWithValue("@modosito_id", rendelesfelutes.rendelesek[i].modositok[ii].modositoid);
                                            if (rendelesfelutes.rendelesek[i].modositok[ii].modcsoportid == null)
                                            {
                                                cmd4.Parameters.AddWithValue("@modcsoportmod_id", DBNull.Value);
                                            }
                                            else
                                            {
                                                cmd4.Parameters.AddWithValue("@modcsoportmod_id", rendelesfelutes.rendelesek[i].modositok[ii].modcsoportid);
                                            }
                                            cmd4.Parameters.AddWithValue("@rendeles_id", rendelesekvissza);
                                            using (MySqlDataReader rdr4 = cmd4.ExecuteReader())
                                            {
                                                while (rdr4.Read())
                                                {
                                                    lastmodosid = Convert.ToInt64(rdr4["rendelesmodositokid"]);
                                                }
                                            }
                                        }

                                        if (lastmodosid == -1)
                                        {
                                            hiba = @" INSERT INTO rendeles_modositok (rendelesmodositokid, rendeles_id, modosito_id, modcsoportmod_id, mod_ar, mod_darab, asztal_rendeles_id) VALUES (@rendelesmodositokid, @rendeles_id, @modosito_id, @modcsoportmod_id, @mod_ar, @mod_darab, @asztal_rendeles_id)";
                                            using (MySqlCommand cmd5 = new MySqlCommand(hiba, conn, sqlTransaction))
                                            {
                                                // The modifier id is taken from the block counter
                                                // read before the loop, in the same way as the item
                                                // ids.
                                                lastid2++;
                                                cmd5.Parameters.AddWithValue("@rendelesmodositokid", lastid2);
                                                cmd5.Parameters.AddWithValue("@rendeles_id", rendelesekvissza);
                                                cmd5.Parameters.AddWithValue("@asztal_rendeles_id", asztalrendelesid);
                                                cmd5.Parameters.AddWithValue("@modosito_id", rendelesfelutes.rendelesek[i].modositok[ii].modositoid);
                                                if (rendelesfelutes.rendelesek[i].modositok[ii].modcsoportid == null)
                                                {
                                                    cmd5.Parameters.AddWithValue("@modcsoportmod_id", DBNull.Value);
                                                }
                                                else
                                                {
                                                    cmd5.Parameters.AddWithValue("@modcsoportmod_id", rendelesfelutes.rendelesek[i].modositok[ii].modcsoportid);
                                                }
                                                cmd5.Parameters.AddWithValue("@mod_ar", rendelesfelutes.rendelesek[i].modositok[ii].felar);
                                                cmd5.Parameters.AddWithValue("@mod_darab", rendelesfelutes.rendelesek[i].modositok[ii].darab);
                                                cmd5.ExecuteNonQuery();
                                            }
                                        }
                                        else
                                        {
                                            hiba = @" UPDATE rendeles_modositok SET modo = -1, mod_ar=@mod_ar, mod_darab=@mod_darab WHERE rendelesmodositokid = @rendelesmodositokid";
                                            using (MySqlCommand cmd5 = new MySqlCommand(hiba, conn, sqlTransaction))
                                            {
                                                cmd5.Parameters.AddWithValue("@rendelesmodositokid", (long)lastmodosid);
                                                cmd5.Parameters.AddWithValue("@mod_ar", rendelesfelutes.rendelesek[i].modositok[ii].felar);
                                                cmd5.Parameters.AddWithValue("@mod_darab", rendelesfelutes.rendelesek[i].modositok[ii].darab);
                                                cmd5.ExecuteNonQuery();
                                            }
                                        }
                                    }
                                    // A product with termekkiszkapcs names a linked packaging that
                                    // is added as a second item. The value -1 means no link. The
                                    // linked product must be active and available in the current
                                    // hour, otherwise no second row is written.
                                    if (termekkiszkapcs != null)
                                    {
                                        termekkiszkapcsadatoktype kapcsdatok = null;
                                        if (termekkiszkapcs != -1)
                                        {
                                            hiba = @"SELECT IF(kategoriaszulo = 0, kategoriaid, kategoriaszulo) as fokat,  IFNULL(termek.kapkedvez, 1) AS kapkedvez, szulo, afaid, termekszerviz, kiszerelesnev, repohar, nev, termekid, IFNULL(drs, 0) as drs,
    IFNULL(pult_ar_" + rendelesfelutes.helyszinid + @", 0) as pult_ar, afa_ertek, IFNULL(eafa_ertek, afa_ertek) as eafa_ertek 
    FROM termek 
    JOIN afa ON afa_id = afaid 
    JOIN termek_kiszereles ON termek_id = termekid AND kisz_valid IS null 
    JOIN kiszereles ON kiszereles_id = kiszerelesid
    JOIN kategoria ON szulo = kategoriaid
    WHERE inaktiv IS NULL AND SUBSTR(termekora, " + ora + @", 1) = '1' AND termekkiszerelesid = " + termekkiszkapcs.ToString();
                                            using (MySqlCommand cmd3 = new MySqlCommand(hiba, conn))
                                            {
                                                using (MySqlDataReader rdr3 = cmd3.ExecuteReader())
                                                {
                                                    while (rdr3.Read())
                                                    {
                                                        kapcsdatok = new termekkiszkapcsadatoktype();
                                                        kapcsdatok.nev = rdr3["nev"].ToString();
                                                        kapcsdatok.kiszerelesnev = rdr3["kiszerelesnev"].ToString();

                                                        kapcsdatok.termekid = Convert.ToInt64(rdr3["termekid"].ToString());
                                                        kapcsdatok.afaid = Convert.ToInt64(rdr3["afaid"].ToString());
                                                        kapcsdatok.fokat = Convert.ToInt64(rdr3["fokat"].ToString());
                                                        kapcsdatok.szulo = Convert.ToInt64(rdr3["szulo"].ToString());
                                                        kapcsdatok.drs = Convert.ToInt32(rdr3["drs"].ToString());
                                                        kapcsdatok.kapkedvez = Convert.ToInt32(rdr3["kapkedvez"].ToString());
                                                        kapcsdatok.pult_ar = Convert.ToDouble(rdr3["pult_ar"].ToString());
                                                        if (akttermekfelt.elvitel == null)
                                                        {
                                                            // The linked item's tax rate follows the same
                                                            // elvitel rule as the main item's.
                                                            kapcsdatok.afa_ertek = Convert.ToInt32(rdr3["afa_ertek"].ToString());
                                                        }
                                                        else
                                                        {
                                                            kapcsdatok.afa_ertek = Convert.ToInt32(rdr3["eafa_ertek"].ToString());
                                                        }
                                                        // A stored 0 and a NULL both end up as a NULL
                                                        // service flag on the linked item's row.
                                                        if (DBNull.Value.Equals(rdr3["termekszerviz"]))
                                                        {
                                                            kapcsdatok.termekszerviz = null;
                                                        }
                                                        else if (rdr3["termekszerviz"].ToString() == "0")
                                                        {
                                                            kapcsdatok.termekszerviz = null;
                                                        }
                                                        else
                                                        {
                                                            kapcsdatok.termekszerviz = Convert.ToInt32(rdr3["termekszerviz"].ToString());
                                                        }

                                                        if (DBNull.Value.Equals(rdr3["repohar"]))
                                                        {
                                                            kapcsdatok.repohar = null;
                                                        }
                                                        else
                                                        {
                                                            kapcsdatok.repohar = Convert.ToInt32(rdr3["repohar"].ToString());
                                                        }
                                                    }
                                                }
                                            }

                                        }
                                        if (kapcsdatok != null)
                                        {
                                            // The linked item takes the id right after its main
                                            // item, so rendelesekvissza - 1 below points back to
                                            // the main item.
                                            rendelesekvissza++;
                                            if (logfile1 != "") { logfile1 = logfile1 + ","; }
                                            logfile1 = logfile1 + (rendelesekvissza.ToString());

                                            hiba = @" INSERT INTO rendeles (rkapcsid, rdrs, elvitel, rend_user_id, termek_nev, rendelesid, asztal_rendeles_id, termek_id, termek_db, termek_ar, szek_id, rendelesido , ter_ki_id , gep_id, user_id, idoszakos_ar, rpult_id, kor_szam, modositok, modosito_osszeg, tar_start, tar_ido, 
                            r_tarifa, rafaertek, extra_modos, termek_db_modos, rrepohar, rtermekszerviz) VALUES 
                            (@rkapcsid, @rdrs, @elvitel, '" + rendelesfelutes.userid + "', @termeknev , " + rendelesekvissza.ToString() + ", " +
                                                asztalrendelesid.ToString() + ", " +
                                                "@termekid, @termek_db, @termek_ar, @szek_id, NOW() , @ter_ki_id , " +
                                                rendelesfelutes.gepid + ", " + rendelesfelutes.userid + ", @idoszakos_ar, '" + rendelesfelutes.helyszinid + "', @kor_szam, @modositok, @modosito_osszeg, @tar_start, @tar_ido, " +
                                                "@r_tarifa, @afa_ertek , @extra_modos, @termek_db_modos, @rrepohar, @rtermekszerviz)";

                                            hiba = hiba.Replace("''", "null");
                                            using (MySqlCommand cmd200 = new MySqlCommand(hiba, conn, sqlTransaction))
                                            {
                                                cmd200.Parameters.AddWithValue("@termeknev", kapcsdatok.nev);
                                                // rkapcsid ties the linked row to its main item. The
                                                // linked row uses its own counter price and the main
                                                // item's quantity, seat and course, and it has no
                                                // modifiers or special price.
                                                cmd200.Parameters.AddWithValue("@rkapcsid", rendelesekvissza - 1);
                                                cmd200.Parameters.AddWithValue("@szek_id", akttermekfelt.vendeg);
                                                if (kapcsdatok.drs == 0)
                                                {
                                                    cmd200.Parameters.AddWithValue("@rdrs", DBNull.Value);
                                                }
                                                else
                                                {
                                                    cmd200.Parameters.AddWithValue("@rdrs", kapcsdatok.drs);
                                                }
                                                cmd200.Parameters.AddWithValue("@termek_db", akttermekfelt.darab);
                                                cmd200.Parameters.AddWithValue("@termek_db_modos", DBNull.Value);
                                                cmd200.Parameters.AddWithValue("@r_tarifa", DBNull.Value);
                                                cmd200.Parameters.AddWithValue("@tar_ido", DBNull.Value);
                                                cmd200.Parameters.AddWithValue("@tar_start", DBNull.Value);
                                                if (akttermekfelt.elvitel == null)
                                                {
                                                    cmd200.Parameters.AddWithValue("@elvitel", DBNull.Value);
                                                }
                                                else
                                                {
                                                    cmd200.Parameters.AddWithValue("@elvitel", 1);
                                                }
                                                cmd200.Parameters.AddWithValue("@termek_ar", kapcsdatok.pult_ar);
                                                cmd200.Parameters.AddWithValue("@termekid", kapcsdatok.termekid);
                                                cmd200.Parameters.AddWithValue("@ter_ki_id", termekkiszkapcs);
                                                cmd200.Parameters.AddWithValue("@afa_ertek", kapcsdatok.afa_ertek);
                                                cmd200.Parameters.AddWithValue("@kor_szam", akttermekfelt.kor);
                                                cmd200.Parameters.AddWithValue("@extra_modos", DBNull.Value);
                                                cmd200.Parameters.AddWithValue("@modositok", DBNull.Value);
                                                cmd200.Parameters.AddWithValue("@modosito_osszeg", 0);
                                                cmd200.Parameters.AddWithValue("@idoszakos_ar", DBNull.Value);
                                                if (kapcsdatok.termekszerviz == null)
                                                {
                                                    cmd200.Parameters.AddWithValue("@rtermekszerviz", DBNull.Value);
                                                }
                                                else
                                                {
                                                    cmd200.Parameters.AddWithValue("@rtermekszerviz", (int)kapcsdatok.termekszerviz);
                                                }
                                                if (kapcsdatok.repohar == null)
                                                {
                                                    cmd200.Parameters.AddWithValue("@rrepohar", DBNull.Value);
                                                }
                                                else
                                                {
                                                    cmd200.Parameters.AddWithValue("@rrepohar", (int)kapcsdatok.repohar);
                                                }
                                                cmd200.ExecuteNonQuery();
                                            }

                                        }
                                    }
                                    #region FRUITLOG_6
                                    // One audit row per main item. Its reference id is the main
                                    // item's id, also when a linked item was added after it. Here
                                    // a virtual table is logged with table id 0, not null.
                                    fruitlogtype ujfruitlog = new fruitlogtype();
                                    ujfruitlog.hivatkozas_id = fotetelid;
                                    if (rendelesfelutes.asztalid == -1)
                                    {
                                        ujfruitlog.asztal_id = 0;
                                    }
                                    else
                                    {
                                        ujfruitlog.asztal_id = rendelesfelutes.asztalid;
                                    }
                                    ujfruitlog.user_id = rendelesfelutes.userid;
                                    ujfruitlog.tipus = logtipusok.termekfelutes;
                                    ujfruitlog.field1 = asztalrendelesid.ToString();
                                    ujfruitlog.field2 = termeknev;
                                    ujfruitlog.asztal_rendeles_id = asztalrendelesid;
                                    ujfruitlog.helyszin_id = rendelesfelutes.helyszinid;
                                    ujfruitlog.munkanap_id = munkanapid;
                                    ujfruitlog.gep_id = rendelesfelutes.gepid;
                                    ujfruitlog.datum = System.DateTime.Now;
                                    lastid4++;
                                    // The audit id continues from lastid4, so the order's audit
                                    // rows get consecutive ids in the order they were written.
                                    fizetes.fruigloginsert(ujfruitlog, sqlTransaction, lastid4);
                                    #endregion

                                }
                            }

                            // lezarva is set right after the commit so that an exception in the
                            // printing steps below does not try to roll back a committed
                            // transaction.
                            sqlTransaction.Commit();
                            lezarva = 1;
                            int aktkor = -1;
                            int alltomax;
                            alltomax = 1000;
                            string minkorid = "";

                            // aktiv_kor is read after the commit, so the new items are visible to
                            // the course queries that follow.
                            hiba = "SELECT IFNULL(aktiv_kor, -1) as aktiv_kor FROM asztal_rendeles WHERE asztalrendelesid = '" + asztalrendelesid.ToString() + "'";

                            using (MySqlCommand cmd200 = new MySqlCommand(hiba, conn))
                            {
                                using (MySqlDataReader rdr200 = cmd200.ExecuteReader())
                                {
                                    while (rdr200.Read())
                                    {
                                        aktkor = Convert.ToInt32(rdr200["aktiv_kor"]);
                                    }
                                }
                            }

                            // If the order has no active course and none was requested, the lowest
                            // course number of 0 or more among its items becomes active. For
                            // example, items in courses 2 and 3 make course 2 active, and minkorid
                            // lists the ids of the course-2 items.
                            if (aktkor == -1)
                            {
                                if (rendelesfelutes.ujaktivkor == null || rendelesfelutes.ujaktivkor == -1)
                                {
                                    hiba = "SELECT MIN(kor_szam) as minkor FROM rendeles WHERE asztal_rendeles_id = '" + asztalrendelesid.ToString() + "' AND kor_szam > -1";
                                    using (MySqlCommand cmdkor = new MySqlCommand(hiba, conn))
                                    {
                                        using (MySqlDataReader rdrkor = cmdkor.ExecuteReader())
                                        {
                                            while (rdrkor.Read())
                                            {
                                                if (!DBNull.Value.Equals(rdrkor["minkor"]))
                                                {
                                                    alltomax = Convert.ToInt32(rdrkor["minkor"]);
                                                }
                                            }
                                        }
                                    }
                                    hiba = "SELECT rendelesid FROM rendeles WHERE asztal_rendeles_id = '" + asztalrendelesid.ToString() + "' AND kor_szam > -1 AND kor_szam = '" + alltomax.ToString() + "'";
                                    using (MySqlCommand cmdkor = new MySqlCommand(hiba, conn))
                                    {
                                        using (MySqlDataReader rdrkor = cmdkor.ExecuteReader())
                                        {
                                            while (rdrkor.Read())
                                            {
                                                if (minkorid != "")
                                                {
                                                    minkorid = minkorid + ",";
                                                }
                                                minkorid = minkorid + rdrkor["rendelesid"].ToString();

                                            }
                                        }
                                    }
                                }


                            }


                            // alltomax stays 1000 when no item has a course of 0 or more. In that
                            // case, or when no item id was found, aktiv_kor is left NULL.
                            if (aktkor == -1 && alltomax != 1000 && minkorid != "")
                            {

                                hiba = "UPDATE asztal_rendeles SET modo = -1,aktiv_kor =  '" + alltomax.ToString() + "' WHERE asztalrendelesid =  '" + asztalrendelesid.ToString() + "'";
                                using (MySqlCommand cmd4 = new MySqlCommand(hiba, conn))
                                {
                                    cmd4.ExecuteNonQuery();
                                }
                            }
                            // Prints this order's new items, listed in logfile1. The result goes
                            // into visszatype.nyomtatas, which is also passed to the call.
                            visszatype.nyomtatas = printing.konyhanyomtato(asztalrendelesid, logfile1, false, false, printing.Base64DecodeUTF8(rendelesfelutes.asztalnev), false, rendelesfelutes.userid, rendelesfelutes.gepid, rendelesfelutes.asztalid, rendelesfelutes.helyszinid, visszatype, 1);
                            if (rendelesfelutes.ujaktivkor != null)
                            {
                                if (rendelesfelutes.ujaktivkor != -1)
                                {
                                    // aktkor still holds the value read before any automatic
                                    // update, so with no earlier active course, any requested
                                    // course of 0 or more is applied here.
                                    if (rendelesfelutes.ujaktivkor > aktkor)
                                    {
                                        minkorid = "";

                                        hiba = "SELECT rendelesid FROM rendeles WHERE asztal_rendeles_id = '" + asztalrendelesid.ToString() + "' AND kor_szam > -1 AND kor_szam = '" + rendelesfelutes.ujaktivkor.Value + "'";
                                        using (MySqlCommand cmdkor = new MySqlCommand(hiba, conn))
                                        {
                                            using (MySqlDataReader rdrkor = cmdkor.ExecuteReader())
                                            {
                                                while (rdrkor.Read())
                                                {
                                                    if (minkorid != "")
                                                    {
                                                        minkorid = minkorid + ",";
                                                    }
                                                    minkorid = minkorid + rdrkor["rendelesid"].ToString();

                                                }
                                            }
                                        }
                                        // The requested course is set only if the order has items
                                        // in it. printing.minkor is set before the second
                                        // konyhanyomtato call, which receives those items' ids.
                                        if (minkorid != "")
                                        {
                                            hiba = "UPDATE asztal_rendeles SET modo = -1,aktiv_kor =  '" + rendelesfelutes.ujaktivkor + "' WHERE asztalrendelesid =  '" + asztalrendelesid.ToString() + "'";
                                            using (MySqlCommand cmdkor = new MySqlCommand(hiba, conn))
                                            {
                                                cmdkor.ExecuteNonQuery();
                                            }
                                            printing.minkor = (int)rendelesfelutes.ujaktivkor;
                                            printing.konyhanyomtato(asztalrendelesid, minkorid, false, true, printing.Base64DecodeUTF8(rendelesfelutes.asztalnev), false, rendelesfelutes.userid, rendelesfelutes.gepid, rendelesfelutes.asztalid, rendelesfelutes.helyszinid, visszatype, 0);
                                        }

                                    }
                                }

                            }
                            // The returned object carries the transaction number built from the
                            // registry prefix and the order id.
                            visszatype.tranzakcioszam = tranzakcioszam;
                            string ujjson = "";
                            using (System.IO.StringWriter stringWriter = new System.IO.StringWriter())
                            {
                                using (var textWriter = new Newtonsoft.Json.JsonTextWriter(stringWriter))
                                {
                                    textWriter.StringEscapeHandling = StringEscapeHandling.EscapeNonAscii;
                                    var serializer = new Newtonsoft.Json.JsonSerializer();
                                    serializer.Serialize(textWriter, visszatype);
                                    ujjson = stringWriter.ToString();
                                }
                            }
                            if (kiirhat == 1) Program.SelviDor.serverlogs("<=== " + DateTime.Now.ToString() + "\r\n" + ujjson);
                            return visszatype;
                        }
                        catch (Exception ex)
                        {
                            // Errors before the commit undo every write of this order through the
                            // rollback. Errors after the commit, for example in printing, leave
                            // the saved rows in place, but the result still reports vanhiba = 1.
                            Program.SelviDor.hiba(ex.Message + " " + ex.StackTrace, 1);
                            try
                            {
                                if (lezarva == 0) { sqlTransaction.Rollback(); }
                            }
                            catch
                            {
                            }
                            visszatype.vanhiba = 1;
                            visszatype.hibauzenet = ex.Message;
                        }
                    }
                }
                // Reached only after the catch above, so the object returned here carries the
                // error flag and message.
                return visszatype;
            }
            catch (Exception ex)
            {
                Program.SelviDor.hiba(ex.Message + " " + ex.StackTrace, 1);
            }
            // null is returned when the failure happens outside the transaction block, for example
            // in opening the connection or reading the brandappuser setting. The newJobs handler
            // depends on a non-null result.
            return null;
        }
        /// <summary>
        /// Runs every 30 seconds. It reconnects when there is no client, when the client is not
        /// connected, or when no sign of life has come for more than 70 seconds, and it pings after
        /// 50 seconds. Reconnect calls are not awaited, and the running flag stops them from
        /// overlapping a connect already in progress.
        /// </summary>
        private void timer1_Tick(System.Object sender, ElapsedEventArgs e)
        {
            try
            {
                if (client != null)
                {
                    if (!client.Connected)
                    {
                        try
                        {
                            // Teardown mirrors DoClientWebSocket: disconnect and dispose, each
                            // allowed to fail, before the field is cleared and a new connect
                            // starts.
                            client.DisconnectAsync();
                        }
                        catch
                        {

                        }

                        try
                        {
                            client.Dispose();
                        }
                        catch
                        {

                        }
                        client = null;
                        brandapplog("BrandApp disconnected! ");
                        DoClientWebSocket();
                    }
                    else
                    {
                        long aktido = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                        // Example with contact 5 seconds before a tick: the next tick sees 35 s
                        // and does nothing, the following one sees 65 s and pings, and without a
                        // pong the one after sees 95 s and rebuilds the client.
                        if (aktido - kezdoido > 70000)
                        {
                            try
                            {
                                client.DisconnectAsync();
                            }
                            catch
                            {

                            }

                            try
                            {
                                client.Dispose();
                            }
                            catch
                            {

                            }
                            client = null;
                            brandapplog("BrandApp disconnected! ");
                            DoClientWebSocket();
                        }
                        else if (aktido - kezdoido > 50000)
                        {
                            PING();
                        }
                    }
                }
                else
                {
                    DoClientWebSocket();
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Sends "PING" and waits for an acknowledgement. Only a reply whose first element has the
        /// message "pong" refreshes kezdoido; any other reply leaves it aging, so the 70-second
        /// rule in timer1_Tick takes over.
        /// </summary>
        private async Task PING()
        {
            try
            {
                if (client == null)
                {
                    return;
                }
                // Pinging a missing or disconnected client is skipped, because the next tick
                // rebuilds it anyway.
                if (!client.Connected)
                {
                    return;
                }
                await client.EmitAsync("ping", response =>
                {

                    try
                    {
                        // The acknowledgement is parsed as an array of pingtype. A reply that does
                        // not parse is logged, and the timestamp is left unchanged.
                        pingtype[] kaja = JsonConvert.DeserializeObject<pingtype[]>(response.ToString());
                        if (kaja.Length != 0 && kaja[0].message == "pong")
                        {
                            kezdoido = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                        }

                    }
                    catch (Exception ex)
                    {
                        Program.SelviDor.hiba(ex.Message + " " + ex.StackTrace, 1);
                    }
                }, "PING");

            }

            catch (Exception ex)
            {
                Program.SelviDor.hiba(ex.Message + " " + ex.StackTrace, 1);
            }


        }

    }

}
