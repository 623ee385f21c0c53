namespace NordeVik
{	
	/// <summary>
	/// Connection State
	/// </summary>
	public enum ConnectionState
	{
		/// <summary>
		/// The values rise as the link gets closer: a channel must be connected before the charger
		/// is.
		/// </summary>
		No_Connection	=0,
		Channel_Connected	=1,
		Charger_Connected	=2
	}
	
	/// <summary>
	/// Channel types
	/// </summary>
	public enum ChannelTypes
	{
		/// <summary>
		/// The values are single bits, so they can be combined as flags.
		/// </summary>
		Bluetooth_Direct	=0x01,
		Bluetooth_Gateway	=0x02,
		Ethernet			=0x04,
		Serial				=0x08
	}

	/// <summary>
	/// Operation
	/// </summary>
	public enum OperationName
	{		
		/// <summary>
		/// Init (-1) comes before Idle. The order from 1 onward follows a session from opening the
		/// channel to closing it.
		/// </summary>
		Init						=-1,
		Idle						= 0,
		Open_Channel				= 1,
		Discover					= 2,
		Connect_Charger				= 3,
		Get_Info					= 4,
		Get_Time					= 5,
		Set_Time					= 6,
		Get_Setup_Data				= 7,
		Set_Setup_Data				= 8,
		Get_Hw_Config				= 9,
		Set_Hw_Config				=10,
		Get_Record_Header			=11,
		Get_Records					=12,
		Download_Charger_Firmware	=13,
		Get_Data_Dump				=14,
		Send_Raw_Buffer				=15,
		Send_Key					=16,
		Wait_A_While				=17,
		Reboot						=18,
		Delete_Charge_Records		=19,
		Add_Test_Charge_Records		=20,
		Disconnect_Charger			=21,
		Close_Channel				=22
	}
	
	/// <summary>
	/// Operation State for New semantics.
	/// </summary>
	public enum OperationMode
	{
		Pending		=0,
		Working		=1,
		Done		=2
	}


	/// <summary>
	/// Response States
	/// Response status is stored in Operations for each state.
	/// </summary>
	public enum ResponseStatus
	{
		None			=0,
		Waiting			=1,
		Ok				=2,
		BadChecksum		=3,
		TimedOut		=4
	}

	/// <summary>
	/// Copy Types
	/// </summary>
	public enum CopyTypes
	{
		/// <summary>
		/// IncludeElement compares these by value, so the numeric values set which fields are
		/// copied. Clone is 0 and Reload is 1.
		/// </summary>
		Clone			=0,
		Reload			=1
	}


	/// <summary>
	/// Device types
	/// </summary>
	public enum DeviceTypes
	{
		/// <summary>The Charger</summary>
		Charger		= 0,
		/// <summary>The eMeter</summary>
		eMeter		= 1
	}

	/// <summary>
	/// First byte of every packet: requests go out with SendWrapper, replies come back with
	/// RecvWrapper.
	/// </summary>
	public enum MessageWrapper
	{
		SendWrapper	=0xF1,
		RecvWrapper	=0xF0
	}

	/// <summary>
	/// Request types. The Gold requests change or restart the charger.
	/// </summary>
	public enum MessageType
	{
		GetProgInfo				=0xA0,
		GetSetupData			=0xA1,
		SetSetupData			=0xA2,
		GetHwConfig				=0xA3,
		SetHwConfig				=0xA4,
		GetRealtimeClock		=0xA5,
		SetRealtimeClock		=0xA6,
		GetChargeRecordHeader	=0xA7,
		GetChargeRecords		=0xA8,
		TestChargeRecords		=0xA9,
		PowerKey				=0xAA,
		GoldSetRealtimeClock	=0xC0,
		GoldRebootSystem		=0xC1,
		GoldDeleteChargeRecords	=0xC2,
		GoldNewProgHeader		=0xC3,
		GoldNewProgBlock		=0xC4,
		GoldNewProgBurn			=0xC5
	}

	/// <summary>
	/// Reply types. Settings carries a two-byte length; a block of charge records comes back as
	/// type 0xB4.
	/// </summary>
	public enum ResponseWrapper
	{
		GetProgramInfo				=0xB0,
		Version						=0xB1,
		HwConfig					=0xB2,
		ChargeRecordHeader			=0xB3,
		RCResultGetRealTimeClock	=0xB5,
		DebugMsg					=0xB6,
		Ack							=0xBA,
		Settings					=0xBB,
		Nack						=0xBF
	}

	/// <summary>
	/// The channels a program may offer, with the same bits as ChannelTypes.
	/// </summary>
	public enum AuthorizedChannelTypes
	{
		Bluetooth_Direct	=0x01,
		Bluetooth_Gateway	=0x02,
		Ethernet			=0x04,
		Serial				=0x08
	}
}
