/*
 * Exercises frmMain in-process: reading sample.xml, starting from the load handler when autostart
 * is set, and hiding to the tray on minimize. Call reaches private instance methods by reflection,
 * and DatabaseTests use it too; Pump runs the message loop so that Mono's window events arrive
 * before the assertions.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace sGeoponos.Tests
{
    public class FormTests
    {
        /// <summary>
        /// Only non-public instance methods are found; unwrapping TargetInvocationException lets
        /// Assert.Throws see the method's own exception, such as SqlException.
        /// </summary>
        internal static object Call(object target, string method, params object[] args)
        {
            try
            {
                return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        /// <summary>Under Mono the window manager's answer arrives as X events.</summary>
        static void Pump(Func<bool> done)
        {
            // At most 50 rounds of 100 ms, about five seconds, after which it returns whether or
            // not done holds, leaving the caller to assert.
            for (int i = 0; i < 50 && !done(); i++)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(100);
            }
        }

        [Fact]
        public void LoadSettings_reads_the_shipped_sample()
        {
            using (new Beside())
            using (var form = new frmMain())
            {
                var pre = (prescription)Call(form, "LoadSettings");

                Assert.Equal("chrome", pre.mBrowser);
                Assert.Equal("123456789", pre.mAFM);
                Assert.Equal("Οριστικοποίηση", pre.mCommand);
                Assert.Equal(4711, pre.mGeoponosID);
                Assert.Equal(1000, pre.mSpeed);
                Assert.False(pre.mAutostart);
                Assert.Equal(2, pre.line.Length);
                Assert.True(pre.line[0].m_xrisi_apo_ton_idio);
                Assert.False(pre.line[1].m_xrisi_apo_ton_idio);
                Assert.Equal("987654321", pre.line[1].m_xrisi_apo_afm);
                Assert.Equal("Copper", pre.line[1].m_drastiki_ousia);
            }
        }

        [Fact]
        public void Autostart_starts_the_run_before_the_form_is_shown()
        {
            using (new Beside(xml => xml.Replace("<mAutostart>false", "<mAutostart>true").Replace("<mBrowser>chrome", "<mBrowser>firefox")))
            using (var form = new frmMain())
                // No geckodriver is served here, so a run that started stops in LoadDrivers.
                Assert.Throws<OpenQA.Selenium.DriverServiceNotFoundException>(() => Call(form, "frmMain_Load", form, EventArgs.Empty));
        }

        [Fact]
        public void Minimizing_goes_to_the_tray_and_a_click_restores()
        {
            using (new Beside())
            using (var form = new frmMain())
            {
                form.Show();
                // The window title ends with the version.
                Assert.EndsWith("v.1.0.0", form.Text);
                // notifyIcon is a private field, so it is read by reflection.
                var tray = (NotifyIcon)typeof(frmMain).GetField("notifyIcon", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);

                form.WindowState = FormWindowState.Minimized;
                Pump(() => !form.Visible);
                Assert.False(form.Visible);
                Assert.True(tray.Visible);

                // Calls the handler directly with a single left click, as if the tray icon had
                // been double-clicked.
                Call(form, "notifyIcon_MouseDoubleClick", tray, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
                Pump(() => !tray.Visible);
                Assert.Equal(FormWindowState.Normal, form.WindowState);
                Assert.False(tray.Visible);
                // Under Mono the form's Visible flag stays false here; the window manager shows it.
                var onScreen = Process.Start(new ProcessStartInfo("xdotool", "search --onlyvisible --name \"" + form.Text + "\"")
                    { UseShellExecute = false, RedirectStandardOutput = true });
                // xdotool prints the ids of visible windows whose name matches the title, so any
                // output means the window is shown.
                Assert.NotEmpty(onScreen.StandardOutput.ReadToEnd().Trim());
            }
        }
    }
}
