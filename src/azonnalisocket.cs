/*
 * Wraps one accepted socket from a remote machine. The constructor blocks until it has read an
 * identifier framed by ASCII STX and ETX. It then replaces any earlier entry with the same gepid
 * in fm.azonnalisocketek and starts a 500 ms timer. Other code queues text with kuldes, and each
 * tick sends the queued items one at a time, each waiting for a lone ACK reply. Dispose nulls
 * timer1, and the tick's finally block reads that as the signal to drop the instance from the
 * shared list.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO.Ports;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;
using System.Diagnostics;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;
namespace SelviDor
{
    public class azonnalisocket : IDisposable
    {
        public Socket socket;
        public Int64 gepid;
        public DateTime uccsosync;
        bool disposed;


        /// <summary>
        /// This handle is only disposed in Dispose(bool).
        /// </summary>
        SafeHandle handle = new SafeFileHandle(IntPtr.Zero, true);
        private SelviDor fm;
        private string content = string.Empty;

        public Thread thread = null;

        private int bytesRead;
        private const int BufferSize = 1024;
        /// <summary>
        /// One 1024-byte buffer is shared by the constructor's read and every tick's reply read.
        /// </summary>
        private byte[] buffer = new byte[BufferSize];
        private List<string> kuldendoenk = new List<string>();
        char x_STX = (char)2;
        char x_ETX = (char)3;
        char x_ACK = (char)6;
        protected System.Timers.Timer timer1;
        /// <summary>
        /// Counts ticks; every 100th tick queues a PING, roughly every 50 seconds plus send time.
        /// </summary>
        int xxx = 0;

        public azonnalisocket(Socket socket, SelviDor fm, Thread thread)
        {
            try { 
            this.socket = socket;
            uccsosync = DateTime.Now;
            this.fm = fm;
            // The 2000 ms receive timeout makes a silent peer throw instead of blocking forever,
            // and the catch below turns that into nincserv.
            socket.ReceiveTimeout = 2000;
            socket.SendTimeout = 1000;
                this.thread = thread;
                // This is a millisecond timestamp, compared after each Receive against a 2000 ms
                // budget for the whole identifier.
                Int64 receivetimer = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                string data = "";
                int out1 = 0;
                int nincserv = 0;
                // Repeats until ETX arrives or a timeout or error sets nincserv. A closed peer
                // makes Receive return 0, so reading retries until the 2000 ms check fires.
                while (out1 == 0) {
                    try
                    {
                        do
                        {
                            bytesRead = socket.Receive(buffer);
                            if (bytesRead > 0)
                            {
                                data += Encoding.ASCII.GetString(buffer, 0, bytesRead);
                            }
                            if (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond - receivetimer > 2000)
                            {
                                bytesRead = 0;
                                nincserv = 1;
                            }
                            if (data.IndexOf(x_ETX) != -1)
                            {
                                bytesRead = 0;
                            }
                        } while (bytesRead > 0);
                    }
                    catch (Exception ex)
                    {
                        nincserv = 1;
                    }
                    if (nincserv == 1) { out1 = 1; Dispose(); }
                    else
                    {
                        if (data.IndexOf(x_ETX) != -1)
                        {
                            out1 = 1;
                        }
                    }
                }
                if (data.IndexOf(x_ETX) == -1) { Dispose(); }
                else{
                // Every STX and ETX is removed and the rest is parsed, so STX "42" ETX yields 42.
                // A failed parse leaves gepid at 0, which the next line rejects like an explicit
                // 0.
                Int64.TryParse(data.Replace(x_STX.ToString(), "").Replace(x_ETX.ToString(),""), out gepid);
                if (gepid == 0) { Dispose(); }
                else
                {
                    // The list is shared with other connections, so it is locked. Walking
                    // backwards keeps RemoveAt from skipping entries. Each cleanup step has its
                    // own try, so a failure is logged through fm.hiba and the old entry is still
                    // removed.
                    lock (fm.azonnalisocketek) {
                    for (int i = fm.azonnalisocketek.Count - 1; i >= 0; i--)
                    {
                        if (fm.azonnalisocketek[i].gepid == gepid)
                        {
                            try
                            {
                                try
                                {
                                    fm.azonnalisocketek[i].Dispose();
                                }
                                catch (Exception ex1) { fm.hiba(ex1.Message + ex1.StackTrace, 1); }
                                    try
                                    {
                                        fm.azonnalisocketek[i].thread.Abort();
                                    }
                                    catch (Exception ex2) { fm.hiba(ex2.Message + ex2.StackTrace, 1); }
                                    fm.azonnalisocketek[i].thread = null;
                                fm.azonnalisocketek.RemoveAt(i);
                            }
                            catch (Exception ex) { }
                        }
                    }
                    fm.azonnalisocketek.Add(this); }

                    // The timer starts only for an accepted identifier. Elapsed runs on a pool
                    // thread, so kuldendoenk is locked wherever it is touched.
                    timer1 = new System.Timers.Timer(500);
                    timer1.Elapsed += timer1_Tick;
                    timer1.Start();
                        
                    }}
            }
            catch (Exception ex) { fm.hiba(ex.Message + ex.StackTrace.ToString(), gepid); Dispose(); }
            }
        /// <summary>
        /// Only queues the text; it is sent on the next tick while the socket is connected.
        /// </summary>
        public void kuldes(string data)
        {
            try {
                lock (kuldendoenk) kuldendoenk.Add(data); }
            catch (Exception ex)
            {
                fm.hiba(ex.Message + ex.StackTrace.ToString(), gepid);
            }
        }
        private void timer1_Tick(object sender, ElapsedEventArgs e)
        {
            try{
                // Stopping the timer keeps ticks from overlapping during long send-and-wait loops;
                // finally restarts it.
                timer1.Stop();
                xxx++;
                if (xxx >= 100)
                {
                    xxx = 0;
                    lock (kuldendoenk) kuldendoenk.Add("PING");
                }
                if (kuldendoenk.Count > 0)
                {
                    while (kuldendoenk.Count > 0 && socket != null && socket.Connected)
                    {
                        try
                        {
                            byte[] byData;
                            // The item is read under the lock but removed only after Send
                            // succeeds, so an item whose send throws stays at the head of the
                            // queue.
                            lock (kuldendoenk) byData = System.Text.Encoding.UTF8.GetBytes(x_STX.ToString() + kuldendoenk[0] + x_ETX.ToString());
                            socket.Send(byData, 0, byData.Length, SocketFlags.None);
                            lock (kuldendoenk) kuldendoenk.RemoveAt(0);
                            Int64 receivetimer = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                            string data = "";
                            try
                            {
                                do
                                {
                                    bytesRead = socket.Receive(buffer);
                                    if (bytesRead > 0)
                                    {
                                        data += Encoding.ASCII.GetString(buffer, 0, bytesRead);
                                    }
                                    if (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond - receivetimer > 2000)
                                    {
                                        bytesRead = 0;
                                    }
                                    if (data.IndexOf(x_ACK) != -1)
                                    {
                                        bytesRead = 0;
                                    }
                                } while (bytesRead > 0);
                            }
                            catch (Exception ex)
                            {
                                fm.hiba(ex.Message + ex.StackTrace.ToString(), gepid);
                            }
                            // The whole reply must be exactly one ACK character. Anything else,
                            // including an empty reply after the 2000 ms wait, disposes the
                            // connection, and the null socket ends the loop.
                            if (data != x_ACK.ToString()) { Dispose(); }
                        }
                        catch (SocketException ex)
                        {
                            fm.hiba(ex.Message + ex.StackTrace.ToString(), gepid);
                            Dispose();
                        }
                        catch (Exception ex)
                        {
                            fm.hiba(ex.Message + ex.StackTrace.ToString(), gepid);
                        }
                    }
                }
                return;
            }
            catch (Exception ex)
            {
                // Errors here are swallowed; finally still decides between restarting and leaving
                // the list.
                return;
            }
            finally{
                // A disposed connection leaves the list, so no later message queues up in it.
                if (timer1 != null) timer1.Start();
                else lock (fm.azonnalisocketek) fm.azonnalisocketek.Remove(this);
            }
        }
        ~azonnalisocket()
        {
            Dispose();
        }
        /// <summary>
        /// Each step has its own try, so a socket or timer that is already null does not stop the
        /// later steps. Dispose can run more than once, for example from the constructor and then
        /// the finalizer.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (socket.Connected) { socket.Disconnect(false); }
            }
            catch
            {
            }
            try
            {
                socket.Close();
            }
            catch
            {
            }
            try
            {
                socket = null;
                timer1.Stop();
                // A null timer1 is what the tick's finally checks to unregister this instance.
                timer1 = null;}
                catch (Exception ex)
            { }
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// The disposed flag makes repeat calls skip the handle cleanup.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
            {
                handle.Dispose();
                socket = null;
            }

            disposed = true;
        }
    }
}
