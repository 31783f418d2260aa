namespace BtMinersInTray
{
    partial class MinerStatus
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.OutputBox = new BtMinersInTray.RichTextBoxAutoScroll();
            this.OptionsPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.AutoScrollCheckBox = new System.Windows.Forms.CheckBox();
            this.RunWithWindowsCheckBox = new System.Windows.Forms.CheckBox();
            this.StatusBar = new System.Windows.Forms.StatusStrip();
            this.ConfigFileLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.ConfigSeparator = new BtMinersInTray.SeparatorItem();
            this.TrayIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.TrayMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.UpdateTimer = new System.Windows.Forms.Timer(this.components);
            this.OptionsPanel.SuspendLayout();
            this.StatusBar.SuspendLayout();
            this.SuspendLayout();
            // 
            // OutputBox
            // 
            this.OutputBox.BackColor = System.Drawing.Color.White;
            this.OutputBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.OutputBox.Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 9F);
            this.OutputBox.Name = "OutputBox";
            this.OutputBox.ReadOnly = true;
            this.OutputBox.WordWrap = false;
            // 
            // OptionsPanel
            // 
            this.OptionsPanel.AutoSize = true;
            this.OptionsPanel.Controls.Add(this.AutoScrollCheckBox);
            this.OptionsPanel.Controls.Add(this.RunWithWindowsCheckBox);
            this.OptionsPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.OptionsPanel.Name = "OptionsPanel";
            // 
            // AutoScrollCheckBox
            // 
            this.AutoScrollCheckBox.AutoSize = true;
            this.AutoScrollCheckBox.Checked = true;
            this.AutoScrollCheckBox.Name = "AutoScrollCheckBox";
            this.AutoScrollCheckBox.Text = global::BtMinersInTray.Properties.Resources.AutoScrollCheckBoxName;
            this.AutoScrollCheckBox.CheckedChanged += new System.EventHandler(this.AutoScrollCheckBoxCheckedChanged);
            // 
            // RunWithWindowsCheckBox
            // 
            this.RunWithWindowsCheckBox.AutoSize = true;
            this.RunWithWindowsCheckBox.Name = "RunWithWindowsCheckBox";
            this.RunWithWindowsCheckBox.Text = global::BtMinersInTray.Properties.Resources.RunWithWindowsCheckBoxName;
            // 
            // StatusBar
            // 
            this.StatusBar.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ConfigFileLabel,
            this.ConfigSeparator});
            this.StatusBar.Name = "StatusBar";
            // 
            // ConfigFileLabel
            // 
            this.ConfigFileLabel.Name = "ConfigFileLabel";
            this.ConfigFileLabel.Text = global::BtMinersInTray.Properties.Resources.NoConfigLoaded;
            // 
            // ConfigSeparator
            // 
            this.ConfigSeparator.Name = "ConfigSeparator";
            // 
            // TrayIcon
            // 
            this.TrayIcon.ContextMenuStrip = this.TrayMenu;
            this.TrayIcon.Text = global::BtMinersInTray.Properties.Resources.ApplicationName;
            this.TrayIcon.DoubleClick += new System.EventHandler(this.TrayIconDoubleClick);
            // 
            // TrayMenu
            // 
            this.TrayMenu.Name = "TrayMenu";
            // 
            // UpdateTimer
            // 
            this.UpdateTimer.Interval = 1000;
            this.UpdateTimer.Tick += new System.EventHandler(this.UpdateTimerTick);
            // 
            // MinerStatus
            // 
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Controls.Add(this.OutputBox);
            this.Controls.Add(this.OptionsPanel);
            this.Controls.Add(this.StatusBar);
            this.Name = "MinerStatus";
            this.Text = global::BtMinersInTray.Properties.Resources.ApplicationName;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MinerStatusFormClosing);
            this.Resize += new System.EventHandler(this.MinerStatusResize);
            this.OptionsPanel.ResumeLayout(false);
            this.OptionsPanel.PerformLayout();
            this.StatusBar.ResumeLayout(false);
            this.StatusBar.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private BtMinersInTray.RichTextBoxAutoScroll OutputBox;
        private System.Windows.Forms.FlowLayoutPanel OptionsPanel;
        private System.Windows.Forms.CheckBox AutoScrollCheckBox;
        private System.Windows.Forms.CheckBox RunWithWindowsCheckBox;
        private System.Windows.Forms.StatusStrip StatusBar;
        private System.Windows.Forms.ToolStripStatusLabel ConfigFileLabel;
        private BtMinersInTray.SeparatorItem ConfigSeparator;
        private System.Windows.Forms.NotifyIcon TrayIcon;
        private System.Windows.Forms.ContextMenuStrip TrayMenu;
        private System.Windows.Forms.Timer UpdateTimer;
    }
}
