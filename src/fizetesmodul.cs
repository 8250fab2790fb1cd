/*
 * Turns a small HTML subset into printer output and sends raw bytes to a printer. htmlfeldolgoz
 * turns each top-level p into text with ESC ! and GS ! control codes, wrapped by character count,
 * while htmlfeldolgoz2 draws the same runs onto a Graphics surface. Both reset the shared htmlsor
 * field for each paragraph and let nodeparser fill it with one entry per text leaf, each with a
 * string of tag letters and size digits. nyomtatas delivers a byte buffer over a serial port, a
 * device handle or a TCP socket and returns a timestamped status string. It adds a message to
 * fizetesvalasz.hibalista on failure, except when the device handle comes back invalid.
 */
using System;
using System.Collections.Generic;
using HtmlAgilityPack;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Drawing;
using System.Drawing.Printing;
using Microsoft.Win32.SafeHandles;
using RJCP.IO.Ports;

namespace SelviDor
{
    public partial class fizetes
    {
        /// <summary>
        /// Uses local time with a 24-hour clock, to the second; the result prefixes the status
        /// strings that nyomtatas returns.
        /// </summary>
        public string curtime()
        {
            DateTime ido = DateTime.Now;
            String szoveg = "yyyy-MM-dd HH:mm:ss";
            return ido.ToString(szoveg);
        }
        /// <summary>
        /// Returns the current time followed by Sikeres or Sikertelen; failure strings end in a
        /// newline and success strings do not. Type 3 printers go to a serial port or a device
        /// handle named by printer.ip, and any other type is reached over TCP at printer.ip and
        /// printer.port. peldany is the number of copies on the serial and socket paths.
        /// </summary>
        public string nyomtatas(Byte[] parama, printertype printer, int peldany)
        {
            string res = "";
            
            try
            {
                if (printer.tipus == 3)
                {
                    // Only the first three characters decide, case-insensitively, so COM3 and
                    // com10 both go to the serial port. An ip shorter than three characters throws
                    // here and ends in the outer catch.
                    if (printer.ip.Substring(0, 3).ToLower() == "com")
                    {
                        // The port is fixed at 9600 baud, 8 data bits, no parity and one stop bit;
                        // the using block disposes it on every exit, including the returns inside
                        // it.
                        using (var serial = new SerialPortStream(printer.ip, 9600, 8, RJCP.IO.Ports.Parity.None, RJCP.IO.Ports.StopBits.One))
                        {
                            try
                            {
                                serial.WriteTimeout = 3000;
                                serial.ReadTimeout = 5000;
                                serial.Open();
                                for (int q = 0; q < peldany; q++)
                                {
                                    // The buffer goes out in 1000-byte slices with a flush after
                                    // each. For 2500 bytes, i=0 writes bytes 0–999 and i=1 writes
                                    // 1000–1999; at i=2, 3×1000 ≥ 2500, so the last 500 bytes are
                                    // written and b ends the loop. An empty buffer leads to one
                                    // write of zero bytes.
                                    int i = 0, b = 0, sl = 1000;
                                    while (b == 0)
                                    {
                                        if ((i + 1) * sl >= parama.Length)
                                        {
                                            b = 1;
                                            serial.Write(parama, i * sl, parama.Length - (i * sl));
                                        }
                                        else serial.Write(parama, i * sl, sl);
                                        i++;
                                        serial.Flush();
                                    }
                                    // The 400 ms pause falls only between copies, not after the
                                    // last one.
                                    if (q < peldany - 1)
                                    {
                                        Thread.Sleep(400);
                                    }
                                }

                                serial.Close();
                                res = curtime() + " Sikeres";
                                return res;
                            }
                            catch (Exception)
                            {
                                // Serial errors are handled here and return without reaching the
                                // outer catch, so they are not passed to Program.SelviDor.hiba.
                                fizetesvalasz.hibalista.Add("Számla nyomtatás sikertelen!");
                                res = curtime() + " Sikertelen";
                                return res;
                            }
                        }
                    }

                    // A type 3 printer whose ip does not start with com is opened as a device
                    // named by printer.ip with a colon added. On this path the buffer is written
                    // once, whatever peldany is, and an invalid handle returns Sikertelen without
                    // adding to hibalista.
                    SafeFileHandle Handle = CreateFile(printer.ip + ":", FileAccess.Write, 0, IntPtr.Zero, FileMode.OpenOrCreate, 0, IntPtr.Zero);
                    if (!Handle.IsInvalid)
                    {
                        using (var stream = new FileStream(Handle, FileAccess.ReadWrite))
                            stream.Write(parama, 0, parama.Length);
                        res = curtime() + " Sikeres";
                        return res;
                    }
                    else
                    {
                        res = res + curtime() + " Sikertelen\n";
                        return res;
                    }
                }
                // Every printer type other than 3 reaches this point and uses TCP over IPv4.
                Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                try
                {

                    IAsyncResult asyncResult = s.BeginConnect(printer.ip, printer.port, null, null);

                    // Waits at most 3 seconds for the connection. On timeout the socket is closed
                    // and the call returns Sikertelen without throwing.
                    bool success = asyncResult.AsyncWaitHandle.WaitOne(3000, true);
                    if (success)
                    {
                        int b = 0;
                        // Copies are sent back to back with no pause between them.
                        for (int q = 0; q < peldany; q++)
                        {
                            b = s.Send(parama);
                        }

                        s.Shutdown(SocketShutdown.Both);
                        s.Close();
                        res = curtime() + " Sikeres";
                        return res;
                    }
                    else
                    {
                        // Shutdown throws on a socket that never connected, so each cleanup step
                        // is wrapped on its own.
                        try { s.Shutdown(SocketShutdown.Both); } catch { }
                        try { s.Close(); } catch { }
                        fizetesvalasz.hibalista.Add("Számla nyomtatás sikertelen!");
                        res = res + curtime() + " Sikertelen\n";
                        return res;
                    }
                }
                catch (Exception ex)
                {
                    // A send or connect error adds the message, closes the socket and rethrows to
                    // the outer catch. That catch adds the same message again, logs the error and
                    // returns Sikertelen.
                    fizetesvalasz.hibalista.Add("Számla nyomtatás sikertelen!");

                    try { s.Shutdown(SocketShutdown.Both); } catch { }
                    try { s.Close(); } catch { }
                    throw ex;
                }
            }
            catch (Exception e)
            {
                // Logs the exception through Program.SelviDor.hiba with level 1. If that throws,
                // the second handler logs again and returns the bare exception message instead of
                // a timestamped status.
                try
                {
                    fizetesvalasz.hibalista.Add("Számla nyomtatás sikertelen!");
                    Program.SelviDor.hiba(e.Message + e.StackTrace, 1);
                    res = res + curtime() + " Sikertelen\n";
                    return res;
                }
                catch (Exception e2) { Program.SelviDor.hiba(e2.Message + e2.StackTrace, 1); return e2.Message; }
            }
        }
        
