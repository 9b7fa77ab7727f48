/*
 * COM interface of a network component, declaring four string calls. Each string is marshalled as
 * a wide-character pointer, and none uses PreserveSig, so a failing HRESULT surfaces as an
 * exception.
 */
using System.Runtime.InteropServices;

namespace NetCfg.Interfaces
{
    [Guid("C0E8AE99-306E-11D1-AACF-00805FC1270E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    internal interface INetCfgComponent {
        void GetDisplayName([MarshalAs(UnmanagedType.LPWStr)] out string ppszwDisplayName);
        void SetDisplayName([In][MarshalAs(UnmanagedType.LPWStr)] string pszwDisplayName);
        void GetHelpText([MarshalAs(UnmanagedType.LPWStr)] out string pszwHelpText);
        void GetId([MarshalAs(UnmanagedType.LPWStr)] out string ppszwId);
    }
}
