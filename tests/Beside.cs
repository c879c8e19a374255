using System;
using System.IO;
using System.Windows.Forms;

namespace sGeoponos.Tests
{
    /// <summary>
    /// The program reads sample.xml and writes its log and Results.txt beside its executable,
    /// Application.StartupPath, which in-process is the test host's folder. This puts the shipped
    /// sample.xml there, or a changed copy of it, and removes what a test left behind.
    /// </summary>
    public sealed class Beside : IDisposable
    {
        public static readonly string Built = AppDomain.CurrentDomain.BaseDirectory;
        public readonly string Dir = Application.StartupPath;

        public Beside(Func<string, string> change = null)
        {
            string xml = File.ReadAllText(Path.Combine(Built, "sample.xml"));
            File.WriteAllText(Path.Combine(Dir, "sample.xml"), change == null ? xml : change(xml));
            File.Delete(Path.Combine(Dir, "Results.txt"));
        }

        public string Results => File.ReadAllText(Path.Combine(Dir, "Results.txt"));

        public void Dispose()
        {
            File.Delete(Path.Combine(Dir, "sample.xml"));
            File.Delete(Path.Combine(Dir, "Results.txt"));
            foreach (string log in Directory.GetFiles(Dir, "Log_*.txt"))
                File.Delete(log);
        }
    }
}
