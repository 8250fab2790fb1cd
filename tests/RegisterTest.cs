/*
 * Checks the terminal registration page and the kiosk picture endpoint on the running service. The
 * page asks for a code until the right one is posted; then it sends back a JPEG and stores a hash
 * for the new terminal 2.
 */
using System.Collections.Generic;
using System.Net.Http;
using Xunit;

namespace SelviDor.Tests
{
    public class RegisterTest
    {
        [Fact]
        public void RegisterAsksForThePasswordThenHandsOutATerminalCode()
        {
            using (new Szerviz())
            {
                var http = Szerviz.Http;
                Assert.Contains("type=\"password\"", http.GetStringAsync("register").Result);
                var rossz = http.PostAsync("register", new StringContent("kod=rossz")).Result;
                Assert.Contains("type=\"password\"", rossz.Content.ReadAsStringAsync().Result);

                var jo = http.PostAsync("register", new StringContent("kod=REGISTER_PASSWORD")).Result;
                byte[] kep = jo.Content.ReadAsByteArrayAsync().Result;
                Assert.StartsWith("image/jpeg", jo.Content.Headers.ContentType.ToString());
                // Every JPEG file opens with the bytes FF D8.
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, new[] { kep[0], kep[1] });
                // the code's hash is stored after the picture is sent
                Szerviz.Varakozik(() => Szerviz.Ertek("SELECT emai FROM gep WHERE gepid = 2") is string, 10, "gep 2");
                // The stored value is 32 lowercase hex digits.
                Assert.Matches("^[0-9a-f]{32}$", (string)Szerviz.Ertek("SELECT emai FROM gep WHERE gepid = 2"));
            }
        }

        [Fact]
        public void KioskkepSendsTheStoredPicture()
        {
            using (new Szerviz())
            {
                // Pictures are stored base64-encoded next to their hashes, bound as @p0 and @p1.
                Szerviz.Sql("INSERT INTO kiosk_kepek (kiosk1, kiosk1hash, kiosk2, kiosk2hash) VALUES (@p0, 'h1', @p1, 'h2')",
                    System.Convert.ToBase64String(new byte[] { 1, 2, 3 }), System.Convert.ToBase64String(new byte[] { 4, 5 }));
                // Asking by hash h2 returns the decoded bytes of the second picture.
                Assert.Equal(new byte[] { 4, 5 }, Szerviz.Http.GetByteArrayAsync("kioskkep/h2").Result);
                // An unknown hash gets an empty body.
                Assert.Empty(Szerviz.Http.GetByteArrayAsync("kioskkep/nincs").Result);
            }
        }
    }
}
