using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace sGeoponos.Tests
{
    /// <summary>
    /// Runs the program itself, as its users do: mono sGeoponos.exe as the ordinary user that
    /// stubs/setup creates, on Xvfb, from a folder of its own holding a sample.xml made from the
    /// shipped one. It runs in a session of its own; Dispose ends that whole process group
    /// (the program, chromedriver, Chromium) by its id.
    /// </summary>
    public sealed class ProgramRun : IDisposable
    {
        public const string PortalState = "/tmp/sgeoponos/portal.json";
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "sgeoponos-" + Guid.NewGuid().ToString("N"));
        readonly Process process;

        public ProgramRun(Func<string, string> change)
        {
            Directory.CreateDirectory(Dir);
            foreach (string file in Directory.GetFiles(Beside.Built))
                File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
            string sample = Path.Combine(Dir, "sample.xml");
            if (change == null)
                File.Delete(sample);
            else
                File.WriteAllText(sample, change(File.ReadAllText(sample)));

            string run = "env DISPLAY=:99 MONO_IOMAP=all mono sGeoponos.exe";
            if (Environment.UserName == "root")
            {
                Process.Start("chown", "-R geoponos " + Dir).WaitForExit();
                run = "runuser -u geoponos -- " + run;
            }
            process = Process.Start(new ProcessStartInfo("setsid", run) { WorkingDirectory = Dir, UseShellExecute = false });
        }

        /// <summary>The shipped sample.xml, started at once, closing when done, with short pauses.</summary>
        public static string Auto(string xml) => xml
            .Replace("<mAutostart>false", "<mAutostart>true")
            .Replace("<mCloseOnComplete>false", "<mCloseOnComplete>true")
            .Replace("<mSpeed>1000", "<mSpeed>200");

        public bool Exited(int seconds) => process.WaitForExit(seconds * 1000);

        public string Log => string.Concat(Directory.GetFiles(Dir, "Log_*.txt").Select(File.ReadAllText));

        public string Results => File.Exists(Path.Combine(Dir, "Results.txt")) ? File.ReadAllText(Path.Combine(Dir, "Results.txt")) : null;

        /// <summary>The portal stand-in's state: customers and prescriptions.</summary>
        public static JObject Portal => JObject.Parse(File.ReadAllText(PortalState));

        public static JObject Prescription(string number) =>
            Portal["prescriptions"].Cast<JObject>().SingleOrDefault(p => (string)p["number"] == number);

        public static int Count => Portal["prescriptions"].Count();

        public void Dispose()
        {
            Process.Start("kill", "-KILL -- -" + process.Id).WaitForExit();
            Directory.Delete(Dir, true);
        }
    }
}
