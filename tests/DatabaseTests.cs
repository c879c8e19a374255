/*
 * Checks frmMain's private mLogResult, which writes a Results.txt line ending "<id> -> <number>"
 * and then sets the prescription number and dates on the DiatheshFytoprostateytikvn row whose
 * DiFyCode is mGeoponosID. The row is read back from the JSON file at State. Each test builds its
 * sample.xml through Beside and reaches private methods through FormTests.Call.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace sGeoponos.Tests
{
    /// <summary>
    /// mLogResult against the SQL Server stand-in that stubs/setup starts; its rows are in
    /// its state file.
    /// </summary>
    public class DatabaseTests
    {
        internal const string State = "/tmp/sgeoponos/sqlserver.json";

        /// <summary>
        /// Single throws unless exactly one row has that code.
        /// </summary>
        static JObject Row(JObject tables, int code) =>
            tables["DiatheshFytoprostateytikvn"].Cast<JObject>().Single(r => (int)r["DiFyCode"] == code);

        internal static JObject Row(int code) => Row(JObject.Parse(File.ReadAllText(State)), code);

        /// <summary>
        /// Reads, edits and rewrites the whole file, so the test starts from a known DiFyHmeraOn.
        /// </summary>
        static void SetHmeraOn(int code, string value)
        {
            var tables = JObject.Parse(File.ReadAllText(State));
            Row(tables, code)["DiFyHmeraOn"] = value;
            File.WriteAllText(State, tables.ToString());
        }

        [Theory]
        [InlineData("Οριστικοποίηση", false)]
        [InlineData("Άμεση Πώληση", true)]
        public void The_number_goes_to_Results_txt_and_the_row(string command, bool sold)
        {
            // Ticks make the number differ on every run, so a value left by an earlier run cannot
            // pass the assertion.
            string number = "2026/" + DateTime.Now.Ticks;
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            // A past date lets the test tell whether mLogResult overwrote it: only a direct sale
            // sets it to today.
            SetHmeraOn(4711, "2000-01-01");
            using (var beside = new Beside(xml => xml.Replace("Οριστικοποίηση", command)))
            using (var form = new frmMain())
            {
                var pre = (prescription)FormTests.Call(form, "LoadSettings");
                FormTests.Call(form, "mLogResult", "4711", number, pre);

                Assert.EndsWith(" 4711 -> " + number, beside.Results.TrimEnd());
                var row = Row(4711);
                Assert.Equal(number, (string)row["DiFySyntagh"]);
                Assert.Equal(today, (string)row["DiFyHmeraSyn"]);
                Assert.Equal(sold ? today : "2000-01-01", (string)row["DiFyHmeraOn"]);
            }
        }

        [Fact]
        public void A_refused_login_throws_after_Results_txt_is_written()
        {
            string before = (string)Row(4711)["DiFySyntagh"];
            using (var beside = new Beside(xml => xml.Replace("Ge0ponos!", "wrong")))
            using (var form = new frmMain())
            {
                var pre = (prescription)FormTests.Call(form, "LoadSettings");
                // 18456 is SQL Server's login-failed error; Results.txt is already written by
                // then, while the row keeps its earlier number.
                var ex = Assert.Throws<SqlException>(() => FormTests.Call(form, "mLogResult", "4711", "2026/0000001", pre));

                Assert.Equal(18456, ex.Number);
                Assert.EndsWith(" 4711 -> 2026/0000001", beside.Results.TrimEnd());
                Assert.Equal(before, (string)Row(4711)["DiFySyntagh"]);
            }
        }
    }
}
