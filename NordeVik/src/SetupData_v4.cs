/*
 * Holds the charger setup settings with a full set of defaults and decides, by field name and copy
 * level, which fields a copy may carry. IncludeElement first defers to the SmartObject rule. It
 * then excludes the calibration and sequencer fields below Reload, and delay_start_on and
 * electrolyte_cutoff at every level. Any other name the base accepts is included.
 */
using System;

namespace NordeVik
{	
	/// <summary>
	/// Setup Data V4
	/// REMEMBER:  You must modify IncludeElement accordingly.
	/// </summary>
	public class SetupData_v4:SmartObject
	{
		public short version;
		public short pad_1;
		public int password;
		public short amp_rec_a_12_ah;
		public short amp_rec_a_12_ma;		
		public short amp_rec_a_24_ah;
		public short amp_rec_a_24_ma;		
		public short amp_rec_a_36_ah;
		public short amp_rec_a_36_ma;
		public short amp_rec_a_48_ah;
		public short amp_rec_a_48_ma;		
		public short amp_rec_a_72_ah;
		public short amp_rec_a_72_ma;		
		public short amp_rec_a_80_ah;
		public short amp_rec_a_80_ma;
		public short amp_rec_b_12_ah;
		public short amp_rec_b_12_ma;		
		public short amp_rec_b_24_ah;
		public short amp_rec_b_24_ma;		
		public short amp_rec_b_36_ah;
		public short amp_rec_b_36_ma;
		public short amp_rec_b_48_ah;
		public short amp_rec_b_48_ma;		
		public short amp_rec_b_72_ah;
		public short amp_rec_b_72_ma;		
		public short amp_rec_b_80_ah;
		public short amp_rec_b_80_ma;
		public short delay_start_on;
		public short xlock_sel;
		public short cal_factor_a_amps;
		public short cal_factor_a_volts;
		public short cal_factor_b_amps;
		public short cal_factor_b_volts;		
		public short end_soc_val;
		public short electrolyte_cutoff;
		public short auto_start_on;
		public ushort fin_stop_times_hrs;
		public ushort fin_stop_times_mins;
		public ushort fin_start_times_hrs;
		public ushort fin_start_times_mins;
		public ushort finish_days;
		public ushort finish_all_day;
		public ushort finish_to_length;
		public ushort finish_rate;
		public ushort eq_stop_times_hrs;
		public ushort eq_stop_times_mins;
		public ushort eq_start_times_hrs;
		public ushort eq_start_times_mins;
		public ushort eq_days;
		public ushort eq_all_day;
		public ushort eq_to_length;
		public short bat_temp_co;
		public ushort mode_buttons_mask;
		public short auto_daylight_savings;
		public short load_bank_test_a_enabled;
		public short load_bank_test_a_volts;
		public short load_bank_test_b_enabled;
		public short load_bank_test_b_volts;
		public short seq_bt_high;
		public short seq_bt_med;
		public short seq_bt_low;
		public ushort temp_comp_factor;
		public ushort light_stack_lights;
		public ushort light_stack_water_en;
		public ushort light_stack_h2o_on_time;
		public ushort charge_rate;
		public ushort cold_storage;
		public ushort mx_stop_times_hrs;
		public ushort mx_stop_times_mins;
		public ushort mx_start_times_hrs;
		public ushort mx_start_times_mins;
		public ushort mx_days;
		public ushort mx_all_day;
		public ushort mx_to_length;
		public short checksum;
		
