/*
 * Reasons a VPN connection was interrupted, with None as the zero default value.
 */
using System;

namespace calmeVik.VPNClient
{
    #region VPNInterruptedStatus Enum

    internal enum VPNInterruptedStatus
    {
        None,
        InternetConnectionIsLost,
        WiFiConnectionIsLost,
        WiFiConnectionIsLostInternetAvalible,
        VPNServerWentDown
    }

    #endregion
}
