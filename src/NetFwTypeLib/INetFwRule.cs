/*
 * Declares a firewall rule COM interface as get/set properties, embedded with TypeIdentifier.
 * Accessors are InternalCall with no body, so each call goes to the COM object by its DispId, not
 * by its position; the IDs need not be consecutive. Strings travel as BSTRs, while enums, integers
 * and the bool go as plain values. Setters are marked In, so values only flow into the rule.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NetFwTypeLib
{
    [ComImport]
    [Guid("AF230D27-BABA-4E42-ACED-F524F22CFCE2")]
    [TypeIdentifier]
    public interface INetFwRule
    {
        /// <summary>
        /// The rule's name; INetFwRules.Remove takes this same string to delete the rule.
        /// </summary>
        [DispId(1)]
        string Name
        {
            [DispId(1)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [DispId(1)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }

        [DispId(2)]
        string Description
        {
            [DispId(2)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [DispId(2)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }

        /// <summary>
        /// A plain integer IP protocol number, for example 6 for TCP or 17 for UDP, not an enum.
        /// </summary>
        [DispId(5)]
        int Protocol
        {
            [DispId(5)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [DispId(5)]
            [param: In]
            [MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }

        /// <summary>
        /// Held as one string, so a single value can carry several ports.
        /// </summary>
        [DispId(7)]
        string RemotePorts
        {
            [DispId(7)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [DispId(7)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }

        /// <summary>
        /// Held as one string, so a single value can carry several addresses.
        /// </summary>
        [DispId(9)]
        string RemoteAddresses
        {
            [DispId(9)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [DispId(9)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }

        /// <summary>
        /// Takes NET_FW_RULE_DIRECTION_, where 1 is inbound and 2 outbound.
        /// </summary>
        [DispId(11)]
        NET_FW_RULE_DIRECTION_ Direction
        {
            [DispId(11)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [DispId(11)]
            [param: In]
            [MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }

        /// <summary>
        /// A string, not an enum, so it is passed through as text.
        /// </summary>
        [DispId(13)]
        string InterfaceTypes
        {
            [DispId(13)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [DispId(13)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }

        /// <summary>
        /// A plain bool with no MarshalAs, so the default COM marshalling for bool applies.
        /// </summary>
        [DispId(14)]
        bool Enabled
        {
            [DispId(14)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [DispId(14)]
            [param: In]
            [MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }

        /// <summary>
        /// Takes NET_FW_ACTION_, where 0 blocks and 1 allows.
        /// </summary>
        [DispId(18)]
        NET_FW_ACTION_ Action
        {
            [DispId(18)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [DispId(18)]
            [param: In]
            [MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }
    }
}
