/*
 * Makes sure only one instance runs at a time. A second launch asks the running instance over the
 * named pipe to open its window, tells the user, and exits. The first launch runs the main form
 * with the command-line arguments.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using BtMinersInTray.NamedPipes;

namespace BtMinersInTray
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            bool createdNew;
            // The using block holds the mutex until Application.Run returns, so the name stays
            // taken for the whole run.
            using (new Mutex(false, Properties.Resources.ApplicationName + "_04348dd2-f6bb-4b91-a758-0b783d714fd4", out createdNew))
            {
                if (!createdNew)
                {
                    // send message to already running instance to open gui
                    NamedPipeListener<InternalEvents>.SendMessage(InternalEvents.OpenGUI);
                    MessageBox.Show(Properties.Resources.ApplicationName + @" is already running.", Properties.Resources.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MinerStatus(args));
            }
        }
    }
}
