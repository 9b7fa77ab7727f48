/*
 * Transport choice for OpenVPN; Udp is first, so it is the default value.
 */
using System;

namespace calmeVik.VPNClient {
    #region OpenVPNProtocolType Enum

    public enum OpenVPNProtocolType {
        Udp,
        Tcp
    }

    #endregion
}
