/*
 * A settings record for a charger, whose public fields SmartObject finds by reflection and packs
 * into, or reads from, a byte buffer low byte first. Each Int16 and UInt16 takes two bytes and the
 * Int32 password takes four, so the 67 fields come to 136 bytes. The constructor fills in
 * defaults, and IncludeElement decides which fields an XML import may overwrite at a given
 * CopyTypes level. Fields inherited from SmartObject, such as RequiresSwapEndian, are not part of
 * the packed layout, because only fields declared on this class are collected.
 */
using System;

using String_Utilities;


namespace NordeVik
{
    // IMPORTANT: THE SEQUENCE OF THESE IS VERY IMPORTANT - THIS DEFINES THE WAY THEY GO ONTO COMM!

    // COM Functions that have the word SHORT in the name let you know that the order is to be as shorts -
    // since this is the native format.
    
    public class SetupData_v3 : SmartObject
    {
        public Int16 version;
        /// <summary>
        /// Pad fields are still packed into the bytes, but ToXML and ToLog skip any name that
        /// starts with pad_.
        /// </summary>
        public Int16 pad_1;
        /// <summary>
        /// The only four-byte field; the default -2 packs as FE FF FF FF.
        /// </summary>
        public Int32 password;


        public Int16 amp_rec_a_12_ah;
        public Int16 amp_rec_a_12_ma;

        public Int16 amp_rec_a_24_ah;
        public Int16 amp_rec_a_24_ma;

        public Int16 amp_rec_a_36_ah;
        public Int16 amp_rec_a_36_ma;

        public Int16 amp_rec_a_48_ah;
        public Int16 amp_rec_a_48_ma;

        public Int16 amp_rec_a_72_ah;
        public Int16 amp_rec_a_72_ma;

        public Int16 amp_rec_a_80_ah;
        public Int16 amp_rec_a_80_ma;

        public Int16 amp_rec_b_12_ah;
        public Int16 amp_rec_b_12_ma;

        public Int16 amp_rec_b_24_ah;
        public Int16 amp_rec_b_24_ma;

        public Int16 amp_rec_b_36_ah;
        public Int16 amp_rec_b_36_ma;

        public Int16 amp_rec_b_48_ah;
        public Int16 amp_rec_b_48_ma;

        public Int16 amp_rec_b_72_ah;
        public Int16 amp_rec_b_72_ma;

        public Int16 amp_rec_b_80_ah;
        public Int16 amp_rec_b_80_ma;

        public Int16 delay_start_on;
        public Int16 xlock_sel;

        public Int16 cal_factor_a_amps;
        public Int16 cal_factor_a_volts;

        public Int16 cal_factor_b_amps;
        public Int16 cal_factor_b_volts;

        public Int16 end_soc_val;
        public Int16 electrolyte_cutoff;

        public Int16 auto_start_on;

        /// <summary>
        /// The time fields are unsigned, so SetValue parses them with UInt16.Parse, which rejects
        /// negative text.
        /// </summary>
        public UInt16 fin_stop_times_hrs;
        public UInt16 fin_stop_times_mins;

        public UInt16 fin_start_times_hrs;
        public UInt16 fin_start_times_mins;

        public UInt16 finish_days;
        public UInt16 finish_all_day;

        public UInt16 finish_to_length;
        public UInt16 finish_rate;

        public UInt16 eq_stop_times_hrs;
        public UInt16 eq_stop_times_mins;

        public UInt16 eq_start_times_hrs;
        public UInt16 eq_start_times_mins;

        public UInt16 eq_days;
        public UInt16 eq_all_day;

        public UInt16 eq_to_length;

        public Int16 bat_temp_co;
        public UInt16 mode_buttons_mask;
        public Int16 auto_daylight_savings;

        public Int16 load_bank_test_a_enabled;
        public Int16 load_bank_test_a_volts;

        public Int16 load_bank_test_b_enabled;
        public Int16 load_bank_test_b_volts;

        public Int16 seq_bt_high;
        public Int16 seq_bt_med;
        public Int16 seq_bt_low;

        public UInt16 temp_comp_factor;
        public UInt16 light_stack_lights;
        public UInt16 light_stack_water_en;
        public UInt16 light_stack_h2o_on_time;

        /// <summary>
        /// The constructor leaves this field, both pad fields and the two load bank volts fields at
        /// zero; no checksum is computed here.
        /// </summary>
        public Int16 checksum;
        public Int16 pad_2;

