using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using BtMinersInTray.NamedPipes;
using Microsoft.Win32.SafeHandles;

namespace BtMinersInTray
{
    /// <summary>
    /// Starts a console program through CreateProcess so its standard output and error can be read
    /// from pipes, and stops it with Ctrl+C before falling back to Kill.
    /// </summary>
    public class CommandProcess : IDisposable
    {
        /// <summary>
        /// CreateProcess runs with handle inheritance on, so a child inherits every inheritable
        /// handle open at that moment. Holding this lock around pipe creation and process creation
        /// keeps one child from inheriting the pipe ends made for another.
        /// </summary>
        private static readonly object CreateProcessLock = new object();
        private Process EncapsulatedProcess;
        private bool _disposed;
        private bool _exited;
        /// <summary>
        /// Stays 0xffffffff until HasExited reads the real exit code, so ExitCode reads -1 until
        /// then.
        /// </summary>
        private uint _exitCode = 0xffffffff;
        private IntPtr _handle;
        private int _id;
        private SafeFileHandle StandardOutputReadPipeHandle;
        private SafeFileHandle StandardErrorReadPipeHandle;
        private NamedPipePeekingReader StdOutReader = null;
        private NamedPipePeekingReader StdErrReader = null;

        /// <summary>
        /// A reader is attached only when the start succeeded and its writer is not null.
        /// </summary>
        public bool Start(ProcessStartInfo startInfo, Action<string> stdOutWriter, Action<string> stdErrWriter)
        {
            bool ok;

            if (startInfo.FileName.Length == 0)
                throw new InvalidOperationException("File name is missing.");

            ok = StartWithCreateProcess(startInfo);

            if (ok && stdOutWriter != null)
                StdOutReader = new NamedPipePeekingReader(StandardOutputReadPipeHandle, stdOutWriter);
            if (ok && stdErrWriter != null)
                StdErrReader = new NamedPipePeekingReader(StandardErrorReadPipeHandle, stdErrWriter);

            return ok;
        }

        /// <summary>
        /// Any delay below 2000 ms is raised to 2000. Output readers are flushed last so that lines
        /// written during shutdown still reach the writers.
        /// </summary>
        public void Stop(int delay = 2000, Action stopMessage = null, Action killMessage = null)
        {
            if (delay < 2000) delay = 2000;
            if (stopMessage != null) stopMessage();

            // When attaching fails, no Ctrl+C is sent and only the kill check runs.
            if (NativeMethods.AttachConsole((uint) Id))
            {
                // Ctrl+C sent to group 0 reaches every process on the attached console, including
                // this one. Ignoring it here must come first, or this program would handle its own
                // signal.
                NativeMethods.SetConsoleCtrlHandler(null, true);
                NativeMethods.GenerateConsoleCtrlEvent(NativeMethods.CtrlTypes.CTRL_C_EVENT, 0);
                WaitForExit(delay);
                // Detach first, then restore normal Ctrl+C handling for this process.
                NativeMethods.FreeConsole();
                NativeMethods.SetConsoleCtrlHandler(null, false);
            }
            try
            {
                if (!HasExited)
                {
                    if (killMessage != null) killMessage();
                    Kill();
                }
            }
            catch (InvalidOperationException) { /* ignore as the miner probably just quit */ }

            //This is a blocking pipe read, there are some rare cases where
            //the event from above occurs before the pipe reader has completed reading
            //all messages from the pipe
            if (StdOutReader != null) StdOutReader.Flush();
            if (StdErrReader != null) StdErrReader.Flush();
        }

        public void Kill()
        {
            EncapsulatedProcess.Kill();
        }

        public int Id { get { return _id; } }

        public int ExitCode { get { return unchecked((int)_exitCode); } }

        /// <summary>
        /// Once true, the result sticks. The exit code is read from the native handle only on the
        /// call that first sees the exit.
        /// </summary>
        public bool HasExited
        {
            get
            {
                if (!_exited)
                {
                    if (EncapsulatedProcess != null)
                    {
                        _exited = EncapsulatedProcess.HasExited;
                    }

                    if (_exited && _handle != IntPtr.Zero)
                    {
                        NativeMethods.GetExitCodeProcess(_handle, out _exitCode);
                    }
                }
                return _exited;
            }
        }

        public ProcessPriorityClass PriorityClass
        {
            get { return EncapsulatedProcess.PriorityClass; }
            set { EncapsulatedProcess.PriorityClass = value; }
        }

