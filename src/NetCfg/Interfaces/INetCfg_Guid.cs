using System;

namespace NetCfg.Interfaces
{
    /// <summary>
    /// IPv6Manager passes these with ref, so they are static fields that are not readonly.
    /// </summary>
    internal static class INetCfg_Guid
    {
        public static Guid CLSID_CNetCfg = new Guid("5B035261-40F9-11D1-AAEC-00805FC1270E");
        public static Guid IID_DevClassNetTrans = new Guid("4D36E975-E325-11CE-BFC1-08002BE10318");
        public static Guid IID_INetCfgClass = new Guid("C0E8AE97-306E-11D1-AACF-00805FC1270E");
    }
}
