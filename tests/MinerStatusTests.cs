using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BtMinersInTray.NamedPipes;
using Microsoft.Win32;
using Xunit;

namespace BtMinersInTray.Tests
{
    public class MinerStatusTests
    {
        private static string ExampleConfig
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BtMinersInTray.xml"); }
        }

        private static T Find<T>(Control parent, Func<T, bool> match) where T : Control
        {
            foreach (Control control in parent.Controls)
            {
                var found = control as T;
                if (found != null && match(found))
                    return found;
                found = Find(control, match);
                if (found != null)
                    return found;
            }
            return null;
        }

        private static string StatusText(MinerStatus form)
        {
            return String.Join(" | ", Find<StatusStrip>(form, strip => true).Items.Cast<ToolStripItem>().Select(item => item.Text));
        }

        private static string LogText(MinerStatus form)
        {
            form.UpdateTimerTick(null, EventArgs.Empty);
            Application.DoEvents();
            return Find<RichTextBoxAutoScroll>(form, box => true).Text;
        }

        [Fact]
        public void ExampleConfigIsLoaded()
        {
            using (var form = new MinerStatus(new[] { ExampleConfig }))
            {
                string status = StatusText(form);
                Assert.StartsWith(ExampleConfig, status);
                Assert.Contains("cpu: stopped", status);
                Assert.Contains("Watch for application(s) [sleep]", LogText(form));
                form.Close();
            }
        }

        [Fact]
        public void MissingConfigIsReported()
        {
            using (var form = new MinerStatus(new[] { "/nonexistent/config.xml" }))
            {
                Assert.Contains(String.Format(Properties.Resources.ConfFileNotFound, "/nonexistent/config.xml"), LogText(form));
                Assert.StartsWith(Properties.Resources.NoConfigLoaded, StatusText(form));
                form.Close();
            }
        }

        [Fact]
        public void StopAllMinersStopsEveryMiner()
        {
            string config = Path.GetTempFileName();
            File.WriteAllText(config, String.Format("<config><miner id='a' autoStart='true'><path>{0}</path><arguments>1 M</arguments></miner>" +
                "<miner id='b' autoStart='true'><path>{0}</path><arguments>2 M</arguments></miner></config>", TestWriter.MinerScript));
            using (var form = new MinerStatus(new[] { config }))
            {
                Assert.Contains("a: running | b: running", StatusText(form));
                form.StopAllMiners();
                Assert.Contains("a: stopped | b: stopped", StatusText(form));
                Assert.Contains("[b]: Miner ended with exit code 130.", LogText(form));
                form.Close();
            }
        }

        [Fact]
        public void CheckBoxesSetAutoScrollAndRunValue()
        {
            using (var form = new MinerStatus(new[] { ExampleConfig }))
            {
                Find<CheckBox>(form, box => box.Text == Properties.Resources.AutoScrollCheckBoxName).Checked = false;
                Assert.False(form.AsyncWriter.AutoScrollOutput);

                CheckBox runWithWindows = Find<CheckBox>(form, box => box.Text == Properties.Resources.RunWithWindowsCheckBoxName);
                runWithWindows.Checked = true;
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                    Assert.Equal("\"" + Application.ExecutablePath + "\"", run.GetValue(Properties.Resources.ApplicationName));
                runWithWindows.Checked = false;
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                    Assert.Null(run.GetValue(Properties.Resources.ApplicationName));
                form.Close();
            }
        }

        [Fact]
        public void StealthStartIsHiddenUntilOpenGuiMessage()
        {
            using (var form = new MinerStatus(new[] { Properties.Resources.StealthMode, ExampleConfig }))
            {
                form.Show();
                Application.DoEvents();
                Assert.False(form.Visible);

                NamedPipeListener<InternalEvents>.SendMessage(InternalEvents.OpenGUI);
                Assert.True(TestWriter.WaitFor(() => form.Visible, 5000, Application.DoEvents));
                form.Close();
            }
        }
    }
}
