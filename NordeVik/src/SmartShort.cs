namespace NordeVik
{
	/// <summary>
	/// A single short value.
	/// </summary>
	public class SmartShort:SmartObject
	{
		/// <summary>
		/// The only field, a single 16-bit value.
		/// </summary>
		public short Value;

		/// <summary>
		/// Constructor
		/// </summary>
		public SmartShort()
		{
		}
	}
}
