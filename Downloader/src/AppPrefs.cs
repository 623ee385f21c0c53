/*
 * Holds the downloader's serializable preferences and repairs them after each load attempt. For
 * every channel name the channel library reports, a stored channel config and charger config are
 * kept only if they pass verification. Otherwise defaults are built and stored under that name.
 * BaseAppPrefs.Load calls Load_LL whether or not deserialization succeeded, so a missing or
 * version-mismatched file still ends with an entry for every available channel.
 */
using System;
using System.Collections;
using NordeVik;

namespace Downloader
{
	[Serializable()]
	public class AppPrefs : BaseAppPrefs
	{
		public string FirmwareFilePath				= "";
		public string DataFilePath					= "";

		public string		LastChannel_Type		= "Ethernet";


		/// <summary>
		/// Both tables are keyed by channel name: ChannelPrefs holds ChannelConfig values and
		/// ChargerPrefs holds ChargerConfig values for the same key.
		/// </summary>
		public Hashtable	ChannelPrefs			= new Hashtable(13);
		public Hashtable	ChargerPrefs			= new Hashtable(13);
	

		/// <summary>
		/// Load only accepts a saved file whose FileVersion equals the value set here, so changing
		/// it makes older files ignored.
		/// </summary>
		public AppPrefs(string CompanyName, string AppName, string FileName) : base(CompanyName, AppName, FileName)
		{
			// Initialize file version

			FileVersion = 1;

		}

		public AppPrefs()
		{

		}

		public override void Load_LL(bool	ExistingFile)
		{
			string		 ErrorString = null;

			// Verify the preferences
			ChannelConfig MyNordeVikChannelConfig   = new ChannelConfig();

			// A null table is replaced so the loop below can index it.
			if (ChannelPrefs == null)
			{
				ChannelPrefs = new Hashtable(13);
			}

			string[]	AvailableChannels = NordeVik.NordeVikChannelBase.GetAvailableChannelList();

			foreach (string Channel in AvailableChannels)
			{
				bool	BuildChannel = true;
				bool	BuildCharger = true;
				if (ChannelPrefs.ContainsKey(Channel))
				{
					MyNordeVikChannelConfig = (ChannelConfig)ChannelPrefs[Channel];
					if (NordeVikChannelBase.VerifyChannelConfig(MyNordeVikChannelConfig, out ErrorString))
					{
						BuildChannel = false;
					}
				}
				if (BuildChannel)
				{
					MyNordeVikChannelConfig = NordeVikChannelBase.BuildChannelConfig(Channel);
					MyNordeVikChannelConfig.EditParmIfFound("IP Address", "10.0.0.205");

					// A failed stored entry is still in the table, so it is replaced.
					ChannelPrefs[Channel] = MyNordeVikChannelConfig;
				}

				// Verify the preferences
				ChargerConfig    MyNordeVikChargerConfig;

				if (ChargerPrefs == null)
				{
					ChargerPrefs = new Hashtable(13);
				}


				if (ChargerPrefs.ContainsKey(Channel))
				{
					MyNordeVikChargerConfig = (ChargerConfig)ChargerPrefs[Channel];
					// The charger is verified against the channel config settled just above, so a
					// rebuilt channel config can also cause the stored charger to fail and be
					// rebuilt.
					if (NordeVikChannelBase.VerifyChargerConfig(MyNordeVikChannelConfig, MyNordeVikChargerConfig, out ErrorString))
					{
						BuildCharger = false;
					}
				}
				if (BuildCharger)
				{
					MyNordeVikChargerConfig = NordeVikChannelBase.BuildChargerConfig(MyNordeVikChannelConfig);
					MyNordeVikChargerConfig.EditParmIfFound("IP Address", "10.0.0.110");
					MyNordeVikChargerConfig.EditParmIfFound("Bluetooth Address", "00:A0:96:1C:B8:BC");

					// A stored entry that failed verification is replaced.
					ChargerPrefs[Channel] = MyNordeVikChargerConfig;
				}
			}
		}
	}
}
