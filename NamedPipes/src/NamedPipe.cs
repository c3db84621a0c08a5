/*
 * Connects one end of a local named pipe that carries fixed 8-byte frames of two integers.
 * TryConnect runs Connect on a BackgroundWorker. When an attempt ends unconnected, a one-shot
 * 10-second timer calls TryConnect again, so attempts repeat until one succeeds and
 * OnPipeConnected is raised. Once connected, a pipe built with PipeDirection.In starts a thread
 * that decodes incoming frames into OnPipeCommandReceived events, and SendMessage writes frames
 * the same way. Stop can be called by the caller, by the read loop at end of stream, or by a
 * failed write; it closes the stream and raises OnPipeDisconnected.
 */
using RenriVel;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Timers;

namespace NamedPipes
{
    public enum Severity
    {
        Error,
        Warning,
        Info
    }

    public class PipeMsgEventArgs : EventArgs
    {
        public string Message { get; set; }

        public Severity Severity { get; set; }
    }

    /// <summary>
    /// Holds the two integers decoded from one received 8-byte frame.
    /// </summary>
    public class CommandReceivedEventArgs : EventArgs
    {
        public int CommandId { get; set; }

        public int CallId { get; set; }
    }

    public enum PipeMode
    {
        Client,
        Server
    }

    public class NamedPipe
    {
        public const uint DUPLEX = (0x00000003);
        public const uint FILE_FLAG_OVERLAPPED = (0x40000000);
        /// <summary>
        /// Incremented each time a connection attempt finishes without connecting.
        /// </summary>
        private short _Pipe_PingCount = 0;
        public readonly string PipeName;
        /// <summary>
        /// Only decides whether Connect starts the read thread; both the client and the server
        /// stream are always opened InOut.
        /// </summary>
        private PipeDirection Direction;
        public readonly PipeMode Mode;
        private PipeStream _PipeStream;

        private Thread readThread;
        /// <summary>
        /// Loop flag for Read. Stop clears it and closes the stream, and that ends the loop.
        /// </summary>
        private bool isread;
        /// <summary>
        /// Milliseconds a client waits for a server in Connect before the attempt fails.
        /// </summary>
        private const int DefaultConnectTimeout = 1000;

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        public static extern SafeFileHandle CreateNamedPipe(string pipeName, uint dwOpenMode,
               uint dwPipeMode, uint nMaxInstances, uint nOutBufferSize, uint nInBufferSize,
               uint nDefaultTimeOut, IntPtr lpSecurityAttributes);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        public static extern int ConnectNamedPipe(SafeFileHandle hNamedPipe, IntPtr lpOverlapped);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        public static extern int DisconnectNamedPipe(SafeFileHandle hNamedPipe);

        /// <summary>
        /// Set true only after Connect obtains a stream, and cleared by Stop or a failed Connect.
        /// SendMessage does nothing while it is false.
        /// </summary>
        public bool IsConnected { get; private set; }

        private System.Timers.Timer _Pipe_PingTimer = new System.Timers.Timer();

        public NamedPipe(string name, PipeDirection direction, PipeMode mode)
        {
            LogWriter.Trace("Entering..");
            try
            {
                LogWriter.Debug($"name = {name}, direction = {direction.ToString()}, mode = {mode.ToString()}");
            }
            catch (Exception) { }
            PipeName = name;
            Direction = direction;
            Mode = mode;
            // Ten seconds between connection attempts. AutoReset false makes each Start fire only
            // once, so the next wait begins only after another attempt fails.
            _Pipe_PingTimer.Interval = 10000;
            _Pipe_PingTimer.AutoReset = false;
            _Pipe_PingTimer.Elapsed += _Pipe_PingTimer_Elapsed;
            LogWriter.Trace("Exiting.");
        }

        private void _Pipe_PingTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            LogWriter.Trace("Entering..");
            TryConnect();
            LogWriter.Trace("Exiting.");
        }

