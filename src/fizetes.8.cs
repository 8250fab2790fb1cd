/*
 * Draws one receipt page from a printparameters object, working from the top of the page down. The
 * margin xoffset and the vertical cursor winnyomoffset are instance fields, and each block reads
 * them and moves the cursor past what it drew. The blocks run in a fixed order: logo, delivery
 * customer and hotel guest details read from MySQL by order id, header texts, item rows with
 * modifiers, discount and service rows, an optional VAT table, totals, euro amount, footer texts,
 * payment text, one barcode per VAT rate, a fiscal QR code and trailing space. A local brutto sum
 * built from the item rows feeds the service row, the pre-receipt log record and the tip split for
 * the barcodes. Failures in the logo, discount name, log, barcode and QR steps are handled inside
 * those steps, so the rest still prints; any other failure adds a message to
 * fizetesvalasz.hibalista and is logged.
 */
using System;
using System.Xml.Serialization;
using System.Net.Sockets;
using System.IO;
using MySql.Data.MySqlClient;
using System.Drawing;
using System.Collections.ObjectModel;


namespace SelviDor
{
    public partial class fizetes
    {

                /// <summary>
                /// Expects sender to be the printparameters instance itself, not the print
                /// document. Any other sender type makes the cast below throw, and the outer catch
                /// reports that as a failed receipt print. A null sender casts to null, so nothing
                /// is drawn and no error is reported.
                /// </summary>
                public void printing_PrintPage(object sender, System.Drawing.Printing.PrintPageEventArgs e)
                {
                    try
                    {
                        // The cast throws rather than returning null on a wrong type, so the null
                        // check below only catches a null sender.
                        printparameters adatok = (printparameters)sender;
                        if (adatok != null)
                        {
                            // A value of 0 selects the default-language overload
                            // Program.szava(text); any other value passes aktnyelv as the
                            // language. Only the table headings and total labels use this switch;
                            // the delivery labels, "Eu:", "Vendég: " and "Szoba: " always use the
                            // default form or fixed text.
                            int aktnyelv = adatok.aktnyelv;
                            // The margin is copied into the xoffset field. The left edge of every
                            // block and both ends of every separator line are measured from it.
                            xoffset = adatok.margo;
                            // All row heights below come from these fonts' Height values, so
                            // changing a size moves every later block on the page. The 22-point
                            // bold font is used only for the highlighted payable and euro amounts.
                            System.Drawing.Font printFont = new System.Drawing.Font("Calibri", 11);
                            System.Drawing.Font printFontBold = new System.Drawing.Font("Calibri", 11, System.Drawing.FontStyle.Bold);
                            System.Drawing.Font printFontItalic = new System.Drawing.Font("Calibri", 11, System.Drawing.FontStyle.Italic);
                            System.Drawing.Font printFontNagy = new System.Drawing.Font("Calibri", 22, System.Drawing.FontStyle.Bold);
                            // Leaves eleje_sor_szam empty text lines at the top. For example, 3
                            // lines with a font height of 18 start the first block at y = 54. The
                            // cursor is reset here on every call, so each page starts fresh.
                            winnyomoffset = adatok.eleje_sor_szam * printFont.Height;
                            //logo nyomtatása

                            int szelesseg = Convert.ToInt32(e.PageBounds.Width - 2 * xoffset);
                            // szelesseg, computed just above, is the page width minus the margin
                            // on both sides; a page 315 wide with a margin of 10 gives 295.
                            // Right-aligned amounts are drawn into a full-width rectangle, so they
                            // end at the right margin whatever their length. Each format centres
                            // text vertically in its rectangle, so a rectangle sized to the
                            // measured height places the text exactly.
                            System.Drawing.StringFormat drawformatleft = new System.Drawing.StringFormat();
                            drawformatleft.Alignment = StringAlignment.Near;
                            drawformatleft.LineAlignment = StringAlignment.Center;

                            // Used for every amount column and the right-hand totals, so numbers
                            // line up at the right margin.
                            System.Drawing.StringFormat drawformatright = new System.Drawing.StringFormat();
                            drawformatright.Alignment = StringAlignment.Far;
                            drawformatright.LineAlignment = StringAlignment.Center;

                            // Used only for the extraszoveg line near the bottom of the receipt.
                            System.Drawing.StringFormat drawformatcenter = new System.Drawing.StringFormat();
                            drawformatcenter.Alignment = StringAlignment.Center;
                            drawformatcenter.LineAlignment = StringAlignment.Center;
                                                       

                            // Reused for every measurement. Measuring with a maximum width of
                            // szelesseg returns the wrapped height, and the text is then drawn
                            // into a rectangle that tall. Advancing the cursor by that height lets
                            // long text wrap over several lines without the next block overlapping
                            // it.
                            SizeF stringSize = new SizeF();

                            // All drawing goes to the page surface supplied by the print event.
                            System.Drawing.Graphics formGraphics = e.Graphics;
                            {
                                // The finally below runs after every block, whether or not a block
                                // throws, and the outer catch then reports the error.
                                try
                                {
                                    // The logo is a Base64 string; an empty string skips the logo
                                    // and leaves the cursor where it is.
                                    if (adatok.logo != "")
                                    {
                                        // Invalid Base64 or bytes that are not an image throw into
                                        // the empty catch below. The receipt then prints without a
                                        // logo, and no error is logged.
                                        try
                                        {
                                            byte[] imageBytes = Convert.FromBase64String(adatok.logo);
                                            // A string that decodes to zero bytes skips drawing as
                                            // well.
                                            if (imageBytes.Length > 0)
                                            {
                                                using (MemoryStream ms = new MemoryStream(imageBytes, 0, imageBytes.Length))
                                                {
                                                    // The second argument enables the image's embedded
                                                    // colour management. The stream stays open for the
                                                    // whole use of the image because the using block
                                                    // closes only after Dispose below.
                                                    System.Drawing.Image image = System.Drawing.Image.FromStream(ms, true);
                                                    // A logo wider than the printable width is scaled
                                                    // down with its aspect ratio kept. For example,
                                                    // width 500 and an image of 1000×400 give a ratio of
                                                    // 0.5, so it is drawn 500×200 at the margin and the
                                                    // cursor moves down 200.
                                                    if (image.Width > szelesseg)
                                                    {
                                                        double aranyszam = (double)szelesseg / (double)image.Width;
                                                        RectangleF elmeret = new RectangleF(xoffset, winnyomoffset, szelesseg, (float)(aranyszam * image.Height));
                                                        formGraphics.DrawImage(image, elmeret);
                                                        winnyomoffset += (int)(aranyszam * image.Height);
                                                    }
                                                    else
                                                    {
                                                        // A logo that fits is drawn at its own size,
                                                        // centred. For example, width 500 and an image 300
                                                        // wide give x = (500 − 300) / 2 + xoffset = 100 +
                                                        // xoffset, and the cursor moves down by the image
                                                        // height.
                                                        RectangleF elmeret = new RectangleF((szelesseg - image.Width) / 2 + xoffset, winnyomoffset, image.Width, image.Height);
                                                        formGraphics.DrawImage(image, elmeret);
                                                        winnyomoffset += image.Height;
                                                    }
                                                    // The image is released before the stream it was
                                                    // read from is closed by the using block.
                                                    image.Dispose();
                                                }
                                            }
                                        }
                                        catch
                                        {
                                        }
                                    }

                                    double hazhozfutar = 0;

                                // The customer block prints only when hazhozszallitas is exactly
                                // 1. Each database block opens its own connection from
                                // Program.SelviDor.myConnectionString, and the using statement
                                // closes it at the end of the block.
                                if (adatok.hazhozszallitas == 1)
                                {
                                    using (MySql.Data.MySqlClient.MySqlConnection conn1 = new MySql.Data.MySqlClient.MySqlConnection(Program.SelviDor.myConnectionString))
                                    {
                                        conn1.Open();


                                        // The order is joined to its address and customer with
                                        // inner joins, so an order missing either returns no row
                                        // and the whole block is skipped. The payment method and
                                        // the courier are left-joined, so they can be null without
                                        // losing the row. The phone column puts telefonszam2, or
                                        // an empty string when it is null, in front of
                                        // telefonszam. A null courier fee becomes 0.
                                        string sqlhazhoz = "select hazhoz_ugyfel.nev as ugyfelnev, CONCAT(IFNULL(telefonszam2, ''),  telefonszam) as telefonszam , hazhoz_cimek.varos as varos , utca, hazszam, hazhoz_cimek.emelet, ajto, kapucsengo,futarnev, asztalrendelesid, asztal_rendeles_megjegyzes, elonyugta_penznem, hosszunev, megjegyzesszamla, IFNULL(hazhoz_futardij, 0) as hazhoz_futardij\r\n"
                                            + "                                    FROM asztal_rendeles  ar\r\n"
                                            + "                                    JOIN hazhoz_cimek ON hazhozcim_id = cimekid\r\n"
                                            + "                                    JOIN hazhoz_ugyfel ON hazhoz_ugyfel.ugyfelid = ugyfel_id\r\n"
                                            + "                                    LEFT JOIN fizetoeszkoz ON fizetoeszkozid = elonyugta_penznem                            \r\n"
                                            + "                                    LEFT JOIN hazhoz_futar ON hazhozfutar_id = futarid\r\n"
                                            + "                                    WHERE asztalrendelesid = @asztalrendelesid";

                                        using (MySqlCommand cmd1 = new MySqlCommand(sqlhazhoz, conn1))
                                        {
                                            // The order id is bound as a parameter rather than
                                            // built into the SQL text.
                                            cmd1.Parameters.AddWithValue("@asztalrendelesid", adatok.asztalrendelesid);
                                            using (MySqlDataReader rdr1 = cmd1.ExecuteReader())
                                            {
                                                // Only the first matching row is read. An order with
                                                // no match prints no customer block and no separator
                                                // line.
                                                if (rdr1.HasRows)
                                            {
                                                rdr1.Read();

                                                hazhozfutar = Math.Round(Convert.ToDouble(rdr1["hazhoz_futardij"]), alappenzkerek);
                                                // The customer name is printed bold on its own line,
                                                // wrapped to the page width.
                                                stringSize = formGraphics.MeasureString(printing.ekezetconvert((rdr1["ugyfelnev"].ToString())), printFontBold, szelesseg,
                                                            drawformatleft);
                                                formGraphics.DrawString(printing.ekezetconvert((rdr1["ugyfelnev"].ToString())), printFontBold, new SolidBrush(Color.Black),
                                                                   new RectangleF(xoffset, winnyomoffset, szelesseg, stringSize.Height),
                                                                   drawformatleft);
                                                winnyomoffset += Convert.ToInt32(stringSize.Height);

                                                // Builds the address as city, street and house
                                                // number joined by single spaces. Floor, door and
                                                // doorbell are appended only when the column is
                                                // neither null nor empty, each after a translated
                                                // label. For example, floor "3" adds " " +
                                                // Program.szava("Emelet:") + "3".
                                                string cim = printing.ekezetconvert((rdr1["varos"].ToString() + " " + rdr1["utca"].ToString() + " " + rdr1["hazszam"].ToString()));
                                                if (!DBNull.Value.Equals(rdr1["emelet"]) && rdr1["emelet"].ToString() != "")
                                                {
                                                    cim += " " + Program.szava("Emelet:") + printing.ekezetconvert(rdr1["emelet"].ToString());
                                                }
                                                if (!DBNull.Value.Equals(rdr1["ajto"]) && rdr1["ajto"].ToString() != "")
                                                {
                                                    cim += " " + Program.szava("Ajtó:") + printing.ekezetconvert(rdr1["ajto"].ToString());
                                                }
                                                if (!DBNull.Value.Equals(rdr1["kapucsengo"]) && rdr1["kapucsengo"].ToString() != "")
                                                {
                                                    cim += " " + Program.szava("Kapucsengő:") + printing.ekezetconvert(rdr1["kapucsengo"].ToString());
                                                }
                                                // The combined address is measured and drawn as one
                                                // wrapped paragraph, so a long address takes several
                                                // lines and the cursor moves past all of them.
                                                stringSize = formGraphics.MeasureString(cim, printFont, szelesseg,
                                                            drawformatleft);
                                                formGraphics.DrawString(cim, printFont, new SolidBrush(Color.Black),
                                                                   new RectangleF(xoffset, winnyomoffset, szelesseg, stringSize.Height),
                                                                   drawformatleft);
                                                winnyomoffset += Convert.ToInt32(stringSize.Height);

                                                // The phone line prints even when both phone columns
                                                // are empty; it then takes the height of an empty
                                                // string.
                                                stringSize = formGraphics.MeasureString(printing.ekezetconvert((rdr1["telefonszam"].ToString())), printFont, szelesseg,
                                                            drawformatleft);
                                                formGraphics.DrawString(printing.ekezetconvert((rdr1["telefonszam"].ToString())), printFont, new SolidBrush(Color.Black),
                                                                   new RectangleF(xoffset, winnyomoffset, szelesseg, stringSize.Height),
                                                                   drawformatleft);
                                                winnyomoffset += Convert.ToInt32(stringSize.Height);


                                                // The courier name can be null because of the left
                                                // join. The line is printed only when a name is
                                                // present, as the translated "Futár:" label, a space
                                                // and the name.
                                                if (!DBNull.Value.Equals(rdr1["futarnev"]) && rdr1["futarnev"].ToString() != "")
                                                {
                                                        stringSize = formGraphics.MeasureString(Program.szava("Futár:") + " " + printing.ekezetconvert((rdr1["futarnev"].ToString())), printFont, szelesseg,
                                                                    drawformatleft);
                                                        formGraphics.DrawString(Program.szava("Futár:") + " " + printing.ekezetconvert((rdr1["futarnev"].ToString())), printFont, new SolidBrush(Color.Black),
                                                                           new RectangleF(xoffset, winnyomoffset, szelesseg, stringSize.Height),
                                                                           drawformatleft);
                                                        winnyomoffset += Convert.ToInt32(stringSize.Height);
                                                }

                                                // The invoice note and the order note below each get
                                                // their own wrapped paragraph, and each is skipped
                                                // when null or empty.
                                                if (!DBNull.Value.Equals(rdr1["megjegyzesszamla"]) && rdr1["megjegyzesszamla"].ToString() != "")
                                                {
                                                    stringSize = formGraphics.MeasureString(printing.ekezetconvert((rdr1["megjegyzesszamla"].ToString())), printFont, szelesseg,
                                                            drawformatleft);
                                                formGraphics.DrawString(printing.ekezetconvert((rdr1["megjegyzesszamla"].ToString())), printFont, new SolidBrush(Color.Black),
                                                                   new RectangleF(xoffset, winnyomoffset, szelesseg, stringSize.Height),
                                                                   drawformatleft);
                                                    winnyomoffset += Convert.ToInt32(stringSize.Height);
                                                }

                                                if (!DBNull.Value.Equals(rdr1["asztal_rendeles_megjegyzes"]) && rdr1["asztal_rendeles_megjegyzes"].ToString() != "")
                                                {
                                                    stringSize = formGraphics.MeasureString(printing.ekezetconvert((rdr1["asztal_rendeles_megjegyzes"].ToString())), printFont, szelesseg,
                                                            drawformatleft);
                                                formGraphics.DrawString(printing.ekezetconvert((rdr1["asztal_rendeles_megjegyzes"].ToString())), printFont, new SolidBrush(Color.Black),
                                                                   new RectangleF(xoffset, winnyomoffset, szelesseg, stringSize.Height),
                                                                   drawformatleft);
                                                    winnyomoffset += Convert.ToInt32(stringSize.Height);
                                                }


                                                using (Pen p = new Pen(Color.Black))
                                                    {
                                                        formGraphics.DrawLine(p, xoffset, winnyomoffset + 5, szelesseg + xoffset, winnyomoffset + 5);
                                                        winnyomoffset += 10;
                                                    }
                                            }
                                        }
                                        }
                                    }
                                }

                                    //hotel
                                    if (adatok.vanhotel == 1)
                                    {
                                        // The hotel block depends only on vanhotel being 1. It is
                                        // independent of the delivery block, so both can print on
                                        // one receipt.
                                        using (MySql.Data.MySqlClient.MySqlConnection conn1 = new MySql.Data.MySqlClient.MySqlConnection(Program.SelviDor.myConnectionString))
                                        {
                                            conn1.Open();


                                            // The inner join to rendeles_szamlak, together with
                                            // the IS NOT NULL filters, returns rows only for bills
                                            // that have both a room number and a guest name.
                                            string sqlhotel = "select roomnumber, roomguest\r\n"
                                                + "                            FROM asztal_rendeles  ar\r\n"
                                                + "                            JOIN rendeles_szamlak ON sz_asztal_rendeles_id = asztalrendelesid\r\n"
                                                + "                            WHERE asztalrendelesid = @asztalrendelesid AND roomnumber IS NOT NULL AND roomguest IS NOT NULL ";

                                            using (MySqlCommand cmd1 = new MySqlCommand(sqlhotel, conn1))
                                            {
                                                cmd1.Parameters.AddWithValue("@asztalrendelesid", adatok.asztalrendelesid);
                                                using (MySqlDataReader rdr1 = cmd1.ExecuteReader())
                                                {
                                                    if (rdr1.HasRows)
                                                    {
                                                        // Only the first bill row is used, even when an
                                                        // order has several bills with room data.
                                                        rdr1.Read();

                                                        String roomnumber = rdr1["roomnumber"].ToString();
                                                        String roomguest = rdr1["roomguest"].ToString();

                                                        // Both values must also be non-empty strings; the
                                                        // SQL filters exclude only nulls.
                                                        if (roomnumber != "" && roomguest != "")
                                                        {

                                                            // Puts a plain label and a bold value on one line.
                                                            // The label's measured width decides where the value
                                                            // starts; for example, a label 50 wide puts the
                                                            // value at xoffset + 50 with a width of szelesseg −
                                                            // 50.
                                                            formGraphics.DrawString("Vendég: ", printFont, new SolidBrush(Color.Black),
                                                                   new RectangleF(xoffset, winnyomoffset, szelesseg, printFont.Height), drawformatleft);
                                                            SizeF stringSize2 = formGraphics.MeasureString("Vendég: ", printFont, szelesseg,
                                                                        drawformatleft);

                                                            // The value is measured against the width left after
                                                            // the label, so the wrapped height matches the space
                                                            // it actually has.
                                                            stringSize = formGraphics.MeasureString(roomguest, printFontBold, szelesseg - (int)stringSize2.Width,
                                                                        drawformatleft);
                                                            formGraphics.DrawString(roomguest, printFontBold, new SolidBrush(Color.Black),
                                                                               new RectangleF(xoffset + stringSize2.Width, winnyomoffset, szelesseg - stringSize2.Width, printFontBold.Height),
                                                                               drawformatleft);
                                                            // The cursor moves by the value's measured height
                                                            // plus 1; the label is not used for the height.
                                                            winnyomoffset += Convert.ToInt32(stringSize.Height) + 1;


                                                            formGraphics.DrawString("Szoba: ", printFont, new SolidBrush(Color.Black),
                                                                   new RectangleF(xoffset, winnyomoffset, szelesseg, printFont.Height), drawformatleft);
                                                            stringSize2 = formGraphics.MeasureString("Szoba: ", printFont, szelesseg,
                                                                        drawformatleft);

                                                            stringSize = formGraphics.MeasureString(roomnumber, printFontBold, szelesseg - (int)stringSize2.Width,
                                                                        drawformatleft);
                                                            formGraphics.DrawString(roomnumber, printFontBold, new SolidBrush(Color.Black),
                                                                               new RectangleF(xoffset + stringSize2.Width, winnyomoffset, szelesseg - stringSize2.Width, printFontBold.Height),
                                                                               drawformatleft);
                                                            winnyomoffset += Convert.ToInt32(stringSize.Height) + 1;

                                                            using (Pen p = new Pen(Color.Black))
                                                            {
                                                                formGraphics.DrawLine(p, xoffset, winnyomoffset + 5, szelesseg + xoffset, winnyomoffset + 5);
                                                                winnyomoffset += 10;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    //állandó sorok kiírása
                                    htmlfeldolgoz2(adatok.fejlec, formGraphics, szelesseg, adatok.fejlecrendez);
                                    // Both header texts go to htmlfeldolgoz2 with the page
                                    // surface, the width and their alignment setting. The
                                    // separator after them is drawn at whatever cursor position
                                    // holds once both calls return.
                                    htmlfeldolgoz2(adatok.fejlec2, formGraphics, szelesseg, adatok.fejlec2rendez);

                                    using (Pen p = new Pen(Color.Black))
                                    {
                                        formGraphics.DrawLine(p, xoffset, winnyomoffset + 5, szelesseg + xoffset, winnyomoffset + 5);
                                        winnyomoffset += 10;
                                    }

                                    // Column headings share one row. With szelesseg 500, quantity
                                    // starts at xoffset + 110 (0.22) and unit price at xoffset +
                                    // 238 (0.476), while the amount heading is right-aligned to
                                    // the margin. Item, discount and service rows use the same
                                    // offsets so their values line up under these headings.
                                    formGraphics.DrawString(aktnyelv == 0 ? Program.szava("Tétel") : Program.szava("Tétel", aktnyelv), printFontBold, new SolidBrush(Color.Black),
                                                                       new RectangleF(xoffset, winnyomoffset, szelesseg, printFontBold.Height),
                                                                       drawformatleft);
                                    formGraphics.DrawString(aktnyelv == 0 ? Program.szava("Menny.") : Program.szava("Menny.", aktnyelv), printFontBold, new SolidBrush(Color.Black),
                                                                       new RectangleF(Convert.ToInt32(0.22 * szelesseg) + xoffset, winnyomoffset, szelesseg, printFontBold.Height),
                                                                       drawformatleft);
                                    formGraphics.DrawString(aktnyelv == 0 ? Program.szava("Ár") : Program.szava("Ár", aktnyelv), printFontBold, new SolidBrush(Color.Black),
                                                                       new RectangleF(Convert.ToInt32(0.476 * szelesseg) + xoffset, winnyomoffset, szelesseg, printFontBold.Height),
                                                                       drawformatleft);
                                    formGraphics.DrawString(aktnyelv == 0 ? Program.szava("Összeg") : Program.szava("Összeg", aktnyelv), printFontBold, new SolidBrush(Color.Black),
                                                                       new RectangleF(xoffset, winnyomoffset, szelesseg, printFontBold.Height),
                                                                       drawformatright);
                                    // The heading row is one bold line high and does not wrap.
                                    winnyomoffset += Convert.ToInt32(printFontBold.Height);                                    

                                    using (Pen p = new Pen(Color.Black))
                                    {
                                        formGraphics.DrawLine(p, xoffset, winnyomoffset + 5, szelesseg + xoffset, winnyomoffset + 5);
                                        winnyomoffset += 10;
                                    }

                                    // brutto collects each main row's full-price total,
                                    // kedvezmenyosszeg the difference between full and actual
                                    // price, and itterfunknyomtatva the service charge on actual
                                    // prices. The discount is subtracted and the service added
                                    // after the loop, so brutto ends up as the payable sum used
                                    // later for the log record and the barcodes.
                                    double brutto = 0;
                                    double kedvezmenyosszeg = 0;
                                    double itterfunknyomtatva = 0;

                                    // Rows are printed in list order. Menu components therefore
                                    // appear under their main row only if they follow it in
                                    // termekek.
                                    for (int i = 0; i < adatok.fizetgrid.termekek.Count; i++)
                                    {
                                        // A row prints when it belongs to a menu, when
                                        // nullaforintos is 1, or when its actual price is
                                        // non-zero. A standalone row with price 0 is skipped
                                        // unless nullaforintos is 1.
                                        if (adatok.fizetgrid.termekek[i].menu_id != null || nullaforintos == 1 || adatok.fizetgrid.termekek[i].termekarmod != 0)
                                        {
                                            // A main row either has no menu_id or is the menu's
                                            // head, meaning its menu_id equals its own rendelesid.
                                            // Every other menu row is a component: it is indented,
                                            // shows only its quantity and adds nothing to the
                                            // totals.
                                            bool fotetel = adatok.fizetgrid.termekek[i].menu_id == null || adatok.fizetgrid.termekek[i].menu_id == adatok.fizetgrid.termekek[i].rendelesid;

                                            if (fotetel)
                                            {
                                                // Each main row adds rounded amounts. For example,
                                                // full price 1000, actual price 800 and quantity 2
                                                // add 2000 to brutto and (1000 − 800) × 2 = 400 to
                                                // the discount.
                                                brutto += Math.Round(adatok.fizetgrid.termekek[i].teljesarmod * adatok.fizetgrid.termekek[i].termekdarab, alappenzkerek);
                                                kedvezmenyosszeg += Math.Round((adatok.fizetgrid.termekek[i].teljesarmod - adatok.fizetgrid.termekek[i].termekarmod) * adatok.fizetgrid.termekek[i].termekdarab, alappenzkerek);
                                                if (adatok.fizetgrid.termekek[i].termekarmod > 0)
                                                {
                                                    // Service is charged only on rows with a positive
                                                    // actual price, and is not rounded until after the
                                                    // loop. With the numbers above and szervizszazalek
                                                    // 10, the row adds 800 × 2 × 10 / 100 = 160.
                                                    itterfunknyomtatva += adatok.fizetgrid.termekek[i].termekarmod * adatok.fizetgrid.termekek[i].termekdarab * adatok.szervizszazalek / 100;
                                                }
                                            }

                                            if (fotetel)
                                            {
                                                // A main row's name spans the full width and wraps
                                                // as needed; the cursor moves past it plus 1 pixel.
                                                stringSize = formGraphics.MeasureString(adatok.fizetgrid.termekek[i].termeknev_teljes, printFont, szelesseg,
                                                            drawformatleft);
                                                formGraphics.DrawString(adatok.fizetgrid.termekek[i].termeknev_teljes, printFont, new SolidBrush(Color.Black),
                                                                   new RectangleF(xoffset, winnyomoffset, szelesseg, stringSize.Height),
                                                                   drawformatleft);
                                                winnyomoffset += Convert.ToInt32(stringSize.Height) + 1;
                                            }
                                            else
                                            {
                                                // A component's name is indented by a tenth of the
                                                // width. With szelesseg 500 it starts at xoffset +
                                                // 50 and wraps within 450.
                                                stringSize = formGraphics.MeasureString(adatok.fizetgrid.termekek[i].termeknev_teljes, printFont, Convert.ToInt32(szelesseg * 0.9),
                                                            drawformatleft);
                                                formGraphics.DrawString(adatok.fizetgrid.termekek[i].termeknev_teljes, printFont, new SolidBrush(Color.Black),
                                                                   new RectangleF(xoffset + Convert.ToInt32(szelesseg * 0.1), winnyomoffset, Convert.ToInt32(szelesseg * 0.9), stringSize.Height),
                                                                   drawformatleft);
                                                winnyomoffset += Convert.ToInt32(stringSize.Height) + 1;
                                            }

                                            // Quantity and prices go on their own line below the
                                            // name, so a long name never collides with the amount
                                            // columns.
                                            if (fotetel)
                                            {
                                                formGraphics.DrawString(adatok.fizetgrid.termekek[i].darab, printFont, new SolidBrush(Color.Black),
                                                                    new RectangleF(Convert.ToInt32(0.22 * szelesseg) + xoffset, winnyomoffset, szelesseg, printFont.Height),
                                                                    drawformatleft);
                                                // The unit price keeps two more decimals than the
                                                // currency, while the row total uses the currency's
                                                // own decimals. With alappenzkerek 0, a unit price
                                                // of 333.333 shows as 333.33, and ×3 shows 1000.
                                                // Both round halves away from zero and add the
                                                // currency sign alappenznem.
                                                formGraphics.DrawString(Math.Round(adatok.fizetgrid.termekek[i].teljesarmod, alappenzkerek + 2, MidpointRounding.AwayFromZero).ToString() + alappenznem, printFont, new SolidBrush(Color.Black),
                                                                           new RectangleF(Convert.ToInt32(0.476 * szelesseg) + xoffset, winnyomoffset, szelesseg, printFont.Height),
                                                                           drawformatleft);
                                                formGraphics.DrawString(Math.Round(adatok.fizetgrid.termekek[i].teljesarmod * adatok.fizetgrid.termekek[i].termekdarab, alappenzkerek, MidpointRounding.AwayFromZero).ToString() + alappenznem, printFont, new SolidBrush(Color.Black),
                                                                           new RectangleF(xoffset, winnyomoffset, szelesseg, printFont.Height),
                                                                           drawformatright);
                                                winnyomoffset += printFont.Height + 1;
                                            }

                                            else
                                            {
                                                // A component shows only its quantity rounded to
                                                // three decimals, for example 0.33333 as "0.333x",
                                                // and no price.
                                                formGraphics.DrawString(Math.Round(adatok.fizetgrid.termekek[i].termekdarab, 3).ToString() + "x", printFont, new SolidBrush(Color.Black),
                                                    new RectangleF(Convert.ToInt32(0.22 * szelesseg) + xoffset, winnyomoffset, szelesseg, printFont.Height),
                                                    drawformatleft);
                                                winnyomoffset += printFont.Height + 1;
                                            }

                                            // Each row's modifiers follow its price line, in
                                            // italics and indented by four spaces. Only modifiers
                                            // with a non-zero full price are printed, as "    2x
                                            // name (150)". Their prices are not added to brutto,
                                            // the discount or the service here.
                                            if (adatok.fizetgrid.termekek[i].modositok.Count != 0)
                                            {
                                                for (int j = 0; j < adatok.fizetgrid.termekek[i].modositok.Count; j++)
                                                {
                                                    if (adatok.fizetgrid.termekek[i].modositok[j].modosito_teljesar != 0)
                                                    {
                                                        string sz = "    " + adatok.fizetgrid.termekek[i].modositok[j].modosito_darab.ToString() + "x " + adatok.fizetgrid.termekek[i].modositok[j].modosito_nev + " (" + adatok.fizetgrid.termekek[i].modositok[j].modosito_teljesar.ToString() + ")";
                                                        stringSize = formGraphics.MeasureString(sz, printFontItalic, szelesseg,
                                                        drawformatleft);
                                                        formGraphics.DrawString(sz, printFontItalic, new SolidBrush(Color.Black),
                                                                           new RectangleF(xoffset, winnyomoffset, szelesseg, stringSize.Height),
                                                                           drawformatleft);
                                                        winnyomoffset += Convert.ToInt32(stringSize.Height) + 1;
                                                    }
                                                }
                                            }
                                        }
                                    }


                                    // The discount row prints only for a positive total discount.
                                    // With the numbers above, brutto drops from 2000 to 1600 here,
                                    // before the service is added.
                                    if (kedvezmenyosszeg > 0)
                                    {
                                        brutto = brutto - kedvezmenyosszeg;
                                        string kedvezmenyszoveg = "";
                                        try
                                        {
                                            using (MySql.Data.MySqlClient.MySqlConnection conn1 = new MySql.Data.MySqlClient.MySqlConnection(Program.SelviDor.myConnectionString))
                                            {
                                                conn1.Open();
                                                // The while loop keeps the name from the last
                                                // returned row. An order with no discount id returns
                                                // no rows, and the row is then printed with no name.
                                                string sql = "SELECT kedvezmeny_nev FROM asztal_rendeles JOIN kedvezmeny ON kedvezmeny_id = kedvezmenyid WHERE kedvezmeny_id IS NOT null AND asztalrendelesid = @asztalrendelesid";
                                                using (MySqlCommand cmd = new MySqlCommand(sql, conn1))
                                                {
                                                    cmd.Parameters.AddWithValue("@asztalrendelesid", adatok.asztalrendelesid);
                                                    using (MySqlDataReader rdr = cmd.ExecuteReader())
                                                    {
                                                        while (rdr.Read())
                                                        {
                                                            // The name is converted with ekezetconvert_vissza,
                                                            // unlike the delivery fields, which use
                                                            // ekezetconvert.
                                                            kedvezmenyszoveg = printing.ekezetconvert_vissza(rdr["kedvezmeny_nev"].ToString());
                                                        }
                                                    }
                                                }
                                            }
                                        }

                                        catch (Exception E)
                                        {
                                            // A failed lookup is logged. The discount row still
                                            // prints, just without the name in parentheses.
                                            Program.SelviDor.hiba(E.Message + E.StackTrace, 1);
                                        }



                                        // The label is the translated "Kedvezmény", followed by "
                                        // (name)" only when a name was found. It is measured so
                                        // that a long name can wrap.
                                        stringSize = formGraphics.MeasureString((aktnyelv == 0 ? Program.szava("Kedvezmény") : Program.szava("Kedvezmény", aktnyelv)) + (kedvezmenyszoveg != "" ? " (" + kedvezmenyszoveg + ")" : ""), printFont, szelesseg,
                                                    drawformatleft);
                                        formGraphics.DrawString((aktnyelv == 0 ? Program.szava("Kedvezmény") : Program.szava("Kedvezmény", aktnyelv)) + (kedvezmenyszoveg != "" ? " (" + kedvezmenyszoveg + ")" : ""), printFont, new SolidBrush(Color.Black),
                                                          new RectangleF(xoffset, winnyomoffset, szelesseg, stringSize.Height),
                                                            drawformatleft);
                                        winnyomoffset += Convert.ToInt32(stringSize.Height) + 1;
                                        // The discount prints as one unit, with the same negative
                                        // amount in the unit-price and total columns, for example
                                        // "-400" plus the currency sign.
                                        formGraphics.DrawString("1x", printFont, new SolidBrush(Color.Black),
                                           new RectangleF(Convert.ToInt32(0.22 * szelesseg) + xoffset, winnyomoffset, szelesseg, printFont.Height),
                                           drawformatleft);
                                        formGraphics.DrawString("-" + Math.Round(kedvezmenyosszeg, alappenzkerek).ToString() + alappenznem, printFont, new SolidBrush(Color.Black),
                                                                   new RectangleF(Convert.ToInt32(0.476 * szelesseg) + xoffset, winnyomoffset, szelesseg, printFont.Height),
                                                                   drawformatleft);
                                        formGraphics.DrawString("-" + Math.Round(kedvezmenyosszeg, alappenzkerek).ToString() + alappenznem, printFont, new SolidBrush(Color.Black),
                                                                   new RectangleF(xoffset, winnyomoffset, szelesseg, printFont.Height),
                                                                   drawformatright);
                                        winnyomoffset += Convert.ToInt32(printFont.Height) + 1;
                                    }

                                    // The service total is rounded once and then added to brutto.
                                    // With the numbers above, brutto becomes 1600 + 160 = 1760. It
                                    // prints like the discount row: "1x" with the same amount in
                                    // both columns, under the label szerviznev.
                                    if (itterfunknyomtatva > 0)
                                    {
                                        itterfunknyomtatva = Math.Round(itterfunknyomtatva, alappenzkerek);
                                        brutto += itterfunknyomtatva;

                                        stringSize = formGraphics.MeasureString(szerviznev, printFont, szelesseg,
                                                           drawformatleft);
                                        formGraphics.DrawString(szerviznev, printFont, new SolidBrush(Color.Black),
                                                           new RectangleF(xoffset, winnyomoffset, szelesseg, stringSize.Height),
                                                           drawformatleft);
                                        winnyomoffset += Convert.ToInt32(stringSize.Height) + 1;
                                        formGraphics.DrawString("1x", printFont, new SolidBrush(Color.Black),
                                           new RectangleF(Convert.ToInt32(0.22 * szelesseg) + xoffset, winnyomoffset, szelesseg, printFont.Height),
                                            drawformatleft);
                                        formGraphics.DrawString(Math.Round(itterfunknyomtatva, alappenzkerek).ToString() + alappenznem, printFont, new SolidBrush(Color.Black),
                                                                       new RectangleF(Convert.ToInt32(0.476 * szelesseg) + xoffset, winnyomoffset, szelesseg, printFont.Height),
                                                                       drawformatleft);
                                        formGraphics.DrawString(Math.Round(itterfunknyomtatva, alappenzkerek).ToString() + alappenznem, printFont, new SolidBrush(Color.Black),
                                                                       new RectangleF(xoffset, winnyomoffset, szelesseg, printFont.Height),
                                                                       drawformatright);
                                        winnyomoffset += Convert.ToInt32(printFont.Height) + 1;
                                    }

                                    // Only a receipt whose extra text equals the translated
                                    // "ELŐNYUGTA" writes a log record. Matching depends on
                                    // extraszoveg being produced by the same Program.szava call.
                                    if (adatok.extraszoveg == Program.szava("ELŐNYUGTA"))
                                    {
                                        using (MySql.Data.MySqlClient.MySqlConnection conn1 = new MySql.Data.MySqlClient.MySqlConnection(Program.SelviDor.myConnectionString))
                                        {
                                            conn1.Open();
                                            // The record is inserted inside a transaction on a new
                                            // connection. Commit happens only after fruigloginsert
                                            // returns without throwing.
                                            using (MySqlTransaction transaction = conn1.BeginTransaction())
                                            {
                                                try
                                                {
                                                    fruitlogtype f = new fruitlogtype();
                                                    f.hivatkozas_id = asztalrendelesid;
                                                    f.asztal_rendeles_id = asztalrendelesid;
                                                    f.user_id = userid;
                                                    f.helyszin_id = helyszinid;
                                                    f.munkanap_id = aktmunkanap;
                                                    f.gep_id = gepid;
                                                    f.datum = DateTime.Now;
                                                    // An asztal_id of −1 is stored as null in the
                                                    // record.
                                                    if (asztal_id == -1)
                                                    {
                                                        f.asztal_id = null;
                                                    }
                                                    else
                                                    {
                                                        f.asztal_id = asztal_id;
                                                    }
                                                    f.tipus = logtipusok.elonyugta;
                                                    // The record stores brutto, which by now includes
                                                    // the discount and service rows, converted with the
                                                    // current culture's default ToString.
                                                    f.field1 = brutto.ToString();
                                                    // The id counter is raised before the insert, and
                                                    // the new value is passed as the record's id.
                                                    maxfruitlogid++;
                                                    fruigloginsert(f, transaction, maxfruitlogid);
                                                    transaction.Commit();
                                                }
                                                catch (Exception Ei)
                                                {
                                                    // A failed insert is rolled back and logged, and the
                                                    // receipt carries on printing.
                                                    transaction.Rollback();
                                                    Program.SelviDor.hiba(Ei.Message + Ei.StackTrace, 1);
                                                }
                                            }
                                        }
                                    }

                                    // This separator always prints, closing the item section
                                    // before the optional VAT table and the totals.
                                    using (Pen p = new Pen(Color.Black))
                                    {
                                        formGraphics.DrawLine(p, xoffset, winnyomoffset + 5, szelesseg + xoffset, winnyomoffset + 5);
                                        winnyomoffset += 10;
                                    }
                               
                                // The VAT table prints only when afabontasnyom is 1. Net amounts
                                // start at 0.31 of the width, VAT at 0.58, and gross amounts are
                                // right-aligned.
                                if (afabontasnyom == 1)
                                {
                                    formGraphics.DrawString(aktnyelv == 0 ? Program.szava("Nettó") : Program.szava("Nettó", aktnyelv), printFontBold, new SolidBrush(Color.Black),
                                                                       new RectangleF(Convert.ToInt32(0.31 * szelesseg) + xoffset, winnyomoffset, szelesseg, printFontBold.Height),
                                                                       drawformatleft);
                                    formGraphics.DrawString(aktnyelv == 0 ? Program.szava("Áfa") : Program.szava("Áfa", aktnyelv), printFontBold, new SolidBrush(Color.Black),
                                                                       new RectangleF(Convert.ToInt32(0.58 * szelesseg) + xoffset, winnyomoffset, szelesseg, printFontBold.Height),
                                                                       drawformatleft);
                                    formGraphics.DrawString(aktnyelv == 0 ? Program.szava("Bruttó") : Program.szava("Bruttó", aktnyelv), printFontBold, new SolidBrush(Color.Black),
                                                                       new RectangleF(xoffset, winnyomoffset, szelesseg, printFontBold.Height),
                                                                       drawformatright);
                                    winnyomoffset += Convert.ToInt32(printFontBold.Height) + 1;
                                    using (Pen p = new Pen(Color.Black))
                                    {
                                        formGraphics.DrawLine(p, xoffset, winnyomoffset + 5, szelesseg + xoffset, winnyomoffset + 5);
                                        winnyomoffset += 10;
                                    }
                                    
                                    // These column totals are summed from the rounded per-rate
                                    // values, so each total equals the sum of the printed lines
                                    // above it.
                                    double osszafaalap = 0;
                                    double osszafabrutto = 0;
                                    double osszafaafa = 0;

                                    for (int i = 0; i < adatok.afalist.Count; i++)
                                    {
                                        // Net is derived from the rounded gross, and VAT is taken
                                        // as the difference so that net plus VAT always equals
                                        // gross. For example, gross 1270 at rate 27 gives net 1270
                                        // / 1.27 = 1000 and VAT 270. The afalist entries are
                                        // overwritten in place with these values.
                                        adatok.afalist[i].brutto = Math.Round(adatok.afalist[i].brutto, alappenzkerek);
                                        adatok.afalist[i].netto = Math.Round(adatok.afalist[i].brutto / (1 + adatok.afalist[i].afa_ertek / 100), alappenzkerek);
                                        adatok.afalist[i].afa = adatok.afalist[i].brutto - adatok.afalist[i].netto;
                                        osszafaalap += adatok.afalist[i].netto;
                                        osszafabrutto += adatok.afalist[i].brutto;
                                        osszafaafa += adatok.afalist[i].afa;
                                        // Rate name, net, VAT and gross each use default ToString,
                                        // so they show as many decimals as the rounded values
                                        // have.
                                        formGraphics.DrawString(adatok.afalist[i].afanev, printFont, new SolidBrush(Color.Black),
                                                                           new RectangleF(xoffset, winnyomoffset, szelesseg, printFont.Height),
                                                                           drawformatleft);
                                        formGraphics.DrawString(adatok.afalist[i].netto.ToString(), printFont, new SolidBrush(Color.Black),
                                                                           new RectangleF(Convert.ToInt32(0.31 * szelesseg) + xoffset, winnyomoffset, szelesseg, printFont.Height),
                                                                           drawformatleft);
                                        formGraphics.DrawString(adatok.afalist[i].afa.ToString(), printFont, new SolidBrush(Color.Black),
                                                                           new RectangleF(Convert.ToInt32(0.58 * szelesseg) + xoffset, winnyomoffset, szelesseg, printFont.Height),
                                                                           drawformatleft);
                                        formGraphics.DrawString(adatok.afalist[i].brutto.ToString(), printFont, new SolidBrush(Color.Black),
                                                                           new RectangleF(xoffset, winnyomoffset, szelesseg, printFont.Height),
                                                                           drawformatright);
                                        winnyomoffset += Convert.ToInt32(printFont.Height) + 1;
                                    }
                                    // The totals row uses the bold font, then a separator closes
                                    // the table.
                                    formGraphics.DrawString(aktnyelv == 0 ? Program.szava("Összesen") : Program.szava("Összesen", aktnyelv), printFontBold, new SolidBrush(Color.Black),
                                                                       new RectangleF(xoffset, winnyomoffset, szelesseg, printFont.Height),
                                                                       drawformatleft);
                                    formGraphics.DrawString(osszafaalap.ToString(), printFontBold, new SolidBrush(Color.Black),
                                                                       new RectangleF(Convert.ToInt32(0.31 * szelesseg) + xoffset, winnyomoffset, szelesseg, printFont.Height),
                                                                       drawformatleft);
                                    formGraphics.DrawString(osszafaafa.ToString(), printFontBold, new SolidBrush(Color.Black),
                                                                       new RectangleF(Convert.ToInt32(0.58 * szelesseg) + xoffset, winnyomoffset, szelesseg, printFont.Height),
                                                                       drawformatleft);
                                    formGraphics.DrawString(osszafabrutto.ToString(), printFontBold, new SolidBrush(Color.Black),
                                                                       new RectangleF(xoffset, winnyomoffset, szelesseg, printFont.Height),
                                                                       drawformatright);
                                    winnyomoffset += Convert.ToInt32(printFontBold.Height) + 1;
                                    using (Pen p = new Pen(Color.Black))
                                    {
                                        formGraphics.DrawLine(p, xoffset, winnyomoffset + 5, szelesseg + xoffset, winnyomoffset + 5);
                                        winnyomoffset += 10;
                                    }
                                }

                                    // Shows the total before cash rounding as szamlaosszeg −
                                    // kerekiteszosszeg, formatted by Program.szamformaz. For
                                    // example, a payable amount of 1760 with a rounding of −2
                                    // shows 1762 here, −2 on the rounding row and 1760 as payable.
                                    formGraphics.DrawString(aktnyelv == 0 ? Program.szava("Összesen") : Program.szava("Összesen", aktnyelv), printFont, new SolidBrush(Color.Black),
                                                           new RectangleF(xoffset, winnyomoffset, szelesseg, printFont.Height),
                                                           drawformatleft);
                                    formGraphics.DrawString(Program.szamformaz(Math.Round(adatok.szamlaosszeg - adatok.kerekiteszosszeg,alappenzkerek)) + alappenznem, printFont, new SolidBrush(Color.Black),
                                                               new RectangleF(xoffset, winnyomoffset, szelesseg, printFont.Height),
                                                               drawformatright);
                                    winnyomoffset += printFont.Height + 1;

                                    // The rounding row appears only when there is a rounding
                                    // difference.
                                    if (adatok.kerekiteszosszeg != 0)
                                    {                                        
                                        formGraphics.DrawString(aktnyelv == 0 ? Program.szava("Kerekítés") : Program.szava("Kerekítés", aktnyelv), printFont, new SolidBrush(Color.Black),
                                                               new RectangleF(xoffset, winnyomoffset, szelesseg, printFont.Height),
                                                               drawformatleft);
                                        formGraphics.DrawString(Program.szamformaz(Math.Round(adatok.kerekiteszosszeg,alappenzkerek) ) + alappenznem, printFont, new SolidBrush(Color.Black),
                                                                   new RectangleF(xoffset, winnyomoffset, szelesseg, printFont.Height),
                                                                   drawformatright);
                                        winnyomoffset += printFont.Height + 1;
                                    }

                                    // A forintkiemel of 2 prints the payable amount in 22-point
                                    // bold; any other value uses 11-point bold. Either way the
                                    // cursor moves by the height of the font used.
                                    if (adatok.forintkiemel == 2)
                                    {
                                        formGraphics.DrawString(aktnyelv == 0 ? Program.szava("Fizetendő") : Program.szava("Fizetendő", aktnyelv), printFontNagy, new SolidBrush(Color.Black),
                                                                       new RectangleF(xoffset, winnyomoffset, szelesseg, printFontNagy.Height),
                                                                       drawformatleft);
                                        formGraphics.DrawString(Program.szamformaz(Math.Round(adatok.szamlaosszeg, alappenzkerek)) + alappenznem, printFontNagy, new SolidBrush(Color.Black),
                                                                   new RectangleF(xoffset, winnyomoffset, szelesseg, printFontNagy.Height),
                                                                   drawformatright);
                                        winnyomoffset += printFontNagy.Height + 1;
                                    }
                                    else
                                    {
                                        formGraphics.DrawString(aktnyelv == 0 ? Program.szava("Fizetendő") : Program.szava("Fizetendő", aktnyelv), printFontBold, new SolidBrush(Color.Black),
                                                                       new RectangleF(xoffset, winnyomoffset, szelesseg, printFontBold.Height),
                                                                       drawformatleft);
                                        formGraphics.DrawString(Program.szamformaz(Math.Round(adatok.szamlaosszeg, alappenzkerek)) + alappenznem, printFontBold, new SolidBrush(Color.Black),
                                                                   new RectangleF(xoffset, winnyomoffset, szelesseg, printFontBold.Height),
                                                                   drawformatright);
                                        winnyomoffset += printFontBold.Height + 1;
                                    }

                                    // The euro amount prints only when a rate is set and the
                                    // receipt is not a hotel receipt.
                                    if (euroar != null && adatok.vanhotel!=1)
                                    {
                                        if (adatok.eurokiemel == 2)
                                        {
                                            formGraphics.DrawString(Program.szava("Eu:"), printFontNagy, new SolidBrush(Color.Black),
                                                                       new RectangleF(xoffset, winnyomoffset, szelesseg, printFontNagy.Height),
                                                                       drawformatleft);
                                            // The payable amount divided by the rate, rounded to
                                            // two decimals; for example, 1760 at a rate of 400
                                            // prints "4.4 €", because the default ToString drops
                                            // trailing zeros. eurokiemel 2 selects the large font,
                                            // as forintkiemel does above.
                                            formGraphics.DrawString(Math.Round(adatok.szamlaosszeg / euroar.Value, 2).ToString() + " €", printFontNagy, new SolidBrush(Color.Black),
                                                                       new RectangleF(xoffset, winnyomoffset, szelesseg, printFontNagy.Height),
                                                                       drawformatright);
                                            winnyomoffset += printFontNagy.Height + 1;
                                        }
                                        else
                                        {
                                            formGraphics.DrawString(Program.szava("Eu:"), printFontBold, new SolidBrush(Color.Black),
                                                                       new RectangleF(xoffset, winnyomoffset, szelesseg, printFontBold.Height),
                                                                       drawformatleft);
                                            formGraphics.DrawString(Math.Round(adatok.szamlaosszeg / euroar.Value, 2).ToString() + " €", printFontBold, new SolidBrush(Color.Black),
                                                                       new RectangleF(xoffset, winnyomoffset, szelesseg, printFontBold.Height),
                                                                       drawformatright);
                                            winnyomoffset += printFontBold.Height + 1;
                                        }
                                    }

                                    // Invoice info and then footer text are passed to
                                    // htmlfeldolgoz2 in that order, each with its own alignment
                                    // setting.
                                    htmlfeldolgoz2(adatok.szamlainfo, formGraphics, szelesseg, adatok.szamlainforendez);

                                    htmlfeldolgoz2(adatok.lablec, formGraphics, szelesseg, adatok.lablecrendez);

                                    // The payment methods text is drawn as a wrapped left-aligned
                                    // paragraph, only when non-empty.
                                    if (adatok.fizetoeszkozok != "")
                                    {
                                        stringSize = formGraphics.MeasureString(adatok.fizetoeszkozok, printFont, szelesseg,
                                                           drawformatleft);
                                        formGraphics.DrawString(adatok.fizetoeszkozok, printFont, new SolidBrush(Color.Black),
                                                           new RectangleF(xoffset, winnyomoffset, szelesseg, stringSize.Height),
                                                           drawformatleft);
                                        winnyomoffset += Convert.ToInt32(stringSize.Height) + 1;
                                    }

                                    // The extra text, such as the pre-receipt marker, is centred
                                    // in bold within a single-line rectangle.
                                    if (adatok.extraszoveg != "")
                                    {
                                        formGraphics.DrawString(adatok.extraszoveg, printFontBold, new SolidBrush(Color.Black),
                                                               new RectangleF(xoffset, winnyomoffset, szelesseg, printFontBold.Height),
                                                               drawformatcenter);
                                        winnyomoffset += printFontBold.Height + 1;
                                    }

                                    try
                                    {
                                        // Barcodes print only when vonalkodnyom is 1 and viptipus
                                        // is not 1. Any exception in this block is logged, and the
                                        // barcodes still to be drawn are skipped.
                                        if (vonalkodnyom == 1 && viptipus != 1)
                                        {

                                            // The pattern string picks the table for each of the
                                            // twelve encoded digits in order. Each table entry is
                                            // seven modules, and '1' means a bar. The pattern is
                                            // fixed and does not depend on any digit of the code.
                                            String alapstr = "LLGGLGRRRRRR";
                                            String[] LHODD = new String[10] { "0001101", "0011001", "0010011", "0111101", "0100011", "0110001", "0101111", "0111011", "0110111", "0001011" };
                                            String[] LHODT = new String[10] { "0100111", "0110011", "0011011", "0100001", "0011101", "0111001", "0000101", "0010001", "0001001", "0010111" };
                                            String[] GROUP = new String[10] { "1110010", "1100110", "1101100", "1000010", "1011100", "1001110", "1010000", "1000100", "1001000", "1110100" };
                                            // A 2-pixel pen with 2-pixel module steps makes each
                                            // module exactly one bar width.
                                            using (Pen p = new Pen(Color.Black, 2))
                                            {
                                                // Rates are merged before the barcodes are made.
                                                // When the tip-to-barcode option is on, the tip is
                                                // shared out by each rate's share of brutto. For
                                                // example, with a brutto of 2000, a rate of 500 and
                                                // a tip of 200, that rate gets 50. A brutto of 0
                                                // has no share to give.
                                                ObservableCollection<afabonttype> osszevont = afaosszevonas(adatok.afalist);
                                                if (borravalovonal == 1 && adatok.borravalo > 0 && brutto != 0)
                                                {
                                                    //kiszámoljuk a borravaló arányát
                                                    for (int i = 0; i < osszevont.Count; i++)
                                                    {
                                                        osszevont[i].brutto += Math.Round(osszevont[i].brutto / brutto * adatok.borravalo, alappenzkerek);
                                                        // After the tip share is added to a rate's gross,
                                                        // net and VAT are recomputed with the same formula
                                                        // as the VAT table, so net plus VAT still equals the
                                                        // new gross.
                                                        osszevont[i].netto = Math.Round(osszevont[i].brutto / (1 + osszevont[i].afa_ertek / 100), alappenzkerek);
                                                        osszevont[i].afa = osszevont[i].brutto - osszevont[i].netto;
                                                    }

                                                }
                                                // Each merged rate gets its own barcode from its
                                                // gross amount, VAT rate and service flag. A rate
                                                // for which getvonalkod returns an empty string is
                                                // skipped without moving the cursor.
                                                for (int i = 0; i < osszevont.Count; i++)
                                                {
                                                    // The result is read as one character per digit. Its
                                                    // first character is not encoded, and the next
                                                    // twelve follow alapstr. A non-digit character, or a
                                                    // string longer than thirteen, throws into the catch
                                                    // below.
                                                    string tsz = getvonalkod(osszevont[i].brutto, osszevont[i].afa_ertek, osszevont[i].szervizdije);
                                                    if (tsz != "")
                                                    {

                                                        // Each barcode is 70 pixels tall. Its left edge is
                                                        // placed to centre a 205-pixel block in the
                                                        // printable width; for example, szelesseg 295 gives
                                                        // startpos = xoffset + 45.
                                                        int maga = 70;
                                                        int startpos = xoffset + (szelesseg - 205) / 2;

                                                        // A fixed "2" is printed in a 14-pixel box left of
                                                        // the start bars, at the height of the digit row.
                                                        formGraphics.DrawString("2", printFont, new SolidBrush(Color.Black),
                                                            new RectangleF(startpos - 14, winnyomoffset + maga - printFont.Height, 14, printFont.Height),
                                                            drawformatleft);
                                                        // The start guard is two full-height bars 4 pixels
                                                        // apart. The first digit then begins 2 pixels after
                                                        // the second bar.
                                                        formGraphics.DrawLine(p, startpos, winnyomoffset + 5, startpos, winnyomoffset + maga);
                                                        startpos += 4;
                                                        formGraphics.DrawLine(p, startpos, winnyomoffset + 5, startpos, winnyomoffset + maga);
                                                        startpos += 2;

                                                        // Each encoded digit takes 7 modules × 2 pixels = 14
                                                        // pixels. Its text is printed below its own bars in
                                                        // a 14-pixel box.
                                                        for (int y = 1; y < tsz.Length; y++)
                                                        {
                                                            string tszgr = "";
                                                            // The table is chosen by the pattern letter for this
                                                            // position, and the digit's value indexes into it. A
                                                            // digit 3 at an 'L' position draws LHODD[3].
                                                            if (alapstr[y - 1] == 'L')
                                                            {
                                                                tszgr = LHODD[Convert.ToInt32(tsz.Substring(y, 1))];
                                                            }
                                                            if (alapstr[y - 1] == 'G')
                                                            {
                                                                tszgr = LHODT[Convert.ToInt32(tsz.Substring(y, 1))];
                                                            }
                                                            if (alapstr[y - 1] == 'R')
                                                            {
                                                                tszgr = GROUP[Convert.ToInt32(tsz.Substring(y, 1))];
                                                            }
                                                            formGraphics.DrawString(tsz.Substring(y, 1), printFont, new SolidBrush(Color.Black),
                                                                                                new RectangleF(startpos,
                                                                                                 winnyomoffset + maga - printFont.Height, 14, printFont.Height),
                                                                                                drawformatleft);

                                                            // Data bars stop one font height above the bottom,
                                                            // leaving room for the digit text, while guard bars
                                                            // run the full 70 pixels. The step moves 2 pixels
                                                            // per module whether or not a bar is drawn, so
                                                            // spaces keep their width.
                                                            for (int z = 0; z < tszgr.Length; z++)
                                                            {
                                                                if (tszgr[z] == '1')
                                                                {
                                                                    formGraphics.DrawLine(p, startpos, winnyomoffset + 5, startpos, winnyomoffset + maga - printFont.Height);
                                                                }
                                                                startpos += 2;
                                                            }

                                                            // After the sixth encoded digit, a middle guard is
                                                            // drawn: a 2-pixel gap, two full-height bars 4
                                                            // pixels apart, then 4 more pixels before the
                                                            // seventh digit.
                                                            if (y == 6)
                                                            {
                                                                startpos += 2;

                                                                //középső védő csík
                                                                formGraphics.DrawLine(p, startpos, winnyomoffset + 5, startpos, winnyomoffset + maga);
                                                                startpos += 4;
                                                                formGraphics.DrawLine(p, startpos, winnyomoffset + 5, startpos, winnyomoffset + maga);
                                                                startpos += 4;

                                                            }
                                                        }

                                                        // The end guard is two full-height bars. The cursor
                                                        // then moves below the bars, the digit row and a
                                                        // 1-pixel gap.
                                                        formGraphics.DrawLine(p, startpos, winnyomoffset + 5, startpos, winnyomoffset + maga);
                                                        startpos += 4;
                                                        formGraphics.DrawLine(p, startpos, winnyomoffset + 5, startpos, winnyomoffset + maga);
                                                        winnyomoffset += maga + 5 + Convert.ToInt32(printFont.Height) + 1;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception E)
                                    {
                                        Program.SelviDor.hiba(E.Message + E.StackTrace, 1);
                                    }

                                    try
                                    {
                                        // The fiscal QR code is drawn at 150x150 px, centred on
                                        // the width after xoffset. A failure is only logged.
                                        if (adatok.fiscat != "")
                                        {
                                            // QRCoder encodes the text with error correction level
                                            // Q. GetGraphic(20) renders 20 pixels per module, and
                                            // the bitmap is then scaled into the fixed 150×150
                                            // box.
                                            QRCoder.QRCodeGenerator qrGenerator = new QRCoder.QRCodeGenerator();
                                            QRCoder.QRCodeData qrCodeData = qrGenerator.CreateQrCode(adatok.fiscat, QRCoder.QRCodeGenerator.ECCLevel.Q);
                                            QRCoder.QRCode qrCode = new QRCoder.QRCode(qrCodeData);
                                            System.Drawing.Bitmap qrCodeImage = qrCode.GetGraphic(20);
                                            RectangleF elmeret = new RectangleF((szelesseg - 150) / 2 + xoffset, winnyomoffset, 150, 150);
                                            formGraphics.DrawImage(qrCodeImage, elmeret);
                                            // All four QR objects are disposed once drawn. On an
                                            // exception they are left to the garbage collector and
                                            // the error is logged.
                                            qrCodeImage.Dispose(); qrCode.Dispose(); qrCodeData.Dispose(); qrGenerator.Dispose();
                                            winnyomoffset += 150;
                                        }
                                    }
                                    catch (Exception E)
                                    {
                                        Program.SelviDor.hiba(E.Message + E.StackTrace, 1);
                                    }


                                    // For any viptipus other than −1, a blank line and a separator
                                    // are added after the codes.
                                    if (viptipus != -1)
                                    {
                                        winnyomoffset += printFont.Height;
                                        using (Pen p = new Pen(Color.Black))
                                        {
                                            formGraphics.DrawLine(p, xoffset, winnyomoffset + 5, szelesseg + xoffset, winnyomoffset + 5);
                                            winnyomoffset += 10;
                                        }
                                    }

                                    // Leaves vege_sor_szam empty lines at the bottom, counted in
                                    // regular font heights, the same way as at the top.
                                    winnyomoffset += adatok.vege_sor_szam * printFont.Height;

                                    // A tiny 3-point dot is the last thing drawn. It sits at the
                                    // cursor below the trailing blank lines, so the lowest point
                                    // on the page carries a mark.
                                    using (Font apro = new Font("Calibri", 3))
                                    formGraphics.DrawString(".", apro, new SolidBrush(Color.Black),
                                       new RectangleF(xoffset, winnyomoffset, szelesseg, printFont.Height),
                                       drawformatleft);
                                }
                                finally
                                {
                                    // The page Graphics and fonts are disposed here even on error, so
                                    // they must not be used after this method returns.
                                    if (formGraphics != null) ((IDisposable)formGraphics).Dispose();
                                    // The fonts created at the start are released here, even when
                                    // a block threw.
                                    printFont.Dispose(); printFontBold.Dispose(); printFontItalic.Dispose(); printFontNagy.Dispose();
                                }
                            }
                        }
                    }
                    catch (Exception E)
                    {
                        // Any error that the inner blocks do not handle ends this page's drawing.
                        // The fixed message is added to fizetesvalasz.hibalista, and the full
                        // details are logged through Program.SelviDor.hiba.
                        fizetesvalasz.hibalista.Add("Számla nyomtatás sikertelen!");
                        Program.SelviDor.hiba(E.Message + E.StackTrace, 1);
                    }
                }
                         
    }
}
