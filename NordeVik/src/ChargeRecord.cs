/*
 * Parses one fixed-size charge record from a reply buffer into text fields and six stored
 * date/time bytes, and formats it for the log. ToLog treats a 0xFF hour, minute or second as an
 * empty slot and then prints only a not-found line.
 */
using System;
using System.Text;

namespace NordeVik
{
	/// <summary>
	/// Charge Record
	/// </summary>
	public class ChargeRecord:SmartObject
	{
		public string FullRecordStr;

		public string bat_id_num;

		public string bat_serial_num;

		public string chrg_date;

		public byte hrs;

		public byte mins;

		public byte seconds;

		public byte month;

		public byte day;

		public byte year;

		/// <summary>
		/// Constructor
		/// </summary>
		public ChargeRecord()
		{
			RequiresSwapEndian=false;
		}

		public override void FromBytes(CommBuffer Buffer)
		{
			// Only a 125-byte buffer is accepted: 119 bytes of text followed by six time bytes,
			// one byte per field. Any other length throws before any field is set.
			if (Buffer.Length!=125)
			{
				throw new System.SystemException("Error: ChargeRecord.Buffer != 125("+Buffer.Length+")");
			}			
			FullRecordStr=Buffer.GetString(0,119);			

			// These slices overlap FullRecordStr, which already holds bytes 0 to 118 whole.
			bat_id_num=Buffer.GetString(0,10);
			bat_serial_num=Buffer.GetString(10,10);
			chrg_date=Buffer.GetString(47,6);
			hrs=Buffer.GetByte(119);
			mins=Buffer.GetByte(120);
			seconds=Buffer.GetByte(121);
			month=Buffer.GetByte(122);
			day=Buffer.GetByte(123);
			year=Buffer.GetByte(124);			
		}

		/// <summary>
		/// Format a string for log output
		/// </summary>
		public override String ToLog()
		{
			string ret="";
			if (  (hrs!=0xFF) && (mins!=0xFF) && (seconds!=0xFF)  )
			{
			
				ret="Charge Record\r\n";
				ret+="    Date: "+this.chrg_date+"  Battery ID: "+bat_id_num+"  Battery Serial: "+bat_serial_num+"\r\n    ";				
				// For example, hrs 7, mins 5, seconds 0 and year 3 print as 7:05:00 and a year of
				// 03.
				ret+="Stored Date/Time: "+hrs+":"+mins.ToString("00")+":"+seconds.ToString("00")+"    "+month+"/"+day+"/"+year.ToString("00")+"\r\n    ";
				ret+=FullRecordStr+"\r\n";
			}
			else
			{
				ret+="Charge Record - Not Found\r\n";
			}

			return ret;
		}
	}
}
