namespace NordeVik
{	
	/// <summary>
	/// Program header
	/// </summary>
	public class ProgHeader:SmartObject
	{
		/// <summary>
		/// Length of the program
		/// </summary>
		public int Length;

		/// <summary>
		/// checksum and pad_1 follow Length in this order.
		/// </summary>
		public ushort checksum;

		public short pad_1;

		/// <summary>
		/// Constructor
		/// </summary>
		public ProgHeader()
		{
		}
	}
}
