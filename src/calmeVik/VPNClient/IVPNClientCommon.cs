/*
 * A contract for a VPN client that exposes one IVPNManager per protocol, with OpenVPN split into
 * separate TCP and UDP managers, plus operations that act on a VPNConnection or on shared client
 * state.
 */
namespace calmeVik.VPNClient
{
    #region IVPNClientCommon Interface

    internal interface IVPNClientCommon
    {
        #region Properties

        IVPNManager PPTPManager { get; }

        IVPNManager L2TPManager { get; }

        IVPNManager SSTPManager { get; }

        IVPNManager IPSecManager { get; }

        IVPNManager OpenVPNManagerTcp { get; }

        IVPNManager OpenVPNManagerUdp { get; }
        #endregion

        bool IsRasManager(VPNConnection vpnConnection);

        void RestoreFromBackup();

        void RasCacheCleanerClear();
        void SetDisableIPv6(VPNConnection vpnConnection, bool mitmDisableIPv6Traffic);
    }

    #endregion
}
