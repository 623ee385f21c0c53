/*
 * Parses the command line left to right in one pass: an argument whose name is an OperationName
 * value runs that operation, and any other is a preference that SetPref checks and saves at once.
 * The channel is made only at the first operation, from the config stored under LastChannel_Type
 * at that moment, and HookEvents prints what it reports. Each operation is waited for before the
 * next argument is read, and the response-object event fills LastObjects, through which a later
 * Set_* starts from the object its Get_* returned.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using NordeVik;

namespace Downloader
{
	/// <summary>
	/// Console start of the Downloader: loads the preferences, applies the Name=Value arguments and
	/// runs the named operations in order on the channel the preferences choose.
	/// </summary>
	public class Program
	{
		static AppPrefs				Prefs;
		/// <summary>
		/// Null until the first operation, so a command line of preferences alone never opens a
		/// channel.
		/// </summary>
		static NordeVikChannelBase	Channel;

		// The last response object of each operation, so a Set can start from what a Get returned.
		static Hashtable			LastObjects		= new Hashtable();

		/// <summary>
		/// The exit code is 1 only when a preference is refused or a step throws; error statuses
		/// from the device are printed but leave it at 0.
		/// </summary>
		[STAThread]
		public static int Main(string[] args)
		{
			int	ExitCode = 0;

			// The Downloader offers every channel.
			NordeVikChannelBase.m_AuthorizedChannelTypes = (int)(AuthorizedChannelTypes.Bluetooth_Direct | AuthorizedChannelTypes.Bluetooth_Gateway
				| AuthorizedChannelTypes.Ethernet | AuthorizedChannelTypes.Serial);
			if (args.Length == 0)
			{
				Console.WriteLine("Usage: mono Downloader.exe [Name=Value ...] [Operation[=Value] ...]");
				Console.WriteLine("Channels: " + NordeVikChannelBase.GetAvailableChannelListStr());
				return 0;
			}

			Prefs = new AppPrefs("NordeVik", "Downloader", "Downloader.prefs");
			BaseAppPrefs.Load(ref Prefs);

			try
			{
				foreach (string Arg in args)
				{
					// Split at the first '=', so a value may itself contain '='; an argument
					// without '=' has a null value.
					string	Name = Arg.Contains("=") ? Arg.Substring(0, Arg.IndexOf('=')) : Arg;
					string	Value = Arg.Contains("=") ? Arg.Substring(Arg.IndexOf('=') + 1) : null;
					OperationName	Op;

					// The match is exact and case-sensitive, so "open_channel" is taken as a
					// preference name.
					if (Enum.IsDefined(typeof(OperationName), Name))
					{
						Op = (OperationName)Enum.Parse(typeof(OperationName), Name);
						// Made once: a LastChannel_Type given after the first operation is saved
						// but does not change this channel.
						if (Channel == null)
						{
							Channel = NordeVikChannelBase.InitChannel((ChannelConfig)Prefs.ChannelPrefs[Prefs.LastChannel_Type]);
							HookEvents(Channel);
						}
						RunOperation(Op, Value);
						Channel.WaitForDone();
					}
					else if (!SetPref(Name, Value))
					{
						// A refused preference stops the loop, so no later argument is run.
						ExitCode = 1;
						break;
					}
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("Error: " + ex.Message);
				ExitCode = 1;
			}

			if (Channel != null)
			{
				Channel.FormClosing();
				Channel.ConsoleExitingCleanup();
			}
			// A channel that failed to open still has its worker waiting, so the process is ended
			// here.
			Environment.Exit(ExitCode);
			return ExitCode;
		}

		/// <summary>
		/// A field of AppPrefs is set directly; any other name is a parameter of the channel and
		/// charger configs of LastChannel_Type. Both configs are checked before the prefs are saved.
		/// </summary>
		static bool SetPref(string Name, string Value)
		{
			FieldInfo	Field = typeof(AppPrefs).GetField(Name);
			string		FirstBadKey;

			if ((Field != null) && (Field.FieldType == typeof(string)))
			{
				Field.SetValue(Prefs, Value);
			}
			else
			{
				((BaseConfig)Prefs.ChannelPrefs[Prefs.LastChannel_Type]).EditParmIfFound(Name, Value);
				((BaseConfig)Prefs.ChargerPrefs[Prefs.LastChannel_Type]).EditParmIfFound(Name, Value);
			}

			// The configs of LastChannel_Type as it stands now are the ones edited and checked, so
			// "LastChannel_Type=Serial" must come before "Com Port=..." for the port to land in
			// Serial's config.
			ChannelConfig	tChannel = (ChannelConfig)Prefs.ChannelPrefs[Prefs.LastChannel_Type];
			if (tChannel == null)
			{
				FirstBadKey = "LastChannel_Type";
			}
			else if (NordeVikChannelBase.VerifyChannelConfig(tChannel, out FirstBadKey)
				&& NordeVikChannelBase.VerifyChargerConfig(tChannel, (ChargerConfig)Prefs.ChargerPrefs[Prefs.LastChannel_Type], out FirstBadKey))
			{
				// Saved only when both checks pass; "Com Port=ttyS4" prints "Bad Com Port" and
				// leaves the file unchanged.
				BaseAppPrefs.Save(Prefs);
				return true;
			}
			Console.WriteLine("Bad " + FirstBadKey);
			return false;
		}

		static void RunOperation(OperationName Op, string Value)
		{
			string[]	Values = (Value == null) ? new string[0] : Value.Split(',');
			string		Changed = "";
			CommBuffer	tBuff;

			switch (Op)
			{
				case OperationName.Open_Channel:
					Channel.OpenChannel();
					break;
				case OperationName.Connect_Charger:
					Channel.ConnectCharger((ChargerConfig)Prefs.ChargerPrefs[Prefs.LastChannel_Type]);
					break;
				case OperationName.Disconnect_Charger:
					Channel.DisconnectCharger();
					break;
				case OperationName.Close_Channel:
					Channel.CloseChannel();
					break;
				case OperationName.Discover:
					if (Channel.CanDiscover())
					{
						Channel.NewOperation(Op);
					}
					else
					{
						Console.WriteLine("This channel cannot discover");
					}
					break;
				case OperationName.Download_Charger_Firmware:
					if (!Channel.SendTI_Firmware(Prefs.FirmwareFilePath))
					{
						Console.WriteLine("Firmware file refused: " + Prefs.FirmwareFilePath);
					}
					break;
				// Value is not read; a newly constructed TimeRecCharger is sent.
				case OperationName.Set_Time:
					Channel.NewOperation(Op, new TimeRecCharger());
					break;
				case OperationName.Get_Setup_Data:
				case OperationName.Get_Hw_Config:
					Channel.NewOperation(Op);
					Channel.WaitForDone();
					// Written only when a file name was given and a response object for this Get
					// has been stored.
					if ((Value != null) && (LastObjects[Op] != null))
					{
						File.WriteAllText(Value, ((SmartObject)LastObjects[Op]).ToXML());
					}
					break;
				case OperationName.Set_Setup_Data:
				case OperationName.Set_Hw_Config:
					// The Get of the same kind comes just before the Set in OperationName.
					SmartObject	tObject = (SmartObject)((SmartObject)LastObjects[Op - 1]).Clone();
					// FromXML appends one line per changed field to Changed, such as "    End Soc
					// Val: 91   (90)".
					tObject.FromXML(File.ReadAllText(Value), CopyTypes.Clone, ref Changed);
					Console.Write("Changed\r\n" + Changed);
					Channel.NewOperation(Op, tObject);
					break;
				case OperationName.Get_Records:
					RecordBlockRequest	tRequest = new RecordBlockRequest();
					// Value is "first,count", e.g. "Get_Records=2,2"; a missing part or a number
					// above 65535 throws.
					tRequest.first_rec = UInt16.Parse(Values[0]);
					tRequest.num_recs = UInt16.Parse(Values[1]);
					Channel.NewOperation(Op, tRequest);
					Channel.WaitForDone();
					Channel.CloneRecvBuffer(out tBuff);
					// Only whole 125-byte records are read: 250 bytes give records at 0 and 125,
					// and 260 bytes give the same two.
					for (int i = 0; (i + 125) <= tBuff.Length; i += 125)
					{
						ChargeRecord	tRecord = new ChargeRecord();
						CommBuffer		tRecordBuff = new CommBuffer(125);
						tRecordBuff.Add(tBuff, i, 125);
						tRecord.FromBytes(tRecordBuff);
						Console.Write(tRecord.ToLog());
					}
					break;
				case OperationName.Get_Data_Dump:
					Channel.NewOperation(Op, Value);
					Channel.WaitForDone();
					Channel.CloneRecvBuffer(out tBuff);
					using (FileStream fs = File.Create(Prefs.DataFilePath))
					{
						fs.Write(tBuff.Bytes, 0, tBuff.Length);
					}
					break;
				case OperationName.Send_Key:
				case OperationName.Add_Test_Charge_Records:
					Channel.NewOperation(Op, Int16.Parse(Value));
					break;
				case OperationName.Send_Raw_Buffer:
					// Hex bytes: the message type, then the payload.
					tBuff = new CommBuffer(500);
					// Values[0] is the type: "Send_Raw_Buffer=55,1" sends type 0x55 with the
					// payload byte 0x01; each part is parsed as hex, and one above FF throws.
					for (int i = 1; i < Values.Length; i++)
					{
						tBuff.Add(Convert.ToByte(Values[i], 16));
					}
					Channel.NewOperation(Op, Convert.ToByte(Values[0], 16), tBuff);
					break;
				default:
					Channel.NewOperation(Op);
					break;
			}
		}

		static void HookEvents(NordeVikChannelBase tChannel)
		{
			tChannel.m_LogEvent += delegate(NordeVikChannelBase s, NordeVikLogEventArgs e)
			{
				if (e.Msg != "HIDE")
				{
					Console.WriteLine(e.Msg);
				}
			};
			tChannel.m_ChargerResponseObjectEvent += delegate(NordeVikChannelBase s, SmartObject tObject, OperationName tOp)
			{
				// The only writer of LastObjects, keyed by the operation that produced the object;
				// Set_* depends on this having fired for its Get.
				LastObjects[tOp] = tObject;
				Console.Write(tObject.ToLog());
				if (tObject is HWConfig)
				{
					Console.WriteLine("Max kW: " + NordeVikChannelBase.TranslateMaxKwIndex(((HWConfig)tObject).max_kw_index));
				}
			};
			tChannel.m_DiscoveryEvent += delegate(NordeVikChannelBase s, DiscoveryObject tDiscovery)
			{
				foreach (string Found in tDiscovery.NameAndAddresses)
				{
					Console.WriteLine(Found);
				}
			};
			tChannel.m_ProgressEvent += delegate(NordeVikChannelBase s, int Percentage)
			{
				Console.WriteLine(Percentage + "%");
			};
			tChannel.m_RawResponseBufferEvent += delegate(NordeVikChannelBase s, ResponseStatus tStatus, byte MessageType, CommBuffer tBuffer)
			{
				Console.WriteLine("Raw " + MessageType.ToString("X2") + ": " + tBuffer.ToStrHex());
			};
			tChannel.m_ConnectionStatus += delegate(NordeVikChannelBase s, ConnectionState tState)
			{
				Console.WriteLine("Connection: " + tState);
			};
			tChannel.m_ResponseStatusEvent += delegate(NordeVikChannelBase s, ResponseStatus tStatus)
			{
				if ((tStatus != ResponseStatus.Ok) && (tStatus != ResponseStatus.Waiting))
				{
					Console.WriteLine("Response: " + tStatus);
				}
			};
		}
	}
}
