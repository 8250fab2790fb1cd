/*
 * Checks the kitchen tickets a kiosk order prints. Printer 1 is a type-1 printer at the printer
 * script's address, and its template lists products 100 and 200, so the pizza and the cola print
 * while the linked box does not. A second order in a new round prints only its own line, followed
 * by a separate ticket for the round.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace SelviDor.Tests
{
    public class KonyhaTest
    {
        [Fact]
        public void KioskOrdersPrintTheirNewLinesAndTheRoundStartTicket()
        {
            string fajl = Path.GetTempFileName();
            using (new Szerviz())
            {
                Process nyomtato = Szerviz.Csonk("nyomtato.js", 9191, fajl);
                try
                {
                    Szerviz.Torzsadatok();
                    Szerviz.Sql(@"INSERT INTO printer (printerid, printernev, tipus, ip, karakterszam) VALUES (1, 'konyha', 1, '127.0.0.1:9191', 42);
                        INSERT INTO printer_sablon (printersablonid, termek_id, printer_id) VALUES (1, '100,200', 1);
                        INSERT INTO modosito VALUES (7, 'Extra sajt');");
                    // The order reply's nyomtatas field must end in Sikeres.
                    Assert.EndsWith("Sikeres", (string)Newtonsoft.Json.Linq.JObject.Parse(Szerviz.Post("kioskorder", Szerviz.Rendeles()))["nyomtatas"]);
                    string blokk = File.ReadAllText(fajl, Encoding.ASCII);
                    Assert.Contains("Terasz 5", blokk);
                    Assert.Contains("1 x Margherita pizza", blokk);
                    Assert.Contains("+ Extra sajt", blokk);
                    // ASCII decoding turns the accented letter in the cola's name into '?', so
                    // only the first letter is matched.
                    Assert.Contains("2 x K", blokk);
                    Assert.DoesNotContain("Pizzadoboz", blokk);

                    // The file is emptied so that only the second order's output is read.
                    File.WriteAllText(fajl, "");
                    // A round-2 order for three colas with an encoded extra note and ujaktivkor 2.
                    Szerviz.Post("kioskorder", "{\"asztalid\": 5, \"helyszinid\": 16, \"ujaktivkor\": 2, \"rendelesek\": [{\"termekkiszerelesid\": 202, \"darab\": 3, \"kor\": 2, \"extra_modos\": \"amVnZXM=\", \"modositok\": []}]}");
                    blokk = File.ReadAllText(fajl, Encoding.ASCII);
                    Assert.DoesNotContain("Margherita", blokk);
                    // The file is split on this control sequence into tickets: the first holds the
                    // line and its note after '!', and the second holds the round number and the
                    // line again.
                    string[] blokkok = blokk.Split(new[] { "\x1DV\x01" }, System.StringSplitOptions.RemoveEmptyEntries);
                    Assert.Equal(2, blokkok.Length);
                    Assert.Contains("3 x K", blokkok[0]);
                    Assert.Contains("! jeges", blokkok[0]);
                    Assert.Contains("2. k", blokkok[1]);
                    Assert.Contains("3 x K", blokkok[1]);
                }
                finally { Szerviz.Leallit(nyomtato); }
            }
        }
    }
}
