/*
 * Parses the 20-byte program info reply into an endianness flag, level, model, protocol version,
 * version text and name, and formats them as one log line.
 */
using System;
using System.Text;

namespace NordeVik
{
	/// <summary>
	/// Program Info record
	/// </summary>
	public class ProgInfoRec:SmartObject
	{
		/// <summary>
		/// Big Endian?
		/// </summary>
		public bool Big_Endian;

		public ushort Level;

		public ushort Model_Number;

		public ushort Ext_Protocol_Version;

		public string Version;

		public string Name;

		/// <summary>
		/// Constructor
		/// </summary>
		public ProgInfoRec()
		{
			RequiresSwapEndian=false;
		}

		/// <summary>
		/// Format a string for log ouput
		/// </summary>
		public override String ToLog()
		{
			String BL=" ";
			// A level of 0 adds " {BL}" after the name, and the D2 format pads numbers, so
			// Model_Number 5 prints as "m05".
			if (Level==0)
			{
				BL=" {BL}";
			}
			String BE=" LE";
			if (Big_Endian)
			{
				BE=" BE";
			}
			
			return "Program Info\r\n    "+Name+BL+" v"+Version+" m"+Model_Number.ToString("D2")+" epv"+Ext_Protocol_Version.ToString("D2")+BE+"\r\n";
		}


		public override void FromBytes(CommBuffer Buffer)
		{
			// The layout is a 1-byte flag, 1-byte level, 2-byte model, 2-byte protocol version,
			// 4-byte version and 10-byte name, totalling 20. Any other length throws.
			if (Buffer.Length!=20)
			{
				throw new System.SystemException("Error: ProgInfoRec.Buffer != 20("+Buffer.Length+")");
			}
			Big_Endian=Buffer.GetBoolStr(0,1);
			Level=Buffer.GetUShortStr(1,1);
			Model_Number=Buffer.GetUShortStr(2,2);
			Ext_Protocol_Version=Buffer.GetUShortStr(4,2);
			Version=Buffer.GetString(6,4);
			Name=Buffer.GetString(10,10);
		}
	}
}
