using System;
using System.Reflection;
using System.Windows.Forms;

namespace BtMinersInTray
{
    /// <summary>
    /// Shows the program's name and version, its creator, where its icon is from and how to donate.
    /// </summary>
    public class AboutForm : Form
    {
        public AboutForm()
        {
            Text = String.Format(Properties.Resources.AboutProgramWithVer, Properties.Resources.ApplicationName, Assembly.GetExecutingAssembly().GetName().Version);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(10) };
            foreach (string text in new[] { Properties.Resources.Creator, Properties.Resources.IconIsFrom, Properties.Resources.DonationsAreWelcome, Properties.Resources.BitcoinAddress })
                layout.Controls.Add(new Label { Text = text, AutoSize = true });
            layout.Controls.Add(new PictureBox { Image = Properties.Resources.DodoAddrQR, SizeMode = PictureBoxSizeMode.AutoSize });

            var okButton = new Button { Text = "OK", DialogResult = DialogResult.OK };
            layout.Controls.Add(okButton);
            AcceptButton = okButton;
            Controls.Add(layout);
        }
    }
}