        public void TryConnect()
        {
            LogWriter.Trace("Entering..");
            // Connect can block, and a server waits for a client with no limit, so it runs on a
            // worker thread and TryConnect returns at once.
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += worker_DoWork;
            bw.RunWorkerCompleted += worker_RunWorkerCompleted;
            bw.RunWorkerAsync();
            LogWriter.Trace("Exiting.");
        }

        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            LogWriter.Trace("Entering..");
            // Runs after Connect returns, so IsConnected holds the outcome of that attempt.
            if (!IsConnected)
            {
                _Pipe_PingCount++;
                _Pipe_PingTimer.Start();
            }
            else
            {
                FireOnPipeConnected();
            }
            LogWriter.Trace("Exiting.");
        }

        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            LogWriter.Trace("Entering..");
            Connect();
            LogWriter.Trace("Exiting.");
        }

        public void Connect()
        {
            LogWriter.Trace("Entering..");
            try
            {

                if (Mode == PipeMode.Client)
                {
                    FireOnPipeMessage(PipeName + ": Connecting to server...\n", Severity.Info);
                    LogWriter.Debug(PipeName + ": Connecting to server...\n");
                    NamedPipeClientStream clientStream = new NamedPipeClientStream(
                            ".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.None,
                            TokenImpersonationLevel.Impersonation);
                    // Throws if no server answers within 1000 ms. The catch below turns that into
                    // a failed attempt, and the completion handler schedules a retry.
                    clientStream.Connect(DefaultConnectTimeout);

                    _PipeStream = clientStream;
                }
                else
                {
                    FireOnPipeMessage("Waiting for client connection...", Severity.Info);
                    LogWriter.Debug(PipeName + ": Waiting for client connection...\n");
                    // The access rule grants read/write to the current Windows user account.
                    PipeSecurity ps = new PipeSecurity();
                    SecurityIdentifier sid = WindowsIdentity.GetCurrent().User;
                    ps.AddAccessRule(new
                    PipeAccessRule(sid, PipeAccessRights.ReadWrite, AccessControlType.Allow));
                    // Allows at most two server instances of this name, in byte mode, with
                    // 512-byte in and out buffers.
                    NamedPipeServerStream namedPipeserverStream = new NamedPipeServerStream(PipeName,
                            PipeDirection.InOut, 2,
                            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 512, 512, ps);
                    // Blocks until a client connects, with no timeout.
                    namedPipeserverStream.WaitForConnection();
                    _PipeStream = namedPipeserverStream;
                }
                IsConnected = true;
                if (Direction == PipeDirection.In)
                {
                    isread = true;
                    readThread= new Thread(Read);
                    readThread.Start();
                }
            }
            catch (Exception e)
            {
                FireOnPipeMessage("Failed to connect to pipe, EXCEPTION: " + e.Message, Severity.Error);
                IsConnected = false;
                LogWriter.Error(LogWriter.GetExceptionString(e));
            }
            LogWriter.Trace("Exiting.");
        }

        private void Read()
        {
            byte[] buffer = null;
            while (isread)
            {
                int bytesRead = 0;
                try
                {
                    // Each frame is exactly 8 bytes. Read may return fewer, so the inner loop
                    // keeps reading until all 8 arrive or the stream returns 0 at end.
                    buffer = new byte[8];
                    int n;
                    while (bytesRead < 8 && (n = _PipeStream.Read(buffer, bytesRead, 8 - bytesRead)) > 0)
                    {
                        bytesRead += n;
                    }
                }
                catch//avoid the exception when quit
                {
                    break;
                }

                // A partial or empty frame means the other end closed, so reading stops.
                if (bytesRead < 8)
                {
                    break;
                }
                // Bytes 0–3 are the command id and bytes 4–7 the call id, in this machine's byte
                // order, matching the layout SendMessage writes.
                var commandId = BitConverter.ToInt32(buffer, 0);
                var callId = BitConverter.ToInt32(buffer, 4);
                FireOnPipeCommandReceived(commandId, callId);
            }
            FireOnPipeMessage("Stop reading", Severity.Info);
            // Reading ends only on a closed pipe or an error. Stop then closes the stream and
            // raises OnPipeDisconnected, and no new connection attempt is scheduled.
            Stop();
        }

        public void SendMessage(int eventId, int callId)
        {
            if (!IsConnected) return;
            try
            {
                // Builds the frame Read expects. eventId 1 and callId 5 on a little-endian machine
                // give 01 00 00 00 05 00 00 00.
                byte[] eventIdBytes = BitConverter.GetBytes(eventId);
                byte[] callIdBytes = BitConverter.GetBytes(callId);
                byte[] buffer = new byte[eventIdBytes.Length + callIdBytes.Length];
                eventIdBytes.CopyTo(buffer, 0);
                callIdBytes.CopyTo(buffer, 4);
                if (_PipeStream.CanWrite)
                {
                    _PipeStream.Write(buffer, 0, buffer.Length);
                    _PipeStream.Flush();
                }
            }
            catch (System.IO.IOException)
            {
                // A failed write counts as a lost connection.
                Stop();
            }
        }

        public void Stop()
        {
            // The flags are cleared before closing, so the read loop, woken by the close, does not
            // go on.
            IsConnected = false;
            isread = false;
            try
            {
                _PipeStream?.Close();// just to be sure we close the pipe anyway
                _PipeStream?.Dispose();
                FireOnPipeDisconnected();
            }
            catch (Exception e)
            {
                FireOnPipeMessage("Error to close pipe: " + e.Message, Severity.Error);
            }
        }

        public event EventHandler<EventArgs> OnPipeConnected;
        public event EventHandler<EventArgs> OnPipeDisconnected;
        public event EventHandler<PipeMsgEventArgs> OnPipeMessage;
        public event EventHandler<CommandReceivedEventArgs> OnPipeCommandReceived;
        /// <summary>
        /// Handlers run on the thread that raises them: the worker thread for messages from
        /// Connect, and the read thread for commands and for the disconnect it causes.
        /// </summary>
        private void FireOnPipeMessage(string msg, Severity s)
        {
            if (OnPipeMessage != null) OnPipeMessage(this, new PipeMsgEventArgs() { Message = msg, Severity = s });
        }
        private void FireOnPipeConnected()
        {
            if (OnPipeConnected != null) OnPipeConnected(this, new EventArgs());
        }
        private void FireOnPipeDisconnected()
        {
            if (OnPipeDisconnected != null) OnPipeDisconnected(this, new EventArgs());
        }
        private void FireOnPipeCommandReceived(int commandId, int callId)
        {
            if (OnPipeCommandReceived != null) OnPipeCommandReceived(this, new CommandReceivedEventArgs() { CommandId = commandId, CallId = callId });
        }
    }
}
