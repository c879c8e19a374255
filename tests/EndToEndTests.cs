/*
 * Launches the whole program through ProgramRun with variants of sample.xml and judges the result
 * from the portal's JSON state, the database row, Results.txt and the log. Most cases pass through
 * ProgramRun.Auto, so the run starts by itself and exits when done. Successful runs are awaited
 * until exit; refused runs are judged by polling the log and by finding no new prescription and no
 * Results.txt.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace sGeoponos.Tests
{
    /// <summary>
    /// The program run whole against the portal and SQL Server stand-ins that stubs/setup starts.
    /// </summary>
    public class EndToEndTests
    {
        /// <summary>
        /// Polls every half second, so 60 seconds means at most 120 sleeps; done is checked once
        /// more after the loop, so a condition met during the last sleep still counts.
        /// </summary>
        static bool Until(Func<bool> done, int seconds)
        {
            for (int i = 0; i < seconds * 2 && !done(); i++)
                Thread.Sleep(500);
            return done();
        }

        /// <summary>
        /// Takes the number from the " 4711 -&gt; number" line; with no match it returns an empty
        /// string, and Prescription then finds nothing.
        /// </summary>
        static string Number(ProgramRun run)
        {
            Assert.NotNull(run.Results);
            return Regex.Match(run.Results, @" 4711 -> (\S+)").Groups[1].Value;
        }

        [Fact]
        public void A_registered_customer_s_prescription_is_finalized_and_recorded()
        {
            // The 23-character phrase repeated ten times gives 230 characters, cut to 200, which
            // is more than the 150 the portal is expected to keep.
            string instructions = string.Concat(Enumerable.Repeat("Οδηγία ψεκασμού 12345. ", 10)).Substring(0, 200);
            using (var run = new ProgramRun(xml => ProgramRun.Auto(xml).Replace("Ψεκασμός νωρίς το πρωί.", instructions)))
            {
                Assert.True(run.Exited(240), "the program exits by itself");
                string number = Number(run);
                var p = ProgramRun.Prescription(number);
                Assert.Equal("agrotech", (string)p["user"]);
                Assert.Equal("123456789 - ΠΑΠΑΔΟΠΟΥΛΟΣ ΓΙΩΡΓΟΣ", (string)p["customer"]);
                Assert.Equal("01/08/2026", (string)p["date"]);
                Assert.Equal("Ψεκασμός ελαιώνα", (string)p["comments"]);
                Assert.False((bool)p["sold"]);

                var lines = p["lines"].Cast<JObject>().ToList();
                Assert.Equal(2, lines.Count);
                // One entry per prescriptionLine property, twenty in all.
                Assert.All(lines, line => Assert.Equal(20, line.Count));
                Assert.Equal("ΤΥΡΝΑΒΟΥ", (string)lines[0]["Δήμος *"]);
                Assert.Equal("Ελιά (Olea europaea)", (string)lines[0]["Καλλιέργεια *"]);
                Assert.Equal("Deltamethrin (δελταμεθρίνη)", (string)lines[0]["Δραστική Ουσία *"]);
                Assert.Equal("50 ml/100 lt", (string)lines[0]["Δοσολογία"]);
                Assert.True((bool)lines[0]["Χρήση από τον Ιδιο"]);
                Assert.Equal(instructions.Substring(0, 150), (string)lines[0]["Λοιπές Οδηγίες"]);
                Assert.Equal("Τομάτα υπαίθρια", (string)lines[1]["Καλλιέργεια *"]);
                Assert.Equal("Copper hydroxide (υδροξείδιο του χαλκού)", (string)lines[1]["Δραστική Ουσία *"]);
                Assert.False((bool)lines[1]["Χρήση από τον Ιδιο"]);
                Assert.Equal("987654321", (string)lines[1]["Επιλογη Χρήστη"]);
                Assert.Equal("Όχι σε ώρες ζέστης.", (string)lines[1]["Λοιπές Οδηγίες"]);

                // The database row gets the same number the portal issued.
                Assert.Equal(number, (string)DatabaseTests.Row(4711)["DiFySyntagh"]);
                foreach (string step in new[] { "Procedure Started", "Logged In!", "Ο πελάτης έχει καταχωρηθεί!", "LINE 1", "UPDATE geoponos.dbo" })
                    Assert.Contains(step, run.Log);
            }
        }

        [Fact]
        public void A_direct_sale_is_invoiced_printed_and_recorded()
        {
            // The invoice number and date are changed so the assertions prove they come from
            // sample.xml.
            using (var run = new ProgramRun(xml => ProgramRun.Auto(xml).Replace("<mCommand>Οριστικοποίηση", "<mCommand>Άμεση Πώληση")
                .Replace("<mInvoiceNumber>A-1001", "<mInvoiceNumber>B-2002").Replace("<mInvoiceDate>01/08/2026", "<mInvoiceDate>02/08/2026")))
            {
                Assert.True(run.Exited(240), "the program exits by itself");
                string number = Number(run);
                var p = ProgramRun.Prescription(number);
                Assert.True((bool)p["sold"]);
                Assert.Equal("B-2002", (string)p["invoice"]["number"]);
                Assert.Equal("02/08/2026", (string)p["invoice"]["date"]);
                Assert.True((bool)p["printed"]);
                Assert.Equal(2, p["lines"].Count());

                string today = DateTime.Now.ToString("yyyy-MM-dd");
                var row = DatabaseTests.Row(4711);
                Assert.Equal(number, (string)row["DiFySyntagh"]);
                Assert.Equal(today, (string)row["DiFyHmeraSyn"]);
                Assert.Equal(today, (string)row["DiFyHmeraOn"]);
            }
        }

        [Fact]
        public void An_unknown_customer_is_registered_then_prescribed()
        {
            // A random nine-digit AFM, so the portal does not already know the customer from an
            // earlier run.
            string afm = new Random().Next(100000000, 999999999).ToString();
            using (var run = new ProgramRun(xml => ProgramRun.Auto(xml).Replace("<mAFM>123456789", "<mAFM>" + afm)
                .Replace("ΠΑΠΑΔΟΠΟΥΛΟΣ", "ΝΙΚΟΛΑΟΥ").Replace("ΓΙΩΡΓΟΣ", "ΜΑΡΙΑ")))
            {
                Assert.True(run.Exited(300), "the program exits by itself");
                var customer = ProgramRun.Portal["customers"][afm];
                Assert.Equal("ΝΙΚΟΛΑΟΥ", (string)customer["last"]);
                Assert.Equal("ΜΑΡΙΑ", (string)customer["first"]);
                var p = ProgramRun.Prescription(Number(run));
                Assert.Equal(afm + " - ΝΙΚΟΛΑΟΥ ΜΑΡΙΑ", (string)p["customer"]);
                Assert.Equal(2, p["lines"].Count());
            }
        }

        [Fact]
        public void A_customer_the_portal_refuses_ends_the_run_with_no_lines()
        {
            int before = ProgramRun.Count;
            // A five-digit AFM, which the portal refuses.
            using (var run = new ProgramRun(xml => ProgramRun.Auto(xml).Replace("<mAFM>123456789", "<mAFM>12345")))
            {
                // Waits until "REFRESHED 1" appears twice, once for each registration pass, then
                // allows three more seconds for any line to begin before asserting none did.
                Assert.True(Until(() => Regex.Matches(run.Log, "REFRESHED 1").Count == 2, 180), "both passes register");
                Thread.Sleep(3000);
                Assert.DoesNotContain("LINE 0", run.Log);
                Assert.Null(run.Results);
                Assert.Equal(before, ProgramRun.Count);
            }
        }

        [Fact]
        public void A_refused_prescription_is_not_recorded_and_an_unlisted_crop_is_logged()
        {
            int before = ProgramRun.Count;
            string row = DatabaseTests.Row(4711).ToString();
            // An empty cause makes the portal refuse the prescription, and a crop it does not list
            // never opens its list, which the log reports as a 30-second timeout.
            using (var run = new ProgramRun(xml => ProgramRun.Auto(xml).Replace("<mAitia>Δάκος</mAitia>", "<mAitia></mAitia>")
                .Replace("<mKalliergia>Τομάτα<", "<mKalliergia>Ανανάς<")))
            {
                Assert.True(run.Exited(300), "the program exits by itself");
                string log = run.Log;
                int timeout = log.IndexOf("Timed out after 30 seconds");
                Assert.True(timeout > 0, "the crop list that never opens is logged");
                // Searching from the timeout's position shows the product field was reached after
                // it.
                Assert.True(log.IndexOf("Σκεύασμα * - ID", timeout) > timeout, "the line goes on");
                Assert.Null(run.Results);
                Assert.Equal(before, ProgramRun.Count);
                Assert.Equal(row, DatabaseTests.Row(4711).ToString());
            }
        }

        [Fact]
        public void A_missing_or_malformed_sample_xml_is_reported()
        {
            // A null change deletes sample.xml.
            using (var run = new ProgramRun(null))
                Assert.True(Until(() => run.Log.Contains("Δεν βρέθηκε το αρχείο sample.xml!"), 60));
            // "fast" cannot be read into the int mSpeed.
            using (var run = new ProgramRun(xml => xml.Replace("<mSpeed>1000", "<mSpeed>fast")))
                Assert.True(Until(() => run.Log.Contains("There is an error in XML document"), 60));
        }
    }
}
