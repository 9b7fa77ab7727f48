/*
 * COM interface of one network class. FindComponent throws on a failing HRESULT, while
 * EnumComponents returns the HRESULT and gives its enumerator as a plain IUnknown object.
 */
using System.Runtime.InteropServices;

namespace NetCfg.Interfaces
{
    [Guid("C0E8AE97-306E-11D1-AACF-00805FC1270E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    internal interface INetCfgClass {
        void FindComponent([In][MarshalAs(UnmanagedType.LPWStr)] string pszwInfId, [MarshalAs(UnmanagedType.IUnknown)] out object ppnccItem);
        [PreserveSig]
        int EnumComponents([MarshalAs(UnmanagedType.IUnknown)] out object ppenumComponent);
    }
}
