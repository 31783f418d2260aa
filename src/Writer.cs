/*
 * Buffers timestamped, colour-coded log lines from any thread and writes them into a rich text box
 * on its UI thread. WriteTextAsync only appends to a locked list, so nothing appears until
 * FlushWriter posts a delegate with BeginInvoke. That delegate empties the list into the box,
 * clears the box once it has grown past MaxBufferLength, and scrolls to the bottom when
 * AutoScrollOutput is set. Callers therefore need to call FlushWriter regularly for queued text to
 * show.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;

namespace BtMinersInTray
{
    public class Writer : IWriter
    {
        private const uint WM_VSCROLL = 0x115;

        private readonly RichTextBoxAutoScroll OutputBox;

        public bool AutoScrollOutput { get; set; }
        public int MaxBufferLength { get; set; }


        public Writer(RichTextBoxAutoScroll output)
        {
            OutputBox = output;
            AutoScrollOutput = true;
            // The limit is in characters of box text; 1048576 is 1024 times 1024.
            MaxBufferLength = 1048576;
        }

        /// <summary>
        /// Shared between writing threads and the UI thread, so changes to it happen under a lock
        /// on this list.
        /// </summary>
        private readonly List<Entry> Entries = new List<Entry>();
        private class Entry
        {
            public string Text;
            public Color Highlight;
        }

        public void WriteTextAsync(string text, string prefix = "", EntryType type = EntryType.Internal)
        {
            if (text == null)
                return;

            // Surrounding whitespace is trimmed and blank text is dropped, so each entry ends with
            // exactly one newline.
            text = text.Trim();

            if (text == "" || text == Environment.NewLine)
                return;

            lock (Entries)
            {
                // prefix and date time
                var entry = new Entry();
                // Example: prefix 'miner' and text 'ok' give the short date, a time such as
                // 14:03:07.125, then ' [miner]: ok' and a newline.
                entry.Text = String.Format("{0} {1:HH:mm:ss.fff} [{2}]: {3}{4}", DateTime.Now.ToShortDateString(), DateTime.Now, prefix, text, Environment.NewLine);

                // Internal and any unlisted type fall through to green.
                switch (type)
                {
                    case EntryType.StdErr:
                        entry.Highlight = Color.Red;
                        break;
                    case EntryType.StdOut:
                        entry.Highlight = Color.Blue;
                        break;
                    case EntryType.Watcher:
                        entry.Highlight = Color.DarkOrchid;
                        break;
                    case EntryType.Prerequisite:
                        entry.Highlight = Color.DarkSlateBlue;
                        break;
                    case EntryType.PrerequisiteError:
                        entry.Highlight = Color.DarkRed;
                        break;
                    default:
                        entry.Highlight = Color.Green;
                        break;
                }

                Entries.Add(entry);
            }
        }

        public void FlushWriter()
        {
            var writeEntries =
                new Action(
                    () =>
                        {
                            if (Entries.Count == 0)
                            {
                                return;
                            }

                            // suspend updating until we are done writing
                            OutputBox.SuspendPainting();

                            lock (Entries)
                            {
                                // The length is checked once, before appending. The whole box is
                                // wiped, and it can still end up above the limit after a large
                                // batch.
                                if (OutputBox.TextLength > MaxBufferLength)
                                {
                                    // need to clear box
                                    OutputBox.Clear();
                                }

                                foreach (var entry in Entries)
                                {
                                    // Placing an empty selection at the end makes SelectionColor
                                    // apply only to the text appended next.
                                    OutputBox.SelectionStart = OutputBox.Text.Length;
                                    OutputBox.SelectionLength = 0;

                                    OutputBox.SelectionColor = entry.Highlight;
                                    OutputBox.AppendText(entry.Text);
                                }

                                // Clearing under the same lock means lines queued by other threads
                                // wait until this batch is written, so none are lost or written
                                // twice.
                                Entries.Clear();
                            }

                            OutputBox.ResumePainting();

                            if (AutoScrollOutput)
                            {
                                // scroll down
                                var wParam = new IntPtr(7); // SB_BOTTOM = 7;
                                NativeMethods.SendMessage(OutputBox.Handle, WM_VSCROLL, wParam, IntPtr.Zero);
                            }
                        });

            try
            {
                // BeginInvoke returns at once; the delegate runs later on the thread that owns the
                // box.
                OutputBox.BeginInvoke(writeEntries);
            }
            catch (InvalidOperationException)
            {
                // control has been disposed and window is not active anymore
                Debug.WriteLine("Failed placing entries in queue to be written as window is not active.");
            }
        }
    }
}
