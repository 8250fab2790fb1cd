/*
 * Feeds jobs to the service from a node script on port 9292, which serves the jobs in a file and
 * prints every request it receives. The test checks that the service logs in, turns both jobs into
 * orders and confirms them in one call. After the script is killed and restarted, the test checks
 * that the service logs in a second time.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace SelviDor.Tests
{
    public class PlatformTest
    {
        [Fact]
        public void PlatformJobsBecomeOrdersAndTheServiceReconnects()
        {
            string jobs = Path.GetTempFileName();
            string rendeles = "{\"asztalid\": -2, \"asztalnev\": \"S2lvc2sgIzE3\", \"helyszinid\": 16, \"userid\": 1, \"rendelesek\": [{\"termekkiszerelesid\": 202, \"darab\": 1, \"extra_modos\": \"\", \"modositok\": []}]}";
            File.WriteAllText(jobs, "[" + string.Join(",", new[] { 9001, 9002 }.Select(id =>
                "{\"jobType\": \"fruitOrder\", \"jobID\": " + id + ", \"validUntil\": \"2030-01-31T12:00:00Z\", \"data\": {\"orderUUID\": \"" + id + "\", \"fruitOrder\": " + rendeles + "}}")) + "]");
            var sorok = new List<string>();
            // The script starts before the service so the first login finds it; sorok collects
            // everything it prints.
            Process platform = Szerviz.Csonk("platform.js", 9292, jobs, sorok);
            try
            {
                using (var szerviz = new Szerviz(new Dictionary<string, string> { { "brandappapi", "uuid-1" }, { "brandappurl", "http://127.0.0.1:9292" } }))
                {
                    Szerviz.Torzsadatok();
                    Szerviz.Varakozik(() => Szerviz.Hany(sorok, "confirmJobs") > 0, 30, "confirmJobs");
                    Assert.Contains("{\"login\":{\"uuid\":\"uuid-1\"}}", sorok);
                    // A single confirmJobs request carries both job ids.
                    string confirm = sorok.Single(s => s.Contains("confirmJobs"));
                    Assert.Contains("\"jobID\":9001", confirm);
                    Assert.Contains("\"jobID\":9002", confirm);
                    Assert.Equal(2L, Szerviz.Ertek("SELECT COUNT(*) FROM asztal_rendeles WHERE virt_nev = 'Kiosk #17'"));

                    platform.Kill();
                    platform.WaitForExit();
                    // An empty job list, so the restarted script hands out no more orders.
                    File.WriteAllText(jobs, "[]");
                    platform = Szerviz.Csonk("platform.js", 9292, jobs, sorok);
                    // the watchdog reconnects at the latest when 70 s of silence meet its 30 s tick
                    Szerviz.Varakozik(() => Szerviz.Hany(sorok, "login") == 2, 130, "a second login");
                    // The service process survived the outage.
                    Assert.True(szerviz.Fut);
                }
            }
            finally { Szerviz.Leallit(platform); }
        }
    }
}
