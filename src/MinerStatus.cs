using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using BtMinersInTray.NamedPipes;
using Microsoft.Win32;

namespace BtMinersInTray
{
    /// <summary>
    /// The main window: the log, the options, the status of each miner and the tray icon with its
    /// menu. Loads the config, runs the miners and checks them on a timer.
    /// </summary>
    public partial class MinerStatus : Form
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

        private readonly string Prefix = Properties.Resources.ApplicationName;
        internal readonly Writer AsyncWriter;
        private readonly NamedPipeListener<InternalEvents> Listener = new NamedPipeListener<InternalEvents>();
        private readonly Dictionary<string, Miner> Miners = new Dictionary<string, Miner>();
        private readonly List<ProfitabilityGroup> Groups = new List<ProfitabilityGroup>();
        private readonly Dictionary<Miner, ToolStripMenuItem> MinerMenuItems = new Dictionary<Miner, ToolStripMenuItem>();
        private readonly Dictionary<Miner, ToolStripStatusLabel> MinerLabels = new Dictionary<Miner, ToolStripStatusLabel>();
        private readonly Dictionary<ProfitabilityGroup, ToolStripMenuItem> GroupMenuItems = new Dictionary<ProfitabilityGroup, ToolStripMenuItem>();
        private IProfitabilityAccessor ProfitAccessor;
        private bool _stealth;
        private bool _restoring;

