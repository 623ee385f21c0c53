/*
 * Holds the charger's hardware configuration with default values: the constructor sets version to
 * 4, bus_volt_mode and sense_80v to 1, and every other field to 0.
 */
namespace NordeVik
{	
	/// <summary>
	/// Hardware configuration.
	/// </summary>
	public class HWConfig:SmartObject
	{
		public short version;

		public short is_twin;

		public short max_kw_index;

		public short is_bridged_power_section;

		public int pcb_serial_number;

		public int serial_number;

		public short status;

		public short has_sequencer;

		public short communication_mode;

		public short model;

		public short bus_volt_mode;

		public short sense_80v;

		public short checksum;

		/// <summary>
		/// Constructor
		/// </summary>
		public HWConfig()
		{
			version=4;
			is_twin=0;
			max_kw_index=0;
			is_bridged_power_section=0;
			pcb_serial_number=0;
			serial_number=0;
			status=0;
			has_sequencer=0;
			communication_mode=0;
			model=0;
			bus_volt_mode=1;
			sense_80v=1;
			checksum=0;
		}
	}
}
