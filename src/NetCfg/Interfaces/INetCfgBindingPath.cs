/*
 * COM interface of one binding path. IsSamePathAs, IsSubPathOf and IsEnabled keep their HRESULT as
 * the int result, so a nonzero success code is not turned into an exception, while Enable and
 * GetPathToken throw on failure.
 */
using System.Runtime.InteropServices;

namespace NetCfg.Interfaces
{
    [Guid("C0E8AE96-306E-11D1-AACF-00805FC1270E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    internal interface INetCfgBindingPath {
        [PreserveSig]
        int IsSamePathAs([In] INetCfgBindingPath pPath);
        [PreserveSig]
        int IsSubPathOf([In] INetCfgBindingPath pPath);
        [PreserveSig]
        int IsEnabled();
        void Enable([In][MarshalAs(UnmanagedType.Bool)] bool fEnable);
        void GetPathToken([MarshalAs(UnmanagedType.LPWStr)] out string ppszwPathToken);
    }
}