        public MinerStatus(string[] args)
        {
            InitializeComponent();
            AsyncWriter = new Writer(OutputBox);
            TrayIcon.Icon = Icon.FromHandle(new Bitmap(16, 16).GetHicon());

            _stealth = args.Contains(Properties.Resources.StealthMode);
            string configPath = args.FirstOrDefault(arg => arg != Properties.Resources.StealthMode);
            if (configPath == null)
                configPath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), Properties.Resources.ApplicationName + ".xml");

            using (RegistryKey runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath))
            {
                RunWithWindowsCheckBox.Checked = runKey.GetValue(Properties.Resources.ApplicationName) != null;
            }
            RunWithWindowsCheckBox.CheckedChanged += RunWithWindowsCheckBoxCheckedChanged;

            // The handle is made now, so that the log and the listener can reach the UI thread
            // while the window is hidden.
            CreateHandle();
            LoadConfig(configPath);
            BuildTrayMenu();
            TrayIcon.Visible = !_stealth;

            Listener.MessageReceived += ListenerMessageReceived;
            Listener.Error += ListenerError;
            Listener.Start();

            foreach (Miner miner in Miners.Values.Where(miner => miner.AutoStart))
                miner.Start();
            foreach (ProfitabilityGroup group in Groups.Where(group => group.AutoStart))
                group.StartOneInGroup();

            UpdateStatus();
            UpdateTimer.Start();
        }

        private void LoadConfig(string configPath)
        {
            if (!File.Exists(configPath))
            {
                AsyncWriter.WriteTextAsync(String.Format(Properties.Resources.ConfFileNotFound, configPath), Prefix);
                return;
            }

            var document = new XmlDocument();
            try
            {
                document.Load(configPath);
            }
            catch (XmlException e)
            {
                AsyncWriter.WriteTextAsync("Config error: " + e.Message, Prefix);
                return;
            }

            ConfigFileLabel.Text = configPath;
            var variables = new Dictionary<string, string>();
            foreach (XmlElement variable in document.DocumentElement.SelectNodes("variables/variable"))
                variables["${" + variable.GetAttribute("name") + "}"] = variable.InnerText;

            var profitability = document.DocumentElement.SelectSingleNode("profitability") as XmlElement;
            if (profitability != null)
                ProfitAccessor = new ProfitabilityAccessor(AsyncWriter, profitability, variables);

            int groupId = 0;
            foreach (XmlElement element in document.DocumentElement.ChildNodes.OfType<XmlElement>())
            {
                if (element.Name == "miner")
                {
                    var miner = new Miner(AsyncWriter, element, ProfitAccessor, variables);
                    if (!miner.IsValid || Miners.ContainsKey(miner.Id))
                    {
                        AsyncWriter.WriteTextAsync(String.Format("Miner '{0}' is invalid or defined twice and is left out.", miner.Id), Prefix);
                        continue;
                    }
                    miner.MinerStateChanged += (sender, e) => UpdateStatus();
                    miner.KeepAliveHit += MinerKeepAliveHit;
                    Miners.Add(miner.Id, miner);
                }
                else if (element.Name == "profitabilityGroup")
                {
                    if (ProfitAccessor == null)
                    {
                        AsyncWriter.WriteTextAsync("A profitability group needs the profitability element and is left out.", Prefix);
                        continue;
                    }
                    var group = new ProfitabilityGroup(AsyncWriter, ++groupId, element, Miners, ProfitAccessor, variables);
                    if (group.IsValid)
                        Groups.Add(group);
                }
                else if (element.Name != "variables" && element.Name != "profitability")
                {
                    AsyncWriter.WriteTextAsync(String.Format("Unknown config element '{0}' is left out.", element.Name), Prefix);
                }
            }
        }

        private void BuildTrayMenu()
        {
            foreach (Miner miner in Miners.Values)
            {
                Miner target = miner;
                var item = new ToolStripMenuItem(miner.Id, null, (sender, e) => ToggleMiner(target));
                MinerMenuItems.Add(miner, item);
                TrayMenu.Items.Add(item);

                var label = new ToolStripStatusLabel();
                MinerLabels.Add(miner, label);
                StatusBar.Items.Add(label);
            }

            foreach (ProfitabilityGroup group in Groups)
            {
                ProfitabilityGroup target = group;
                var item = new ToolStripMenuItem(String.Format("Profitability group {0}", group.Id), null, (sender, e) => ToggleGroup(target));
                GroupMenuItems.Add(group, item);
                TrayMenu.Items.Add(item);
            }

            TrayMenu.Items.Add(new ToolStripSeparator());
            TrayMenu.Items.Add(Properties.Resources.StopAllMiners, null, (sender, e) => StopAllMiners());
            TrayMenu.Items.Add(Properties.Resources.About, null, (sender, e) => new AboutForm().ShowDialog());
        }

        internal void ToggleMiner(Miner miner)
        {
            if (miner.IsRunning || miner.SuspendedByWatcher)
                miner.Stop(false, true);
            else
                miner.Start();
            UpdateStatus();
        }

        internal void ToggleGroup(ProfitabilityGroup group)
        {
            if (group.IsActive)
                group.StopGroup();
            else
                group.StartOneInGroup();
            UpdateStatus();
        }

        internal void StopAllMiners()
        {
            foreach (ProfitabilityGroup group in Groups)
                group.StopGroup();
            foreach (Miner miner in Miners.Values)
                miner.Stop(false, true);
            UpdateStatus();
        }

        private void UpdateStatus()
        {
            foreach (Miner miner in Miners.Values)
            {
                string state = miner.IsRunning ? "running " + miner.LastSpeed.PrintableSpeed : miner.SuspendedByWatcher ? "suspended" : "stopped";
                MinerLabels[miner].Text = String.Format("{0}: {1}", miner.Id, state.Trim());
                MinerMenuItems[miner].Checked = miner.IsRunning || miner.SuspendedByWatcher;
            }

            foreach (ProfitabilityGroup group in Groups)
                GroupMenuItems[group].Checked = group.IsActive;
        }

        internal void UpdateTimerTick(object sender, EventArgs e)
        {
            foreach (Miner miner in Miners.Values)
                miner.CheckStatus();
            UpdateStatus();
            AsyncWriter.FlushWriter();
        }

        private void MinerKeepAliveHit(Miner sender, KeepAliveHitEventArgs e)
        {
            AsyncWriter.WriteTextAsync(String.Format("Keep-alive condition {0} hit.", e.Condition), sender.Id);
        }

        private void ListenerMessageReceived(object sender, NamedPipeListenerMessageReceivedEventArgs<InternalEvents> e)
        {
            if (e.Message == InternalEvents.OpenGUI)
                BeginInvoke(new Action(ShowWindow));
        }

        private void ListenerError(object sender, NamedPipeListenerErrorEventArgs e)
        {
            AsyncWriter.WriteTextAsync(String.Format("Named pipe listener error in {0}: {1}", e.ErrorType, e.Exception.Message), Prefix);
        }

        /// <summary>
        /// Shows the window and the tray icon, also after a start in stealth mode. The window is
        /// restored once it is shown; until then a minimised state seen while it maps again does
        /// not hide it anew.
        /// </summary>
        internal void ShowWindow()
        {
            _stealth = false;
            TrayIcon.Visible = true;
            _restoring = true;
            Show();
            BeginInvoke(new Action(() =>
            {
                WindowState = FormWindowState.Normal;
                _restoring = false;
                Activate();
            }));
        }

        protected override void SetVisibleCore(bool value)
        {
            base.SetVisibleCore(value && !_stealth);
        }

        private void MinerStatusResize(object sender, EventArgs e)
        {
            if (WindowState == FormWindowState.Minimized && !_restoring)
                Hide();
        }

        private void TrayIconDoubleClick(object sender, EventArgs e)
        {
            ShowWindow();
        }

        private void AutoScrollCheckBoxCheckedChanged(object sender, EventArgs e)
        {
            AsyncWriter.AutoScrollOutput = AutoScrollCheckBox.Checked;
        }

        private void RunWithWindowsCheckBoxCheckedChanged(object sender, EventArgs e)
        {
            using (RegistryKey runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath))
            {
                if (RunWithWindowsCheckBox.Checked)
                    runKey.SetValue(Properties.Resources.ApplicationName, "\"" + Application.ExecutablePath + "\"");
                else
                    runKey.DeleteValue(Properties.Resources.ApplicationName, false);
            }
        }

        private void MinerStatusFormClosing(object sender, FormClosingEventArgs e)
        {
            UpdateTimer.Stop();
            StopAllMiners();
            Listener.Dispose();
            foreach (ProfitabilityGroup group in Groups)
                group.Dispose();
            if (ProfitAccessor != null)
                ProfitAccessor.Dispose();
            TrayIcon.Visible = false;
        }
    }
}
