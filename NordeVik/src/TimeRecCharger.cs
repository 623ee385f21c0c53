/*
 * Stamps itself with the local time at construction and formats hours, minutes, seconds and the
 * date for the log.
 */
using System;

namespace NordeVik
{
	/// <summary>
	/// Time
	/// </summary>
	public class TimeRecCharger:SmartObject
	{
		public byte hrs;

		public byte mins;

		public byte seconds;

		public byte month;

		public byte day;

		public byte year;

		public TimeRecCharger()
		{
			// Now is read once so all six fields come from the same instant. "HH" gives 24-hour
			// hours, so 3 PM stores 15.
			System.DateTime n=System.DateTime.Now;			
			hrs=Convert.ToByte(n.ToString("HH"));
			mins=(byte)n.Minute;
			seconds=(byte)n.Second;
			month=(byte)n.Month;
			day=(byte)n.Day;
			year=(Convert.ToByte(n.ToString("yy")));
		}

		/// <summary>
		/// Format the output log
		/// </summary>
		public override String ToLog()
		{
			return "Time\r\n    "+hrs+":"+mins.ToString("00")+":"+seconds.ToString("00")+"    "+month+"/"+day+"/"+year.ToString("00")+"\r\n";
		}
	}
}
