/*
 * Supplies a VPN manager for each protocol and forwards a few cleanup calls. The TCP and UDP
 * OpenVPN managers live in static fields, so each is created once and shared by every instance.
 * The other four managers are built anew on each read.
 */
namespace calmeVik.VPNClient
{
	internal class VPNClientCommon : IVPNClientCommon
	{
		/// <summary>
		/// Whichever instance reads the property last pushes its debugLevel and forceSecureDNS onto
		/// the shared manager.
		/// </summary>
		public static IVPNManager openVPNManagerTcp;

		public static IVPNManager openVPNManagerUdp;

		/// <summary>
		/// Takes effect only when an OpenVPN property is next read; changing it alone leaves the
		/// existing managers unchanged.
		/// </summary>
		public int debugLevel;

		public bool forceSecureDNS;

		public IVPNManager OpenVPNManagerTcp
		{
			get
			{
				if (VPNClientCommon.openVPNManagerTcp == null)
				{
					VPNClientCommon.openVPNManagerTcp = new OpenVPNManager(null, OpenVPNProtocolType.Tcp, this.debugLevel, this.forceSecureDNS);
				}
				else
				{
					VPNClientCommon.openVPNManagerTcp.DebugLevelNew = this.debugLevel;
					VPNClientCommon.openVPNManagerTcp.ForceSecureDNS = this.forceSecureDNS;
				}
				return VPNClientCommon.openVPNManagerTcp;
			}
		}

		public IVPNManager OpenVPNManagerUdp
		{
			get
			{
				if (VPNClientCommon.openVPNManagerUdp == null)
				{
					VPNClientCommon.openVPNManagerUdp = new OpenVPNManager(null, OpenVPNProtocolType.Udp, this.debugLevel, this.forceSecureDNS);
				}
				else
				{
					VPNClientCommon.openVPNManagerUdp.DebugLevelNew = this.debugLevel;
					VPNClientCommon.openVPNManagerUdp.ForceSecureDNS = this.forceSecureDNS;
				}
				return VPNClientCommon.openVPNManagerUdp;
			}
		}

		/// <summary>
		/// Each read returns a new object, so two reads never give the same instance.
		/// </summary>
		public IVPNManager PPTPManager
		{
			get
			{
				return new PPTPManager(null);
			}
		}

		public IVPNManager L2TPManager
		{
			get
			{
				return new L2TPManager(null);
			}
		}

		public IVPNManager SSTPManager
		{
			get
			{
				return new SSTPManager(null);
			}
		}

		public IVPNManager IPSecManager
		{
			get
			{
				return new IPSecManager(null);
			}
		}

		public bool IsRasManager(VPNConnection vpnConnection)
		{
			bool result;
			if (vpnConnection.VPN is RasManager)
			{
				result = true;
			}
			else
			{
				result = false;
			}
			return result;
		}

		/// <summary>
		/// Needs a RasManager behind the connection; otherwise the as cast gives null and the
		/// assignment throws, so check IsRasManager first.
		/// </summary>
		public void SetDisableIPv6(VPNConnection vpnConnection, bool mitmDisableIPv6Traffic)
		{
			(vpnConnection.VPN as RasManager).DisableIPv6 = mitmDisableIPv6Traffic;
		}

		public void RestoreFromBackup()
		{
			NetCfg.SmartDNS.RestoreFromBackup();
		}

		public void RasCacheCleanerClear()
		{
			RasCacheCleaner.Clear();
		}
	}
}
