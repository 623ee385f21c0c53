using System;

namespace NordeVik
{
	/// <summary>
	/// Record Block Request Object
	/// </summary>
	public class RecordBlockRequest:SmartObject
	{
		/// <summary>
		/// Three ushorts make up the request; num_recs counts records starting at first_rec.
		/// </summary>
		public ushort direction;
		public ushort first_rec;
		public ushort num_recs;
		/// <summary>
		/// Constructor
		/// </summary>
		public RecordBlockRequest()
		{
		}
	}
}