        public SetupData_v3()
            : base()
        {
            version = 3;
            password = -2;

            // Each value packs low byte first, so 200 becomes C8 00.
            amp_rec_a_12_ah = 200;
            amp_rec_a_12_ma = 50;

            amp_rec_a_24_ah = 200;
            amp_rec_a_24_ma = 50;

            amp_rec_a_36_ah = 200;
            amp_rec_a_36_ma = 50;

            amp_rec_a_48_ah = 200;
            amp_rec_a_48_ma = 50;

            amp_rec_a_72_ah = 200;
            amp_rec_a_72_ma = 50;

            amp_rec_a_80_ah = 200;
            amp_rec_a_80_ma = 50;

            amp_rec_b_12_ah = 200;
            amp_rec_b_12_ma = 50;

            amp_rec_b_24_ah = 200;
            amp_rec_b_24_ma = 50;

            amp_rec_b_36_ah = 200;
            amp_rec_b_36_ma = 50;

            amp_rec_b_48_ah = 200;
            amp_rec_b_48_ma = 50;

            amp_rec_b_72_ah = 200;
            amp_rec_b_72_ma = 50;

            amp_rec_b_80_ah = 200;
            amp_rec_b_80_ma = 50;

            delay_start_on = 0;
            xlock_sel = 1;

            cal_factor_a_amps = 0;
            cal_factor_a_volts = 0;

            cal_factor_b_amps = 0;
            cal_factor_b_volts = 0;

            end_soc_val = 90;
            electrolyte_cutoff = 0;

            auto_start_on = 0;

            // The order of these assignments has no effect on the packed layout, which follows the
            // field list that reflection builds.
            fin_start_times_hrs = 00;
            fin_start_times_mins = 00;
            fin_stop_times_hrs = 22;
            fin_stop_times_mins = 0;

            finish_days = 1;
            finish_all_day = 0;

            finish_to_length = 3;
            finish_rate = 5;

            eq_start_times_hrs = 00;
            eq_start_times_mins = 00;
            eq_stop_times_hrs = 22;
            eq_stop_times_mins = 0;

            eq_days = 1;
            eq_all_day = 0;

            eq_to_length = 8;

            bat_temp_co = 145;
            // Leading zeros do not make an octal literal in C#, so this is decimal 7, just as 00
            // and 000 elsewhere are 0.
            mode_buttons_mask = 0007;
            auto_daylight_savings = 1;

            load_bank_test_a_enabled = 0;
            load_bank_test_b_enabled = 0;

            seq_bt_high = 80;
            seq_bt_med = -15872;
            seq_bt_low = 000;

            temp_comp_factor = 15;
            light_stack_water_en = 0;
            light_stack_h2o_on_time = 1;
            light_stack_lights = 3;



        }

        /// <summary>
        /// Returns true only when the base keeps the field and it is not one of the seven
        /// calibration or seq_bt names at a level below Reload. For example, cal_factor_a_volts is
        /// imported at Reload but skipped below it, while the base skips version and checksum at
        /// Reload and below.
        /// </summary>
        public override Boolean IncludeElement(String tName, CopyTypes CopyLevel)
        {
            // Below Reload, calibration and seq_bt fields are also left out on import, in
            // addition to what the base class leaves out.
            Boolean b0 = !base.IncludeElement(tName, CopyLevel);

            Boolean b1 = tName.Equals("cal_factor_a_amps") && (CopyLevel < CopyTypes.Reload);
            Boolean b2 = tName.Equals("cal_factor_a_volts") && (CopyLevel < CopyTypes.Reload);

            Boolean b3 = tName.Equals("cal_factor_b_amps") && (CopyLevel < CopyTypes.Reload);
            Boolean b4 = tName.Equals("cal_factor_b_volts") && (CopyLevel < CopyTypes.Reload);

            Boolean b5 = tName.Equals("seq_bt_high") && (CopyLevel < CopyTypes.Reload);
            Boolean b6 = tName.Equals("seq_bt_med") && (CopyLevel < CopyTypes.Reload);
            Boolean b7 = tName.Equals("seq_bt_low") && (CopyLevel < CopyTypes.Reload);

            // The non-short-circuit | evaluates every test, and any one that is true leaves the
            // field out.
            return !(b0 | b1 | b2 | b3 | b4 | b5 | b6 | b7);
        }

    }
}