        public IntPtr ProcessorAffinity
        {
            get { return EncapsulatedProcess.ProcessorAffinity; }
            set { EncapsulatedProcess.ProcessorAffinity = value; }
        }
        public void WaitForExit() { EncapsulatedProcess.WaitForExit(); }

        public bool WaitForExit(int milliseconds)
        {
            return EncapsulatedProcess.WaitForExit(milliseconds);
        }

        /// <summary>
        /// Can be called repeatedly; only the first call disposes anything.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {

                    if (EncapsulatedProcess != null)
                    {
                        EncapsulatedProcess.Dispose();
                    }

                    if (StdOutReader != null)
                    {
                        StdOutReader.Dispose();
                    }

                    if (StdErrReader != null)
                    {
                        StdErrReader.Dispose();
                    }
                }

                if (_handle != IntPtr.Zero)
                {
                    NativeMethods.CloseHandle(_handle);
                    _handle = IntPtr.Zero;
                }
                _disposed = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
        }
        private static void CreatePipeWithSecurityAttributes(out SafeFileHandle hReadPipe, out SafeFileHandle hWritePipe, NativeMethods.SECURITY_ATTRIBUTES lpPipeAttributes, uint nSize)
        {
            bool ret = NativeMethods.CreatePipe(out hReadPipe, out hWritePipe, ref lpPipeAttributes, nSize);
            if (!ret || hReadPipe.IsInvalid || hWritePipe.IsInvalid)
            {
                throw new Win32Exception();
            }
        }

        /// <summary>
        /// Makes an inheritable anonymous pipe. The child's end stays inheritable. The parent's end
        /// is replaced by a non-inheritable duplicate so the child does not hold it. With
        /// parentInputs false, the child gets the write end.
        /// </summary>
        private void CreatePipe(out SafeFileHandle parentHandle, out SafeFileHandle childHandle, bool parentInputs)
        {
            NativeMethods.SECURITY_ATTRIBUTES securityAttributesParent = new NativeMethods.SECURITY_ATTRIBUTES();
            securityAttributesParent.bInheritHandle = 1;

            SafeFileHandle tmpHandle = null;
            try
            {
                if (parentInputs)
                {
                    CreatePipeWithSecurityAttributes(out childHandle, out tmpHandle, securityAttributesParent, 0);
                }
                else
                {
                    CreatePipeWithSecurityAttributes(out tmpHandle, out childHandle, securityAttributesParent, 0);
                }

                if (!NativeMethods.DuplicateHandle(new HandleRef(this, NativeMethods.GetCurrentProcess()), tmpHandle, new HandleRef(this, NativeMethods.GetCurrentProcess()), out parentHandle, 0, false, NativeMethods.DuplicateOptions.DUPLICATE_SAME_ACCESS))
                {
                    throw new Win32Exception();
                }
            }
            finally
            {
                // The inheritable parent-side original is always closed, even when DuplicateHandle
                // throws.
                if (tmpHandle != null && !tmpHandle.IsInvalid)
                {
                    tmpHandle.Close();
                }
            }
        }

        /// <summary>
        /// Wraps the file name in quotes unless it already is, so a path with spaces stays one
        /// token. Arguments are appended unchanged. Example: C:\Program Files\m.exe with "-o x"
        /// gives "C:\Program Files\m.exe" -o x, with the path in quotes.
        /// </summary>
        private static string BuildCommandLine(string executableFileName, string arguments)
        {
            StringBuilder commandLine = new StringBuilder();
            string fileName = executableFileName.Trim();
            bool fileNameIsQuoted = (fileName.StartsWith("\"", StringComparison.Ordinal) && fileName.EndsWith("\"", StringComparison.Ordinal));
            if (!fileNameIsQuoted)
            {
                commandLine.Append("\"");
            }
            commandLine.Append(fileName);
            if (!fileNameIsQuoted)
            {
                commandLine.Append("\"");
            }
            if (!String.IsNullOrEmpty(arguments))
            {
                commandLine.Append(" ");
                commandLine.Append(arguments);
            }
            return commandLine.ToString();
        }

        private bool StartWithCreateProcess(ProcessStartInfo startInfo)
        {
            if (startInfo.StandardOutputEncoding != null && !startInfo.RedirectStandardOutput)
            {
                throw new InvalidOperationException("Standard Output Encoding Not Allowed!");
            }
            if (startInfo.StandardErrorEncoding != null && !startInfo.RedirectStandardError)
            {
                throw new InvalidOperationException("Standard Error Encoding Not Allowed!");
            }

            if (_disposed)
                throw new ObjectDisposedException(GetType().Name);

            string commandLine = BuildCommandLine(startInfo.FileName, startInfo.Arguments);

            NativeMethods.STARTUPINFO startupInfo = new NativeMethods.STARTUPINFO();
            NativeMethods.PROCESS_INFORMATION processInfo = new NativeMethods.PROCESS_INFORMATION();
            bool retVal;
            int errorCode = 0;

            lock (CreateProcessLock)
            {
                // STARTF_USESTDHANDLES needs all three handles. Streams that are not redirected
                // get this process's own standard handles, which are wrapped without ownership.
                if (startInfo.RedirectStandardOutput || startInfo.RedirectStandardError)
                {
                    startupInfo.hStdInput = new SafeFileHandle(NativeMethods.GetStdHandle(NativeMethods.STD_INPUT_HANDLE), false);
                    if (startInfo.RedirectStandardOutput)
                    {
                        CreatePipe(out StandardOutputReadPipeHandle, out startupInfo.hStdOutput, false);
                    }
                    else
                    {
                        startupInfo.hStdOutput = new SafeFileHandle(NativeMethods.GetStdHandle(NativeMethods.STD_OUTPUT_HANDLE), false);
                    }
                    if (startInfo.RedirectStandardError)
                    {
                        CreatePipe(out StandardErrorReadPipeHandle, out startupInfo.hStdError, false);
                    }
                    else
                    {
                        startupInfo.hStdError = new SafeFileHandle(NativeMethods.GetStdHandle(NativeMethods.STD_ERROR_HANDLE), false);
                    }

                    startupInfo.dwFlags = NativeMethods.STARTF.STARTF_USESTDHANDLES;
                }

                NativeMethods.CreateProcessFlags createProcessFlags = 0;
                if (startInfo.CreateNoWindow)
                {
                    createProcessFlags |= NativeMethods.CreateProcessFlags.CREATE_NO_WINDOW;
                }
                IntPtr environmentPtr = IntPtr.Zero;
                string workingDirectory = startInfo.WorkingDirectory;
                // An empty string means the current directory of this process.
                if (workingDirectory == string.Empty)
                    workingDirectory = Environment.CurrentDirectory;

                NativeMethods.SECURITY_ATTRIBUTES processAttributes = new NativeMethods.SECURITY_ATTRIBUTES();
                NativeMethods.SECURITY_ATTRIBUTES threadAttributes = new NativeMethods.SECURITY_ATTRIBUTES();

                RuntimeHelpers.PrepareConstrainedRegions();
                {
                    // Inheritance must be true so the child receives its pipe ends. A zero
                    // environment pointer makes the child inherit this process's environment.
                    retVal = NativeMethods.CreateProcess(null, commandLine, ref processAttributes, ref threadAttributes, true, createProcessFlags,
                       environmentPtr, workingDirectory, ref startupInfo, out processInfo);

                    // The last error is read straight away, before any other call can overwrite
                    // it.
                    if (!retVal)
                        errorCode = Marshal.GetLastWin32Error();

                    _handle = processInfo.hProcess;
                    _id = processInfo.dwProcessId;
                    // The process handle is kept until Dispose; the thread handle is not used.
                    NativeMethods.CloseHandle(processInfo.hThread);
                }

                // The child holds its own copies of its pipe ends, so the pipes end when it does.
                if (startInfo.RedirectStandardOutput)
                    startupInfo.hStdOutput.Close();
                if (startInfo.RedirectStandardError)
                    startupInfo.hStdError.Close();
            }

            if (!retVal)
            {
                // These two codes get the "Invalid application!" text; any other failure keeps the
                // system message.
                if (errorCode == 193 || errorCode == 216)
                    throw new Win32Exception(errorCode, "Invalid application!");

                throw new Win32Exception(errorCode);
            }

            try
            {
                EncapsulatedProcess = Process.GetProcessById(processInfo.dwProcessId);
            }
            catch (ArgumentException) { /* the program has already ended, so the start fails */ }

            return (EncapsulatedProcess != null);
        }
    }
}
