/*
 * Splits a 38-byte charge record header reply into text fields, keeping every value as a string,
 * counts and error included.
 */
using System;
using System.Text;

namespace NordeVik
{
	/// <summary>
	/// Charge Record Header
	/// </summary>
	public class ChargeRecordHeader:SmartObject
	{		
		public string firmware_version;
		public string charger_serial;
		public string month;
		public string day;
		public string year;
		public string hrs;
		public string mins;
		public string secs;
		public string error;
		public string record_count;
		public string battery_cut_off;


		public ChargeRecordHeader()
		{
			RequiresSwapEndian=false;
		}

		public override void FromBytes(CommBuffer Buffer)
		{
			// The eleven slices are contiguous and end exactly at byte 38 (4 + 10 + six 2-byte
			// fields + 4 + 4 + 4), so any other length throws before parsing.
			if (Buffer.Length!=38)
			{
				throw new System.SystemException("Error: ChargeRecordHeader.Buffer != 38("+Buffer.Length+")");
			}
			firmware_version=Buffer.GetString(0,4);
			charger_serial=Buffer.GetString(4,10);
			month=Buffer.GetString(14,2);
			day=Buffer.GetString(16,2);
			year=Buffer.GetString(18,2);
			hrs=Buffer.GetString(20,2);
			mins=Buffer.GetString(22,2);
			secs=Buffer.GetString(24,2);
			error=Buffer.GetString(26,4);
			record_count=Buffer.GetString(30,4);
			battery_cut_off=Buffer.GetString(34,4);

		}
	}
}