        /// <summary>
        /// Draws each text run of every top-level p onto g as its own line, at the xoffset column,
        /// starting at winnyomoffset. It advances winnyomoffset by each line's height plus one, so
        /// the caller can keep drawing below. rendez picks the alignment: 2 is centre, 3 is right
        /// and anything else is left. Errors are logged and stop the drawing partway; this includes
        /// a document with no top-level p, since SelectNodes then gives null.
        /// </summary>
        public void htmlfeldolgoz2(string htmlString, Graphics g, int width, int rendez)
        {
            try
            {
                HtmlDocument html = new HtmlDocument();
                html.LoadHtml(htmlString);
                HtmlAgilityPack.HtmlNodeCollection parab = html.DocumentNode.SelectNodes("p");
                foreach (var par in parab)
                {
                    htmlsor = new List<htmlszavak>();
                    nodeparser(par, "");
                    for (int i = 0; i < htmlsor.Count; i++)
                    {
                        Font font;
                        // The digit tests run from 1 upward, so with nested font tags the smallest
                        // size digit in param wins; a run with param 31 is drawn at 11 points.
                        // Each digit gives 11 times its value in points, from 11 up to 88.
                        if (htmlsor[i].param.IndexOf('1') != -1)
                        {
                            font = new Font("Calibri", 11);
                        }
                        else if (htmlsor[i].param.IndexOf('2') != -1)
                        {
                            font = new Font("Calibri", 22);
                        }
                        else if (htmlsor[i].param.IndexOf('3') != -1)
                        {
                            font = new Font("Calibri", 33);
                        }
                        else if (htmlsor[i].param.IndexOf('4') != -1)
                        {
                            font = new Font("Calibri", 44);
                        }
                        else if (htmlsor[i].param.IndexOf('5') != -1)
                        {
                            font = new Font("Calibri", 55);
                        }
                        else if (htmlsor[i].param.IndexOf('6') != -1)
                        {
                            font = new Font("Calibri", 66);
                        }
                        else if (htmlsor[i].param.IndexOf('7') != -1)
                        {
                            font = new Font("Calibri", 77);
                        }
                        else if (htmlsor[i].param.IndexOf('8') != -1)
                        {
                            font = new Font("Calibri", 88);
                        }
                        else
                        {
                            font = new Font("Calibri", 11);
                        }
                        if (htmlsor[i].param.IndexOf('b') != -1)
                        {
                            // Each new Font keeps the size and adds its style to the one before, so
                            // a run with both 'b' and 'u' is bold and underlined. An 'i' tag adds
                            // no style here.
                            Font alap = font;
                            font = new Font(alap, alap.Style | FontStyle.Bold);
                            alap.Dispose();
                        }
                        if (htmlsor[i].param.IndexOf('u') != -1)
                        {
                            Font alap = font;
                            font = new Font(alap, alap.Style | FontStyle.Underline);
                            alap.Dispose();
                        }

                        StringFormat format = new StringFormat();
                        if (rendez == 2)
                        {
                            format.Alignment = StringAlignment.Center;
                            format.LineAlignment = StringAlignment.Center;
                        }
                        else if (rendez == 3)
                        {
                            format.Alignment = StringAlignment.Far;
                            format.LineAlignment = StringAlignment.Center;
                        }
                        else
                        {
                            format.Alignment = StringAlignment.Near;
                            format.LineAlignment = StringAlignment.Center;
                        }
                        // Measuring with width lets long text wrap, so the rectangle height covers
                        // all of its lines. An empty run is measured as a space, so a blank line
                        // still takes one line of height.
                        SizeF stringSize = g.MeasureString(htmlsor[i].szo, font, width, format);
                        if (htmlsor[i].szo == "")
                        {
                            stringSize = g.MeasureString(" ", font, width, format);
                        }
                        g.DrawString(htmlsor[i].szo, font, Brushes.Black, new System.Drawing.Rectangle(xoffset, winnyomoffset, width, Convert.ToInt32(stringSize.Height) + 1), format);
                        winnyomoffset += Convert.ToInt32(stringSize.Height) + 1;
                        font.Dispose();
                        format.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                Program.SelviDor.hiba(ex.Message + ex.StackTrace,1);
            }
        }

        /// <summary>
        /// Walks node depth first and appends one htmlszavak to htmlsor for each childless node, in
        /// document order. param holds one letter or digit for each enclosing b, u, i or font tag,
        /// from outer to inner. For example, &lt;p&gt;&lt;b&gt;Hi &lt;font
        /// size="32"&gt;X&lt;/font&gt;&lt;/b&gt;&lt;/p&gt; gives a run Hi with param b and a run X
        /// with param b2. A childless element such as br, or an empty p, becomes a run with empty
        /// text.
        /// </summary>
        private void nodeparser(HtmlAgilityPack.HtmlNode node, string param)
        {
            if (node.HasChildNodes)
            {
                foreach (HtmlAgilityPack.HtmlNode chn in node.ChildNodes)
                {
                    String kieg = "";
                    if (chn.Name == "b")
                    {
                        kieg = "b";
                    }
                    if (chn.Name == "u")
                    {
                        kieg = "u";
                    }
                    if (chn.Name == "i")
                    {
                        kieg = "i";
                    }
                    if (chn.Name == "font")
                    {
                        int m = 1;
                        try
                        {
                            // The size attribute is divided by 16 and rounded, with halves going
                            // to the even number: 32 gives 2, 24 gives 2, 40 gives 2 and 128 gives
                            // 8. A missing or non-numeric size leaves m at 1, which rounds to 0.
                            // That result, and any other outside 1 to 8, becomes 1.
                            m = int.Parse(chn.GetAttributeValue("size", null).ToString());
                        }
                        catch { }
                        m = (int)Math.Round((double)m / 16, 0);
                        if (m < 1 || m > 8)
                        {
                            m = 1;
                        }
                        kieg = m.ToString();

                    }
                    nodeparser(chn, param + kieg);
                }
            }
            else
            {
                htmlszavak szo = new htmlszavak();
                // Entities are decoded, so &amp; reaches the output as a single ampersand. kezd
                // and hossz are left at 0 here; htmlfeldolgoz sets them later.
                szo.szo = System.Web.HttpUtility.HtmlDecode(node.InnerText);
                szo.kezd = 0;
                szo.hossz = 0;
                szo.param = param;


                htmlsor.Add(szo);
            }
        }

        /// <summary>
        /// Builds a string for a character printer. For each top-level p, the runs are joined,
        /// split by darabolas at karakterszam, and each run is prefixed with its ESC ! and GS !
        /// codes. Each paragraph ends with a newline. On any error, including a document with no
        /// top-level p, it logs the error and returns an empty string.
        /// </summary>
        public string htmlfeldolgoz(string htmlString, int karakterszam)
        {
            try
            {
                String res = "";
                HtmlDocument html = new HtmlDocument();
                html.LoadHtml(htmlString);
                HtmlAgilityPack.HtmlNodeCollection parab = html.DocumentNode.SelectNodes("p");
                foreach (var par in parab)
                {
                    htmlsor = new List<htmlszavak>();
                    nodeparser(par, "");
                    String string2 = "";
                    for (int q = 0; q < htmlsor.Count; q++)
                    {
                        String extra = "";
                        // These tests overwrite each other in order, so the largest size digit in
                        // param sets the padding. In htmlfeldolgoz2 the smallest digit sets the
                        // font.
                        if (htmlsor[q].param.IndexOf('2') != -1)
                        {
                            extra = "~";
                        }
                        if (htmlsor[q].param.IndexOf('3') != -1)
                        {
                            extra = "~~";
                        }
                        if (htmlsor[q].param.IndexOf('4') != -1)
                        {
                            extra = "~~~";
                        }
                        if (htmlsor[q].param.IndexOf('5') != -1)
                        {
                            extra = "~~~~";
                        }
                        if (htmlsor[q].param.IndexOf('6') != -1)
                        {
                            extra = "~~~~~";
                        }
                        if (htmlsor[q].param.IndexOf('7') != -1)
                        {
                            extra = "~~~~~~";
                        }
                        if (htmlsor[q].param.IndexOf('8') != -1)
                        {
                            extra = "~~~~~~~";
                        }
                        String tempstring = "";
                        // Copies the run with repeated spaces collapsed to one and puts extra
                        // after each kept character. The first character is always kept, even if
                        // it is a space. The tildes make a widened character count as many columns
                        // as its width factor when darabolas splits the text; for example, ab at
                        // size 3 becomes a~~b~~, six columns. The tildes are removed again at the
                        // end.
                        for (int w = 0; w < htmlsor[q].szo.Length; w++)
                        {
                            if (w == 0)
                            {
                                tempstring = tempstring + htmlsor[q].szo[w].ToString() + extra;
                            }
                            else if ((htmlsor[q].szo[w] == ' ' && htmlsor[q].szo[w - 1] != ' ') || htmlsor[q].szo[w] != ' ')
                            {
                                tempstring = tempstring + htmlsor[q].szo[w].ToString() + extra;

                            }
                        }
                        {
                            htmlszavak sz = new htmlszavak();
                            sz.szo = htmlsor[q].szo;
                            sz.param = htmlsor[q].param;
                            // kezd and hossz are the run's start and length in the unwrapped text,
                            // also for an empty run, so that one never repeats the paragraph.
                            // The newlines added by wrapping are not counted, so the last run
                            // takes the rest of the string, which keeps any wrapped lines at the
                            // end.
                            sz.kezd = string2.Length;
                            sz.hossz = tempstring.Length;
                            htmlsor[q] = sz;
                            string2 = string2 + tempstring;
                        }
                    }
                    // The pieces from darabolas are joined with newlines, with none after the last
                    // piece.
                    String[] tombbe = darabolas(string2, karakterszam);
                    string2 = "";
                    for (int q = 0; q < tombbe.Length; q++)
                    {
                        string2 = string2 + tombbe[q] + (q < tombbe.Length - 1 ? "\n" : "");
                    }
                    for (int q = 0; q < htmlsor.Count; q++)
                    {
                        int b = 0;
                        if (htmlsor[q].param.IndexOf('b') != -1)
                        {
                            b = b + 8;
                        }
                        if (htmlsor[q].param.IndexOf('u') != -1)
                        {
                            b = b + 128;
                        }
                        if (b > 0 || q > 0)
                        {
                            // ESC ! selects the print mode; 8 is emphasised and 128 is underline,
                            // so both together give 136. A later run always sets it, so a plain
                            // run does not keep the mode of the run before.
                            res = res + (char)27 + '!' + (char)b;
                        }
                        if (htmlsor[q].param.IndexOf('1') != -1 || q > 0)
                        {
                            // GS ! sets the character size; the high nibble scales width and the
                            // low one scales height. For example, 17 doubles both and 119 gives
                            // ×8. A later run starts from the normal size, as its mode does.
                            res = res + (char)29 + '!' + (char)0; 
                        }
                        // Each size digit present appends its own GS ! command, so with nested
                        // fonts the last one sent, which comes from the largest digit, is the one
                        // left in effect.
                        if (htmlsor[q].param.IndexOf('2') != -1)
                        {
                            res = res + (char)29 + '!' + (char)17;
                        }
                        if (htmlsor[q].param.IndexOf('3') != -1)
                        {
                            res = res + (char)29 + '!' + (char)34;
                        }
                        if (htmlsor[q].param.IndexOf('4') != -1)
                        {
                            res = res + (char)29 + '!' + (char)51;
                        }
                        if (htmlsor[q].param.IndexOf('5') != -1)
                        {
                            res = res + (char)29 + '!' + (char)68;
                        }
                        if (htmlsor[q].param.IndexOf('6') != -1)
                        {
                            res = res + (char)29 + '!' + (char)85;
                        }
                        if (htmlsor[q].param.IndexOf('7') != -1)
                        {
                            res = res + (char)29 + '!' + (char)102;
                        }
                        if (htmlsor[q].param.IndexOf('8') != -1)
                        {
                            res = res + (char)29 + '!' + (char)119;
                        }
                        if (q == htmlsor.Count - 1)
                        {
                            res = res + string2.Substring(htmlsor[q].kezd, string2.Length - htmlsor[q].kezd);
                        }
                        else
                        {
                            res = res + string2.Substring(htmlsor[q].kezd, htmlsor[q].hossz);
                        }
                    }
                    // A paragraph with text ends by resetting both modes to 0, so the next
                    // paragraph starts plain. The Replace strips tildes from everything built so
                    // far, including any ~ that was in the text itself.
                    if (string2 != "")
                    {
                        res = res + (char)27 + '!' + (char)0 + (char)29 + '!' + (char)0;
                        res = res.Replace("~", "") + "\n";
                    }
                    else
                    {
                        // Without text only the newline is added, and the mode reset and tilde
                        // removal are skipped.
                        res = res + "\n";
                    }
                }
                return res;
            }
            catch(Exception ex) { Program.SelviDor.hiba(ex.Message + ex.StackTrace, 1); return ""; }
        }
    }
}