		/// <summary>
		/// Sets the defaults, with version starting at 3. pad_1, load_bank_test_a_volts,
		/// load_bank_test_b_volts and checksum are not assigned, so they keep the language default
		/// of 0.
		/// </summary>
		public SetupData_v4()
		{		
			version=3;
			password=-2;

			// Every a and b amp record pair, from 12 to 80, starts at 200 and 50.
			amp_rec_a_12_ah=200;
			amp_rec_a_12_ma=50;
			amp_rec_a_24_ah=200;
			amp_rec_a_24_ma=50;
			amp_rec_a_36_ah=200;
			amp_rec_a_36_ma=50;
			amp_rec_a_48_ah=200;
			amp_rec_a_48_ma=50;
			amp_rec_a_72_ah=200;
			amp_rec_a_72_ma=50;
			amp_rec_a_80_ah=200;
			amp_rec_a_80_ma=50;
			amp_rec_b_12_ah=200;
			amp_rec_b_12_ma=50;
			amp_rec_b_24_ah=200;
			amp_rec_b_24_ma=50;
			amp_rec_b_36_ah=200;
			amp_rec_b_36_ma=50;
			amp_rec_b_48_ah=200;
			amp_rec_b_48_ma=50;
			amp_rec_b_72_ah=200;
			amp_rec_b_72_ma=50;
			amp_rec_b_80_ah=200;
			amp_rec_b_80_ma=50;
			delay_start_on=1;
			xlock_sel=1;
			cal_factor_a_amps=0;
			cal_factor_a_volts=0;
			cal_factor_b_amps=0;
			cal_factor_b_volts=0;
			end_soc_val=90;
			electrolyte_cutoff=0;	
			auto_start_on=0;	
			fin_start_times_hrs=0;
			fin_start_times_mins=0;
			// The finish and equalize windows both default to start 0:00 and stop 22:00, while the
			// mx window defaults to start 5:00 and stop 0:00.
			fin_stop_times_hrs=22;
			fin_stop_times_mins=0;
			finish_days=1;
			finish_all_day=0;
			finish_to_length=3;
			finish_rate=5;
			eq_start_times_hrs=0;
			eq_start_times_mins=0;
			eq_stop_times_hrs=22;	
			eq_stop_times_mins=0;
			eq_days=1;
			eq_all_day=0;
			eq_to_length=8;
			bat_temp_co=145;
			mode_buttons_mask=7;
			auto_daylight_savings=1;
			load_bank_test_a_enabled=0;
			load_bank_test_b_enabled=0;
			seq_bt_high=80;
			seq_bt_med=-15872;
			seq_bt_low=0;
			temp_comp_factor=15;
			light_stack_water_en=0;
			light_stack_h2o_on_time=1;
			light_stack_lights=3;
			charge_rate=40;
			cold_storage=1;	
			mx_stop_times_hrs=0;
			mx_stop_times_mins=0;
			mx_start_times_hrs=5;
			mx_start_times_mins=0;
			mx_days=1;
			mx_all_day=0;
			mx_to_length=0;

		}
		public override bool IncludeElement(String tName, CopyTypes CopyLevel)
		{
			// A name the base rule rejects returns false here before any check below runs, so this
			// method can only narrow what the base allows.
			if (!base.IncludeElement(tName, CopyLevel))
			{
				return false;
			}
			// The calibration and sequencer fields are copied only at Reload or higher, so a
			// Clone (0) never carries them.
			if ((tName.Equals("cal_factor_a_amps")) && (CopyLevel<CopyTypes.Reload))
			{
				// With Clone, 0 < 1 holds, so this returns false. With Reload, 1 < 1 fails and the
				// name falls through to the later checks and ends at true.
				return false;
			}
			if ((tName.Equals("cal_factor_a_volts")) && (CopyLevel<CopyTypes.Reload))
			{
				return false;
			}
			if ((tName.Equals("cal_factor_b_amps")) && (CopyLevel<CopyTypes.Reload))
			{
				return false;
			}
			if ((tName.Equals("cal_factor_b_volts")) && (CopyLevel<CopyTypes.Reload))
			{
				return false;
			}
			// Equals compares case-sensitively, so a differently cased name such as "Seq_Bt_High"
			// matches none of these checks and is included.
			if ((tName.Equals("seq_bt_high")) && (CopyLevel<CopyTypes.Reload))
			{
				return false;
			}
			if ((tName.Equals("seq_bt_med")) && (CopyLevel<CopyTypes.Reload))
			{
				return false;
			}
			if ((tName.Equals("seq_bt_low")) && (CopyLevel<CopyTypes.Reload))
			{
				return false;
			}
			// delay_start_on and electrolyte_cutoff need CopyLevel above Reload. No CopyTypes value is
			// above Reload, so these two fields are never included.
			if ((tName.Equals("delay_start_on")) && !(CopyLevel>CopyTypes.Reload))
			{
				return false;
			}
			if ((tName.Equals("electrolyte_cutoff")) && !(CopyLevel>CopyTypes.Reload))
			{
				return false;
			}
			// This is reached for names the base accepts that no check above excludes, for example
			// "version" at Clone.
			return true;
		}
	}
}
