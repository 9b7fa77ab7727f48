/*
 * Maps the six VPN protocol choices to display labels in two ways. One is a static Hashtable keyed
 * by integer id, which GetProtocol fills on first use. The other is the StringValue attribute on
 * each enum member, read by reflection and cached. Ids 0 to 5 follow the enum's default numbering,
 * so GetProtocol(4) and GetStringValue(ProtocolValues.OpenVPNTCP) both give the OpenVPN-TCP label.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;

namespace calmeVik.Models
{
	public class Protocol
	{
		public enum ProtocolValues
		{
			[StringValue("Fast/Light Encryption(PPTP)")]
			PPTP,
			[StringValue("Fast/Strong Encryption (L2TP)")]
			L2TP,
			[StringValue("Fast/Extremely Secure(SSTP)")]
			SSTP,
			[StringValue("Fast/Secure (IPSec)")]
			IPSec,
			[StringValue("Stable/Secure (OpenVPN-TCP)")]
			OpenVPNTCP,
			[StringValue("Stable/Fast (OpenVPN-UDP)")]
			OpenVPNUDP
		}

		public static Hashtable protocols = new Hashtable();

		private static Hashtable _stringValues = new Hashtable();

		private string protocolName;

		public string ProtocolName
		{
			get
			{
				return this.protocolName;
			}
			set
			{
				this.protocolName = value;
			}
		}

		/// <summary>
		/// Uses Add, so a second call once these keys exist throws ArgumentException; GetProtocol
		/// only calls it while the table is empty.
		/// </summary>
		public static void InitializeProtocol()
		{
			Protocol.protocols.Add(0, "Fast/Light Encryption(PPTP)");
			Protocol.protocols.Add(1, "Fast/Strong Encryption (L2TP)");
			Protocol.protocols.Add(2, "Fast/Extremely Secure(SSTP)");
			Protocol.protocols.Add(3, "Fast/Secure (IPSec)");
			Protocol.protocols.Add(4, "Stable/Secure (OpenVPN-TCP)");
			Protocol.protocols.Add(5, "Stable/Fast (OpenVPN-UDP)");
		}

		public static string GetProtocol(int protocolId)
		{
			if (Protocol.protocols.Count == 0)
			{
				Protocol.InitializeProtocol();
			}
			// An id outside 0 to 5 finds no entry, so the lookup gives null and ToString throws
			// NullReferenceException.
			return Protocol.protocols[protocolId].ToString();
		}

		/// <summary>
		/// Returns null when the member has no StringValue attribute, and only members that have
		/// one are cached.
		/// </summary>
		public static string GetStringValue(Enum value)
		{
			string stringValue = null;
			Type type = value.GetType();
			if (Protocol._stringValues.ContainsKey(value))
			{
				stringValue = (Protocol._stringValues[value] as StringValueAttribute).Value;
			}
			else
			{
				StringValueAttribute[] attributes = type.GetField(value.ToString()).GetCustomAttributes(typeof(StringValueAttribute), false) as StringValueAttribute[];
				if (attributes.Length > 0)
				{
					Protocol._stringValues.Add(value, attributes[0]);
					stringValue = attributes[0].Value;
				}
			}
			return stringValue;
		}
	}
}
