/*
 * COM binding control for a component. BindTo and UnbindFrom throw on failure.
 * SupportsBindingInterface, IsBoundTo and IsBindableTo return their HRESULT so that success codes
 * can be compared, and EnumBindingPaths gives its enumerator as a plain IUnknown object.
 */
using System.Runtime.InteropServices;

namespace NetCfg.Interfaces
{
    [Guid("C0E8AE9E-306E-11D1-AACF-00805FC1270E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    internal interface INetCfgComponentBindings {
        void BindTo([In] INetCfgComponent pnccItem);
        void UnbindFrom([In] INetCfgComponent pnccItem);
        [PreserveSig]
        int SupportsBindingInterface([In] SUPPORTS_BINDING_INTERFACE_FLAGS dwFlags, [In][MarshalAs(UnmanagedType.LPWStr)] string pszwInterfaceName);
        [PreserveSig]
        int IsBoundTo([In] INetCfgComponent pnccItem);
        [PreserveSig]
        int IsBindableTo([In] INetCfgComponent pnccItem);
        void EnumBindingPaths([In] int dwFlags, [MarshalAs(UnmanagedType.IUnknown)] out object ppIEnum);
    }
}
