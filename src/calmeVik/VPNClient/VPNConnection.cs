/*
 * Drives one VPN session through an IVPNManager and keeps a SmartDNS helper in step with it.
 * Connect resets the per-session state, runs the SmartDNS connecting step and then asks the
 * manager to dial. The manager's connected, not-connected and disconnected events each run a
 * SmartDNS step and then set Status. A drop the user did not ask for becomes Interrupted, and its
 * reason comes from comparing the adapters now with those recorded at connect time. Exceptions
 * from SmartDNS steps are caught, so they never stop the VPN flow; only the first message is kept.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using NetCfg;
using NetMon;

namespace calmeVik.VPNClient
{
    /// <summary>
    /// One VPN connection through the manager in VPN, with SmartDNS around it. Status changes on
    /// the thread that reports it; VPNStatusChanged, VPNLog and PropertyChanged reach the form's
    /// thread.
    /// </summary>
    internal class VPNConnection : INotifyPropertyChanged
    {
        /// <summary>
        /// Used only to move events onto the UI thread; when it is null, handlers run on whatever
        /// thread raised the change.
        /// </summary>
        private Form form;
        private IVPNManager vpn;
        private SmartDNS smartDNS;
        /// <summary>
        /// Recorded at Connect and again when the manager reports a connection;
        /// GetInterruptedStatus compares the current adapters against it.
        /// </summary>
        private NetworkStatus connectedNetworkStatus;
        /// <summary>
        /// Set by Disconnect and cleared by Connect; VPN_VPNDisconnected uses it to tell a
        /// requested hang-up from an interruption.
        /// </summary>
        private bool disconnectAsked;
        private string smartDNSError;

        public VPNConnection(Form form)
        {
            this.form = form;
            // Starting at NotConnected makes IsBusy false until the first Connect.
            Status = VPNConnectionStatus.NotConnected;
        }

        public event EventHandler VPNStatusChanged;

        public event EventHandler<VPNLogEventArgs> VPNLog;

        public event PropertyChangedEventHandler PropertyChanged;

        public VPNConnectionStatus Status { get; private set; }

        public VPNInterruptedStatus InterruptedStatus { get; private set; }

        public bool IsBusy
        {
            // Connecting, Connected and Interrupted all count as busy, so an interrupted session
            // stays busy until Disconnect or a new manager event resets it.
            get { return Status != VPNConnectionStatus.NotConnected; }
        }

        /// <summary>
        /// The message of the first SmartDNS step that failed since Connect.
        /// </summary>
        public string SmartDNSError
        {
            get { return smartDNSError; }
            private set
            {
                smartDNSError = value;
                // The change is raised on every set, even when the value is unchanged, and it is
                // queued to the form's thread.
                OnFormThread(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SmartDNSError")));
            }
        }

        public IVPNManager VPN
        {
            get { return vpn; }
            set
            {
                // The four handlers move from the old manager to the new one, so a replaced
                // manager can no longer change this object's status. Assigning null only detaches
                // them.
                if (vpn != null)
                {
                    vpn.VPNLog -= VPN_VPNLog;
                    vpn.VPNConnected -= VPN_VPNConnected;
                    vpn.VPNNotConnected -= VPN_VPNNotConnected;
                    vpn.VPNDisconnected -= VPN_VPNDisconnected;
                }
                vpn = value;
                if (vpn != null)
                {
                    vpn.VPNLog += VPN_VPNLog;
                    vpn.VPNConnected += VPN_VPNConnected;
                    vpn.VPNNotConnected += VPN_VPNNotConnected;
                    vpn.VPNDisconnected += VPN_VPNDisconnected;
                }
            }
        }

        public void Connect(string server, string user, string pass, bool forceSecureDNS, bool forceSecureDNSUsingFirewall)
        {
            // Reset before anything can raise events: the flag, the adapter baseline and the
            // error. This way an error from the previous session is cleared from the form before
            // the new attempt starts.
            disconnectAsked = false;
            connectedNetworkStatus = new NetworkStatus();
            SmartDNSError = null;
            SetStatus(VPNConnectionStatus.Connecting);

            // A new SmartDNS is made for each Connect, and its log lines go through the same
            // handler as the manager's.
            smartDNS = new SmartDNS();
            smartDNS.UseTcpip = forceSecureDNS;
            smartDNS.UseFirewall = forceSecureDNSUsingFirewall;
            smartDNS.VPNLog += VPN_VPNLog;
            // StepConnecting runs before the dial starts; when SmartDNS is not enabled,
            // RunSmartDNSStep skips it.
            RunSmartDNSStep(s => s.StepConnecting());

            // VPN must be assigned before Connect, because the dial goes to that manager.
            vpn.Connect(server, user, pass);
        }

        public void Disconnect()
        {
            // The flag is set before the manager is told, so a disconnected event raised from
            // inside vpn.Disconnect is already treated as requested.
            disconnectAsked = true;
            if (vpn != null)
                vpn.Disconnect();
            // From Interrupted the status is reset here directly instead of waiting for a manager
            // event; in other states it changes only when the manager reports back.
            if (Status == VPNConnectionStatus.Interrupted)
                SetStatus(VPNConnectionStatus.NotConnected);
        }

        private void VPN_VPNConnected(object sender, EventArgs e)
        {
            // The baseline is taken again once the link is up, replacing the one from Connect, so
            // adapter changes made while dialling are not later counted as lost.
            connectedNetworkStatus = new NetworkStatus();
            RunSmartDNSStep(s => s.StepConnected());
            SetStatus(VPNConnectionStatus.Connected);
        }

        private void VPN_VPNNotConnected(object sender, EventArgs e)
        {
            // A not-connected report is final: SmartDNS is stepped back and no interruption reason
            // is worked out.
            RunSmartDNSStep(s => s.StepDisconnected());
            SetStatus(VPNConnectionStatus.NotConnected);
        }

        private void VPN_VPNDisconnected(object sender, EventArgs e)
        {
            RunSmartDNSStep(s => s.StepDisconnected());
            // A requested hang-up ends as NotConnected; only an unrequested one goes on to work
            // out a reason.
            if (disconnectAsked)
            {
                SetStatus(VPNConnectionStatus.NotConnected);
                return;
            }
            // InterruptedStatus is set before SetStatus, so handlers reacting to Interrupted read
            // the new reason.
            InterruptedStatus = GetInterruptedStatus();
            SetStatus(VPNConnectionStatus.Interrupted);
        }

        private void VPN_VPNLog(object sender, VPNLogEventArgs e)
        {
            // Log lines from both the manager and SmartDNS arrive here and are raised again with
            // this object as sender.
            OnFormThread(() => VPNLog?.Invoke(this, e));
        }

        /// <summary>
        /// Compares the adapters now with the snapshot taken when the connection was made.
        /// </summary>
        private VPNInterruptedStatus GetInterruptedStatus()
        {
            NetworkStatus current = new NetworkStatus();
            // True when any wireless interface is among those that current.Disconnected reports
            // against the baseline.
            bool wifiLost = current.Disconnected(connectedNetworkStatus).Any(ni => ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211);
            // Loopback is ignored, so only a real adapter that is up counts as a path out.
            bool anyUp = current.Any(ni => ni.NetworkInterfaceType != NetworkInterfaceType.Loopback && ni.OperationalStatus == OperationalStatus.Up);

            // Example: Wi-Fi dropped while Ethernet is up gives the
            // Wi-Fi-lost-but-internet-available reason; Wi-Fi dropped with nothing up gives Wi-Fi
            // lost; no Wi-Fi loss and nothing up gives internet lost; otherwise the server is
            // blamed.
            if (wifiLost)
                return anyUp ? VPNInterruptedStatus.WiFiConnectionIsLostInternetAvalible : VPNInterruptedStatus.WiFiConnectionIsLost;
            if (!anyUp)
                return VPNInterruptedStatus.InternetConnectionIsLost;
            return VPNInterruptedStatus.VPNServerWentDown;
        }

        private void RunSmartDNSStep(Action<SmartDNS> step)
        {
            // Does nothing before the first Connect, when there is no SmartDNS, and while SmartDNS
            // is not enabled.
            if (smartDNS == null || !smartDNS.Enabled)
                return;
            try
            {
                step(smartDNS);
            }
            catch (Exception ex)
            {
                // The first failure wins; later ones are dropped until Connect clears the error.
                if (SmartDNSError == null)
                    SmartDNSError = ex.Message;
            }
        }

        private void SetStatus(VPNConnectionStatus status)
        {
            // Status is assigned at once on the reporting thread, while the event is queued. A
            // form-thread handler therefore reads the latest status, which may already be newer
            // than the change that queued it.
            Status = status;
            OnFormThread(() => VPNStatusChanged?.Invoke(this, EventArgs.Empty));
        }

        private void OnFormThread(Action action)
        {
            // BeginInvoke queues without waiting, so a background caller never blocks on the UI
            // thread. On the UI thread, or with no form, the action runs at once.
            if (form != null && form.InvokeRequired)
                form.BeginInvoke(action);
            else
                action();
        }
    }
}
