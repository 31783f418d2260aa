using System;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace BtMinersInTray.NamedPipes
{
    /// <summary>
    /// Reads a pipe on a background thread without blocking on it: the pipe is peeked and only what
    /// is there is read. Each whole line is handed to the action; Flush reads what is left.
    /// </summary>
    public class NamedPipePeekingReader : IDisposable
    {
        private const int PollInterval = 100;

        private readonly SafeFileHandle PipeHandle;
        private readonly Action<string> LineWriter;
        private readonly Decoder TextDecoder = Encoding.Default.GetDecoder();
        private readonly StringBuilder PendingText = new StringBuilder();
        private readonly object ReadLock = new object();
        private readonly Thread ReaderThread;
        private volatile bool _disposed;

        public NamedPipePeekingReader(SafeFileHandle pipeHandle, Action<string> lineWriter)
        {
            PipeHandle = pipeHandle;
            LineWriter = lineWriter;
            ReaderThread = new Thread(ReadLoop) { IsBackground = true, Name = "NamedPipePeekingReader" };
            ReaderThread.Start();
        }

        private void ReadLoop()
        {
            while (!_disposed)
            {
                bool dataRead;
                lock (ReadLock)
                {
                    dataRead = ReadAvailable();
                }

                if (!dataRead)
                    Thread.Sleep(PollInterval);
            }
        }

        /// <summary>
        /// Reads what the pipe holds now and hands on each whole line. False when nothing was read
        /// or the pipe is closed.
        /// </summary>
        private bool ReadAvailable()
        {
            uint available;
            if (!NativeMethods.PeekNamedPipe(PipeHandle, null, 0, IntPtr.Zero, out available, IntPtr.Zero) || available == 0)
                return false;

            var buffer = new byte[available];
            uint read;
            if (!NativeMethods.ReadFile(PipeHandle, buffer, available, out read, IntPtr.Zero) || read == 0)
                return false;

            var chars = new char[TextDecoder.GetCharCount(buffer, 0, (int)read)];
            TextDecoder.GetChars(buffer, 0, (int)read, chars, 0);
            PendingText.Append(chars);

            string text = PendingText.ToString();
            int lineEnd = text.LastIndexOf('\n');
            if (lineEnd >= 0)
            {
                PendingText.Remove(0, lineEnd + 1);
                foreach (string line in text.Substring(0, lineEnd).Split('\n'))
                    LineWriter(line.TrimEnd('\r'));
            }
            return true;
        }

        /// <summary>
        /// Reads all that is left in the pipe and hands on the last, unfinished line too.
        /// </summary>
        public void Flush()
        {
            lock (ReadLock)
            {
                while (ReadAvailable())
                {
                }

                if (PendingText.Length > 0)
                {
                    LineWriter(PendingText.ToString());
                    PendingText.Clear();
                }
            }
        }

        public void Dispose()
        {
            _disposed = true;
        }
    }
}
