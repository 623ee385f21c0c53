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
		/// IncludeElement compares these as integers, so the numeric values set which fields are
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
}
