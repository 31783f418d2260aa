using System.Drawing;
using System.Windows.Forms;
using System;

namespace BtMinersInTray
{
    /// <summary>
    /// RichTextBox that can freeze redrawing while text is added, then restore the selection and
    /// scroll position it had.
    /// </summary>
    public class RichTextBoxAutoScroll : RichTextBox
    {
        private Point _ScrollPoint;
        private IntPtr _EventMask;
        private int _SuspendIndex = 0;
        private int _SuspendLength = 0;
        private double _Yfactor = 0;
        private readonly object lockObject = new object();
        private bool _Painting = true;

        /// <summary>
        /// Suspends do not nest: only the first one records state, and a single resume undoes it.
        /// </summary>
        public void SuspendPainting()
        {
            lock (lockObject)
            {
                if (_Painting)
                {
                    _Painting = false;
                    _SuspendIndex = SelectionStart;
                    _SuspendLength = SelectionLength;
                    _ScrollPoint = ScrollPos;
                    NativeMethods.SendMessage(Handle, NativeMethods.WM_SETREDRAW, 0, IntPtr.Zero);
                    _EventMask = NativeMethods.SendMessage(Handle, NativeMethods.EM_GETEVENTMASK, 0, IntPtr.Zero);
                }
            }
        }

        public void ResumePainting()
        {
            lock (lockObject)
            {
                if (!_Painting)
                {
                    Select(_SuspendIndex, _SuspendLength);
                    ScrollPos = _ScrollPoint;
                    NativeMethods.SendMessage(Handle, NativeMethods.EM_SETEVENTMASK, 0, _EventMask);
                    NativeMethods.SendMessage(Handle, NativeMethods.WM_SETREDRAW, 1, IntPtr.Zero);
                    Invalidate();
                    _Painting = true;
                }
            }
        }

        public Point ScrollPos
        {
            get
            {
                Point retPoint = new Point();
                NativeMethods.SendMessage(Handle, NativeMethods.EM_GETSCROLLPOS, 0, ref retPoint);
                return retPoint;
            }
            // A requested scroll position is not always the one reached, so the request is
            // corrected up to 100 times. _Yfactor keeps the last request-to-result ratio as the
            // next starting guess. Example: asking 440 to land on 400 stores 1.1. It starts at 0,
            // so the first call starts its search from the top.
            set
            {
                Point pt = value;
                // The clamped Y is the target the loop compares against.
                if (pt.Y < 0) pt.Y = 0;
                if (pt.X < 0) pt.X = 0;

                Point scrollPoint = value;
                scrollPoint.Y = (int)(pt.Y * _Yfactor);

                Point returnedPoint = value;

                NativeMethods.SendMessage(Handle, NativeMethods.EM_SETSCROLLPOS, 0, ref scrollPoint);
                NativeMethods.SendMessage(Handle, NativeMethods.EM_GETSCROLLPOS, 0, ref returnedPoint);

                int attempts = 0;
                while (returnedPoint.Y != pt.Y)
                {
                    if (returnedPoint.Y > pt.Y)
                        scrollPoint.Y -= ((returnedPoint.Y - pt.Y) / 2) + 1;
                    else if (returnedPoint.Y < pt.Y)
                        scrollPoint.Y += ((pt.Y - returnedPoint.Y) / 2) + 1;

                    NativeMethods.SendMessage(Handle, NativeMethods.EM_SETSCROLLPOS, 0, ref scrollPoint);
                    NativeMethods.SendMessage(Handle, NativeMethods.EM_GETSCROLLPOS, 0, ref returnedPoint);
                    attempts++;

                    if (attempts >= 100 || returnedPoint.Y == pt.Y)
                    {
                        _Yfactor = (scrollPoint.Y / (double)pt.Y);
                        break;           
                    }
                }
            }
        }

    }
}
