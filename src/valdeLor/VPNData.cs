/*
 * Wraps a VPN connection object for a Windows Forms window and exposes its state as bindable text:
 * a status line, a connection log and a smart DNS error, each raising PropertyChanged when set.
 * Callers pass a protocol display name to VPNConnectionConnect, which picks the matching manager
 * from a shared VPNClientCommon, hands it to the connection and starts it, and
 * VPNConnectionDisconnect stops it. Status and log events from the connection come back through
 * handlers that rewrite ConnectionStatus and append timestamped lines to TxtLog. When the window
 * closes, the handler disconnects, restores IPv6 bindings and clears the RAS cache, which
 * construction also clears.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using calmeVik.VPNClient;
using calmeVik.Helpers;
using NetCfg;

namespace valdeLor
{
    public class VPNData : INotifyPropertyChanged
    {
        Form _form;

        private VPNConnection vpnConnection;
        private VPNClientCommon clientCommon;

        /// <summary>
        /// Holds the short label, such as "OpenVPN TCP", that is written into log lines, not the
        /// display name passed in. VpnConnection_VPNLog checks whether it starts with "Open".
        /// </summary>
        private string _protocolName;
        private string _url;
        /// <summary>
        /// Set by GetProtocol. Any value above zero switches OpenVPN log messages to batched
        /// output.
        /// </summary>
        private int _debugLevel;

        Logger logger = new Logger();
        calmeVik.Helpers.GeneralHelper helper = new calmeVik.Helpers.GeneralHelper();
        private string appName = Assembly.GetExecutingAssembly().GetName().Name;
        private string appPath = System.Windows.Forms.Application.ExecutablePath;

        #region protocols
        /// <summary>
        /// Callers must pass these display names exactly as protocolName. Both GetProtocol and the
        /// label mapping in VPNConnectionConnect compare against these strings, so an unmatched
        /// name yields no manager.
        /// </summary>
        private const string L2TP = "Fast/Strong Encryption (L2TP)";
        private const string PPTP = "Fast/Light Encryption(PPTP)";
        private const string SSTP = "Fast/Extremely Secure(SSTP)";
        private const string IPSEC = "Fast/Secure (IPSec)";
        private const string OPENVPN_TCP = "Stable/Secure (OpenVPN-TCP)";
        private const string OPENVPN_UDP = "Stable/Fast (OpenVPN-UDP)";
        #endregion

        private const string NOTIFICATION_MESSAGE_BOX = "norlaNor client notification/info message";

        #region properties
        /// <summary>
        /// Holds OpenVPN lines collected by AppendLog until VpnConnection_VPNLog moves them into
        /// TxtLog in one append.
        /// </summary>
        private string txtShort = string.Empty;
        public string txtLog;
        public string TxtLog
        {
            get { return this.txtLog; }
            // Each assignment raises PropertyChanged, so every += in the append helpers notifies
            // listeners once per piece, and a listener can see a half-built line.
            set { this.txtLog = value; this.OnPropertyChanged("TxtLog"); }
        }

        public string connectionStatus;
        public string ConnectionStatus
        {
            get { return this.connectionStatus; }
            set { this.connectionStatus = value; this.OnPropertyChanged("ConnectionStatus"); }
        }

        private string smartDNSError;
        public string SmartDNSError
        {
            get { return this.smartDNSError; }
            set { this.smartDNSError = value; this.OnPropertyChanged("SmartDNSError"); }
        }
        #endregion
        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

        }
        public VPNData(Form form)
        {
            _form = form;

            clientCommon = new VPNClientCommon();
            clientCommon.debugLevel = 0;           
            vpnConnection = new VPNConnection(_form);

            vpnConnection.VPNStatusChanged += VpnConnection_VPNStatusChanged;
            vpnConnection.VPNLog += VpnConnection_VPNLog;
            vpnConnection.PropertyChanged += VpnConnection_PropertyChanged;
            form.FormClosing += Form_FormClosing;

            // Both strings start empty rather than null before the first status is set.
            connectionStatus = string.Empty;
            txtLog = string.Empty;

            SetStatus("Not Connected");

            clientCommon.RasCacheCleanerClear();
            clientCommon.RestoreFromBackup();

            StartLogger();

            bw_Logger = new BackgroundWorker();
            bw_Logger.DoWork += Bw_Logger_DoWork;
        }

        BackgroundWorker bw_Logger;
        /// <summary>
        /// When false, both append helpers do nothing, so TxtLog stays unchanged and the OpenVPN
        /// buffer stays empty.
        /// </summary>
        private bool _enableConnectionLogs;
        private void Bw_Logger_DoWork(object sender, DoWorkEventArgs e)
        {
            string textToAppend = (string)e.Argument;
            // Appends the text.
            if (_enableConnectionLogs == true)
            {
                TxtLog += DateTime.Now.ToString("[dd.MM.yyyy HH:mm:ss] ");
                TxtLog += _url + ": ";
                TxtLog += _protocolName + ": ";
                TxtLog += textToAppend;
                TxtLog += "\r\n";
            }
        }

        /// <summary>
        /// Copies the connection's SmartDNSError into this object's property so that listeners here
        /// are notified. Other property names are ignored.
        /// </summary>
        private void VpnConnection_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SmartDNSError")
                SmartDNSError = vpnConnection.SmartDNSError;
        }

        private void StartLogger()
        {
            // Removes the assembly name plus four characters for the extension from the executable
            // path and keeps the folder. For example, "C:\App\norlaNor.exe" loses 7 + 4 = 11
            // characters, which gives "C:\App\debug.txt". This only works when the file name
            // equals the assembly name and the extension is four characters long.
            string debugPath = appPath.Substring(0, appPath.Length - appName.Length - 4) + "debug.txt";  ///this is for .exe 
            logger.filePath = debugPath;
        }

        private void VpnConnection_VPNLog(object sender, VPNLogEventArgs e)
        {
            // Only OpenVPN sessions with a debug level above zero batch their messages. Everything
            // else goes straight into TxtLog one line at a time.
            if (_debugLevel > 0 && _protocolName.StartsWith("Open"))
            {
                AppendLog(e.Message);
                // The first ten messages after a flush only increment contor. The eleventh
                // message, or any message containing "connected" (which also matches
                // "disconnected"), flushes the buffer. Example: with contor at 10, the next line
                // is buffered and then all eleven buffered lines are appended at once.
                if (contor < 10 && !e.Message.ToLower().Contains("connected") && !e.Message.ToLower().Contains("disconnected"))
                {
                    contor++;
                    return;
                }
                // Moves the whole buffer into TxtLog with a single setter call and resets the
                // counter for the next batch.
                TxtLog += txtShort;
                txtShort = string.Empty;
                contor = 0;

            }
            else
                AppendLog_AllLines(e.Message);
        }

        private void Form_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Cleanup is skipped when an earlier handler has already cancelled the close, so a
            // window that stays open keeps its connection.
            if (e.Cancel == false)
            {
                if (vpnConnection.IsBusy)
                {
                    vpnConnection.Disconnect();
                    // Joining the current thread with a timeout only blocks it for 500 ms. This
                    // polls IsBusy twice a second on the UI thread until the disconnect finishes.
                    while (vpnConnection.IsBusy)
                        System.Threading.Thread.CurrentThread.Join(500);
                }

                // The manager is detached only after the disconnect has finished. Then IPv6
                // bindings are restored and the RAS cache is cleared before the window closes.
                vpnConnection.VPN = null;

                IPv6Manager.RestoreIPv6Bindings();

                clientCommon.RasCacheCleanerClear();
            }

        }

        /// <summary>
        /// Returns the manager that matches a display name and records debugLevel for
        /// VpnConnection_VPNLog. Unknown names return null.
        /// </summary>
        private IVPNManager GetProtocol(string protocolName, int debugLevel, bool newOpenVPNInstance, bool mitmForceSecureDNS)
        {
            _debugLevel = debugLevel;

            switch (protocolName)
            {
                case PPTP:
                    return clientCommon.PPTPManager;

                case L2TP:
                    return clientCommon.L2TPManager;

                case SSTP:
                    return clientCommon.SSTPManager;

                case IPSEC:
                    return clientCommon.IPSecManager;

                case OPENVPN_TCP:
                    // When a new instance is requested, the static cached manager is cleared
                    // before the property is read. debugLevel and forceSecureDNS are written to
                    // clientCommon only for the OpenVPN cases, ahead of that read.
                    if (newOpenVPNInstance == true)
                        VPNClientCommon.openVPNManagerTcp = null;
                    clientCommon.debugLevel = debugLevel;
                    clientCommon.forceSecureDNS = mitmForceSecureDNS;
                    return clientCommon.OpenVPNManagerTcp;

                case OPENVPN_UDP:
                    if (newOpenVPNInstance == true)
                        VPNClientCommon.openVPNManagerUdp = null;
                    clientCommon.debugLevel = debugLevel;
                    clientCommon.forceSecureDNS = mitmForceSecureDNS;
                    return clientCommon.OpenVPNManagerUdp;
            }

            return null;
        }

        private IVPNManager GetProtocol(int protocolID)
        {
            switch (protocolID)
            {
                case 0:
                    return clientCommon.PPTPManager;

                case 1:
                    return clientCommon.L2TPManager;

                case 2:
                    return clientCommon.SSTPManager;

                case 3:
                    return clientCommon.IPSecManager;

                case 4:
                    return clientCommon.OpenVPNManagerTcp;

                case 5:
                    return clientCommon.OpenVPNManagerUdp;
            }

            return null;
        }

        private int contor = 0;

        /// <summary>
        /// Stores the endpoint, label and log flag that the log helpers use. It then selects and
        /// attaches the manager, sets IPv6 handling for RAS-based managers, writes the parameters
        /// to the debug file and connects.
        /// </summary>
        public void VPNConnectionConnect(string protocolName, bool mitmForceSecureDNS,  bool mitmForceSecureDNSUsingFirewall, bool mitmDisableIPv6Traffic, string url, string userName, string vpnPassword, int debuglevel, bool newOpenVPNInstance, bool enableConnectionLogs)
        {
            _protocolName = protocolName;
            _url = url;
            _enableConnectionLogs = enableConnectionLogs;

            // Maps display names to the short labels that appear in each log line. An unmatched
            // name is kept as it is.
            if (_protocolName == VPNData.L2TP)
            {
                _protocolName = "L2TP";
            }
            else
                if (_protocolName == VPNData.PPTP)
            {
                _protocolName = "PPTP";
            }
            else
                    if (_protocolName == VPNData.IPSEC)
            {
                _protocolName = "IPSec (IKEv2)";
            }
            else
                        if (_protocolName == VPNData.SSTP)
            {
                _protocolName = "SSTP";
            }
            else
                            if (_protocolName == VPNData.OPENVPN_TCP)
            {
                _protocolName = "OpenVPN TCP";
            }
            else
                                if (_protocolName == VPNData.OPENVPN_UDP)
            {
                _protocolName = "OpenVPN UDP";
            }

            try
            {
                // Passes the original protocolName, not _protocolName, because GetProtocol matches
                // the display constants that the label mapping has just replaced. Failures are
                // rethrown with the original message text only, and the inner exception is not
                // attached.
                vpnConnection.VPN = GetProtocol(protocolName, debuglevel, newOpenVPNInstance, mitmForceSecureDNS);
            }
            catch (Exception ex)
            {
                throw new Exception("Connection error :" + Environment.NewLine + ex.Message + Environment.NewLine + Environment.NewLine + "Please try another protocol !");
            }

            // Only a RAS-based manager receives the IPv6 setting here.
            if (clientCommon.IsRasManager(vpnConnection))
                clientCommon.SetDisableIPv6(vpnConnection, mitmDisableIPv6Traffic);

            WriteLogs("s-a lansat metoda care face conexiunea in VPNData(calmeVik)");

            try
            {
                // The user name and the DNS flags go to the debug file, but the password does not.
                WriteLogs("url = " + url);
                WriteLogs("userName = " + userName);
                WriteLogs("mitmForceSecureDNS = " + mitmForceSecureDNS.ToString());
                WriteLogs("mitmForceSecureDNSUsingFirewall = " + mitmForceSecureDNSUsingFirewall.ToString());

                vpnConnection.Connect(url, userName, vpnPassword, mitmForceSecureDNS, mitmForceSecureDNSUsingFirewall);
            }
            catch (Exception ex)
            {
                throw new Exception("VPN Connect method error :" + Environment.NewLine + ex.Message);
            }
        }

        public void VPNConnectionDisconnect()
        {
            WriteLogs("s-a lansat metoda care face deconectarea in VPNData(calmeVik)");

            try
            {
                vpnConnection.Disconnect();
            }
            catch (Exception ex)
            {
                throw new Exception("VPN Disconnect method error :"+ Environment.NewLine + ex.Message);
            }
        }

        private void VpnConnection_VPNStatusChanged(object sender, EventArgs e)
        {
            // Maps each connection state to its status text. An Interrupted state with a reason
            // not listed here leaves the previous text in place, as does any status value without
            // a case.
            switch (vpnConnection.Status)
            {
                case VPNConnectionStatus.NotConnected:
                    SetStatus("Not Connected");
                    break;

                case VPNConnectionStatus.Connecting:
                    SetStatus("Connecting...");
                    break;

                case VPNConnectionStatus.Connected:
                    SetStatus("Connected");
                    break;

                case VPNConnectionStatus.Interrupted:
                    switch (vpnConnection.InterruptedStatus)
                    {
                        case VPNInterruptedStatus.InternetConnectionIsLost:
                            SetStatus("Interrupted: No Internet connection is available");
                            break;

                        case VPNInterruptedStatus.WiFiConnectionIsLost:
                            SetStatus("Interrupted: No WiFi connection is available");
                            break;

                        case VPNInterruptedStatus.WiFiConnectionIsLostInternetAvalible:
                            SetStatus("Interrupted: WiFi connection is lost, but Internet is available");
                            break;

                        case VPNInterruptedStatus.VPNServerWentDown:
                            SetStatus("Interrupted: The server you were connected to, is not available at this moment");
                            break;
                    }
                    break;
            }
        }

        private void SetStatus(string state)
        {
            ConnectionStatus = state;
        }

        /// <summary>
        /// Writes to txtShort without raising PropertyChanged, so nothing shows until
        /// VpnConnection_VPNLog flushes. Each line reads "[dd.MM.yyyy HH:mm:ss] url: label:
        /// message".
        /// </summary>
        private void AppendLog(string text)
        {
            if (_enableConnectionLogs == true)
            {
                txtShort += DateTime.Now.ToString("[dd.MM.yyyy HH:mm:ss] ");
                txtShort += _url + ": ";
                txtShort += _protocolName + ": ";
                txtShort += text;
                txtShort += "\r\n";
            }
        }

        /// <summary>
        /// Uses the same line format as AppendLog, but each piece goes through the TxtLog setter
        /// immediately.
        /// </summary>
        private void AppendLog_AllLines(string text)
        {
            if (_enableConnectionLogs == true)
            {
                TxtLog += DateTime.Now.ToString("[dd.MM.yyyy HH:mm:ss] ");
                TxtLog += _url + ": ";
                TxtLog += _protocolName + ": ";
                TxtLog += text;
                TxtLog += "\r\n";
            }
        }

        /// <summary>
        /// true disables IPv6 bindings through IPv6Manager. false restores them, which is the same
        /// call made when the form closes.
        /// </summary>
        public void DisableIPv6TrafficManage(bool mitmDisableIPv6Traffic) 
        {
            if (mitmDisableIPv6Traffic)
            {
                IPv6Manager.DisableIPv6Bindings();
                return;
            }
            IPv6Manager.RestoreIPv6Bindings();
        }

        /// <summary>
        /// Logging failures are swallowed, so writing debug.txt never makes connect or disconnect
        /// throw.
        /// </summary>
        private void WriteLogs(string logText)
        {
            try
            {
                logger.log(logText);
            }
            catch (Exception exLogging)
            {
            }
        }
    }
}
