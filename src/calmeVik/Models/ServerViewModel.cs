/*
 * Holds the descriptive data for one VPN server as settable properties: location, coordinates,
 * load figures and protocol details. Each property stores and returns its backing field with no
 * checks, so null or any text is kept as given. Counts and percentages are held as strings, not
 * numbers.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace calmeVik.Models
{
	public class ServerViewModel
	{
		private string country;

		private string serverName;

		private string serverCountry;

		private string continent;

		private bool favourite;

		private string url;

		/// <summary>
		/// Protocol details are kept twice, in this text and in the separate Protocols list, and
		/// setting one does not update the other.
		/// </summary>
		private string serverProtocols;

		/// <summary>
		/// Latitude and longitude stay 0 until set, which looks the same as a real zero coordinate.
		/// </summary>
		private double latitude;

		private double longitude;

		/// <summary>
		/// This is a public field rather than a property and has no initializer, so it is null
		/// until a caller assigns a list.
		/// </summary>
		public List<Protocol> Protocols;

		private string packageId;

		private string ip;

		private string keywords;

		/// <summary>
		/// NumberUsers and ServerFreePercent are strings, so sorting them compares text and puts
		/// "9" after "10" unless the caller parses them first.
		/// </summary>
		private string numberUsers;

		private string serverFreePercent;

		private string fastestServer;

		private string groupBy;

		private string continentBackup;

		public string Country
		{
			get
			{
				return this.country;
			}
			set
			{
				this.country = value;
			}
		}

		public string ServerName
		{
			get
			{
				return this.serverName;
			}
			set
			{
				this.serverName = value;
			}
		}

		public string ServerCountry
		{
			get
			{
				return this.serverCountry;
			}
			set
			{
				this.serverCountry = value;
			}
		}

		public string Continent
		{
			get
			{
				return this.continent;
			}
			set
			{
				this.continent = value;
			}
		}

		public bool Favourite
		{
			get
			{
				return this.favourite;
			}
			set
			{
				this.favourite = value;
			}
		}

		public string Url
		{
			get
			{
				return this.url;
			}
			set
			{
				this.url = value;
			}
		}

		public string ServerProtocols
		{
			get
			{
				return this.serverProtocols;
			}
			set
			{
				this.serverProtocols = value;
			}
		}

		public double Latitude
		{
			get
			{
				return this.latitude;
			}
			set
			{
				this.latitude = value;
			}
		}

		public double Longitude
		{
			get
			{
				return this.longitude;
			}
			set
			{
				this.longitude = value;
			}
		}

		public string PackageId
		{
			get
			{
				return this.packageId;
			}
			set
			{
				this.packageId = value;
			}
		}

		public string Ip
		{
			get
			{
				return this.ip;
			}
			set
			{
				this.ip = value;
			}
		}

		public string Keywords
		{
			get
			{
				return this.keywords;
			}
			set
			{
				this.keywords = value;
			}
		}

		public string NumberUsers
		{
			get
			{
				return this.numberUsers;
			}
			set
			{
				this.numberUsers = value;
			}
		}

		public string ServerFreePercent
		{
			get
			{
				return this.serverFreePercent;
			}
			set
			{
				this.serverFreePercent = value;
			}
		}

		public string FastestServer
		{
			get
			{
				return this.fastestServer;
			}
			set
			{
				this.fastestServer = value;
			}
		}

		public string GroupBy
		{
			get
			{
				return this.groupBy;
			}
			set
			{
				this.groupBy = value;
			}
		}

		public string ContinentBackup
		{
			get
			{
				return this.continentBackup;
			}
			set
			{
				this.continentBackup = value;
			}
		}
	}
}
