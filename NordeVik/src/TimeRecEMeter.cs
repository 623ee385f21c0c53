/*
 * Uses the same local-time stamp and log format as the charger version, but sets
 * RequiresSwapEndian to false and declares year first.
 */
using System;

namespace NordeVik
{
	/// <summary>
	/// Time
	/// </summary>
	public class TimeRecEMeter:SmartObject
	{

		public byte year;
		public byte month;
		public byte day;
		public byte hrs;
		public byte mins;
		public byte seconds;

		public TimeRecEMeter()
		{
			RequiresSwapEndian=false;
			System.DateTime n=System.DateTime.Now;			
			hrs=Convert.ToByte(n.ToString("HH"));
			mins=(byte)n.Minute;
			seconds=(byte)n.Second;
			month=(byte)n.Month;
			day=(byte)n.Day;
			// "yy" keeps only the last two digits of the year, and ToLog's "00" format restores a
			// leading zero, so year 7 prints as "07".
			year=(Convert.ToByte(n.ToString("yy")));
		}

		public override String ToLog()
		{
			return "Time\r\n    "+hrs+":"+mins.ToString("00")+":"+seconds.ToString("00")+"    "+month+"/"+day+"/"+year.ToString("00")+"\r\n";
		}
	}
}
