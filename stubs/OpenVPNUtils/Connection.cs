// Stand-in for the OpenVPNUtils library, which no package registry serves: only the members this
// program calls. It runs the openvpn program, passes on each line it prints and follows its state.
using System;
using System.ComponentModel;
using System.Diagnostics;
using OpenVPNUtils.States;

namespace OpenVPNUtils
{
    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }

    public class NeedLoginAndPasswordEventArgs : EventArgs
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    public class LogManager
    {
        public int DebugLevel { get; set; }
    }

    public abstract class Connection
    {
        protected Connection()
        {
            Logs = new LogManager();
            State = new State();
        }

        public LogManager Logs { get; private set; }
        public State State { get; private set; }

        public event EventHandler<NeedLoginAndPasswordEventArgs> NeedLoginAndPassword;

        public abstract void Connect();
        public abstract void Disconnect();

        protected NeedLoginAndPasswordEventArgs OnNeedLoginAndPassword()
        {
            NeedLoginAndPasswordEventArgs e = new NeedLoginAndPasswordEventArgs();
            if (NeedLoginAndPassword != null)
                NeedLoginAndPassword(this, e);
            return e;
        }
    }

    /// <summary>
    /// Runs the openvpn executable as a child process with --config and reads what it prints.
    /// </summary>
    public class UserSpaceConnection : Connection
    {
        private readonly string binaryPath;
        private readonly string configPath;
        private readonly EventHandler<LogEventArgs> logHandler;
        private Process process;

        public UserSpaceConnection(string binaryPath, string configPath, EventHandler<LogEventArgs> logHandler, int debugLevel, bool smartCardSupport)
        {
            this.binaryPath = binaryPath;
            this.configPath = configPath;
            this.logHandler = logHandler;
            Logs.DebugLevel = debugLevel;
        }

        public override void Connect()
        {
            if (State.CreateSnapshot().ConnectionState != VPNConnectionState.Stopped)
                throw new InvalidOperationException("The connection is not stopped.");

            Process started = new Process();
            started.StartInfo = new ProcessStartInfo(binaryPath, "--config \"" + configPath + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            started.EnableRaisingEvents = true;
            started.OutputDataReceived += Process_OutputDataReceived;
            started.Exited += Process_Exited;
            try
            {
                started.Start();
            }
            catch (Win32Exception ex)
            {
                throw new InvalidOperationException("Cannot start " + binaryPath + ": " + ex.Message, ex);
            }
            process = started;
            State.Change(VPNConnectionState.Initializing);
            started.BeginOutputReadLine();
        }

        public override void Disconnect()
        {
            VPNConnectionState current = State.CreateSnapshot().ConnectionState;
            if (current != VPNConnectionState.Initializing && current != VPNConnectionState.Running)
                throw new InvalidOperationException("The connection is not running.");

            State.Change(VPNConnectionState.Stopping);
            try
            {
                process.Kill();
            }
            catch (InvalidOperationException)
            {
                // It has ended already.
            }
        }

        private void Process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e.Data == null)
                return;
            logHandler(this, new LogEventArgs(e.Data));

            if (e.Data.Contains("Initialization Sequence Completed"))
                State.Change(VPNConnectionState.Running);
            else if (e.Data.StartsWith("Enter Auth Username"))
            {
                NeedLoginAndPasswordEventArgs login = OnNeedLoginAndPassword();
                ((Process)sender).StandardInput.WriteLine(login.UserName);
                ((Process)sender).StandardInput.WriteLine(login.Password);
            }
        }

        private void Process_Exited(object sender, EventArgs e)
        {
            // Waits for the rest of what it printed before it counts as stopped.
            ((Process)sender).WaitForExit();
            State.Change(VPNConnectionState.Stopped);
        }
    }
}
