/*
 * Tests the byte rules of CommBuffer, the wire and XML forms of SmartObject types, the
 * fixed-length text records, the channel and charger config checks, the saved prefs and the
 * firmware-file header checks. Most tests build a buffer or object, pass it through one conversion
 * and assert on the exact hex, text or field values that come back. Tests that change the static
 * NordeVikChannelBase.m_AuthorizedChannelTypes save it first and restore it in a finally block.
 * Parallel runs are turned off for the assembly because that static and the prefs file under HOME
 * are shared by every test.
 */
using System;
using System.IO;
using System.Text;
using Downloader;
using NordeVik;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NordeVik.Tests
{
    /// <summary>
    /// CommBuffer behaves here as a fixed-capacity byte list: an Add whose data would pass the
    /// capacity is dropped whole and never partly written.
    /// </summary>
    public class CommBufferTests
    {
        /// <summary>
        /// Capacity is exactly the byte count, so the returned buffer is full.
        /// </summary>
        static CommBuffer Of(params byte[] Bytes)
        {
            CommBuffer Buffer = new CommBuffer(Bytes.Length);
            foreach (byte b in Bytes)
            {
                Buffer.Add(b);
            }
            return Buffer;
        }

        /// <summary>
        /// Capacity 4 traced: "abc" fills 3 bytes, "de" would need 5 and is dropped, and the short
        /// would also need 5 and is dropped. Byte 1 fits as the fourth byte and byte 2 is refused.
        /// Adding a whole buffer and Pad are held to the same limit, so Length stays 4.
        /// </summary>
        [Fact]
        public void AddsThatDoNotFitAreDropped()
        {
            CommBuffer Buffer = new CommBuffer(4);
            Buffer.Add("abc");
            Buffer.Add("de");
            Assert.Equal("abc", Buffer.GetString(0, 3));
            Buffer.Add((short)0x1234);
            Assert.Equal(3, Buffer.Length);
            Buffer.Add((byte)1);
            Buffer.Add((byte)2);
            // ToStrHex writes two hex digits per byte, separated by single spaces.
            Assert.Equal("61 62 63 01", Buffer.ToStrHex());
            Buffer.Add(Of(9));
            Buffer.Pad(1);
            Assert.Equal(4, Buffer.Length);
        }

        /// <summary>
        /// Add(short) writes the high byte first, so 0x1234 becomes 12 34. Add(buffer, start,
        /// count) copies count bytes from start: from 07 08 09, start 1 and count 2 give 08 09.
        /// </summary>
        [Fact]
        public void ShortsGoHighByteFirstAndRangesCopy()
        {
            CommBuffer Buffer = new CommBuffer(10);
            Buffer.Add((short)0x1234);
            Buffer.Add(Of(7, 8, 9), 1, 2);
            Assert.Equal("12 34 08 09", Buffer.ToStrHex());
        }

        /// <summary>
        /// RemoveStart drops bytes from the front and moves the rest down. Asking for more than
        /// Length (5 of 3) empties the buffer instead of throwing.
        /// </summary>
        [Fact]
        public void RemoveStartShiftsOrEmpties()
        {
            CommBuffer Buffer = Of(1, 2, 3, 4);
            Buffer.RemoveStart(1);
            Assert.Equal("2 3 4", Buffer.ToStr());
            Buffer.RemoveStart(5);
            Assert.Equal(0, Buffer.Length);
        }

        /// <summary>
        /// GetAndRemoveChecksum reads the last two bytes low byte first, the reverse of Add(short):
        /// 34 12 gives 0x34 + 0x12 * 256 = 0x1234. Both bytes are removed, leaving only AA.
        /// </summary>
        [Fact]
        public void ChecksumIsTheLastTwoBytesLowFirst()
        {
            CommBuffer Buffer = Of(0xAA, 0x34, 0x12);
            Assert.Equal(0x1234, Buffer.GetAndRemoveChecksum());
            Assert.Equal(1, Buffer.Length);
        }

        /// <summary>
        /// GetString(start, count) ends early at a zero byte, so "AB" comes back though 4 bytes
        /// were asked for. A negative start, a range past Length (2 + 3 &gt; 4) or GetByte at
        /// Length all throw. Assert.Throws needs the exact type, so the buffer throws
        /// SystemException itself and not a subclass.
        /// </summary>
        [Fact]
        public void GetStringStopsAtZeroAndChecksItsRange()
        {
            CommBuffer Buffer = Of((byte)'A', (byte)'B', 0, (byte)'C');
            Assert.Equal("AB", Buffer.GetString(0, 4));
            Assert.Equal("C", Buffer.GetString(3, 1));
            Assert.Throws<SystemException>(() => Buffer.GetString(-1, 1));
            Assert.Throws<SystemException>(() => Buffer.GetString(2, 3));
            Assert.Throws<SystemException>(() => Buffer.GetByte(4));
        }

        /// <summary>
        /// 0x29B1 is the standard check value of CRC-16/CCITT-FALSE over the nine ASCII digits, so
        /// CalculateCRC has to match that algorithm over the buffer's bytes.
        /// </summary>
        [Fact]
        public void CrcIsCcittFalse()
        {
            CommBuffer Buffer = new CommBuffer(9);
            Buffer.Add("123456789");
            Assert.Equal(0x29B1, Buffer.CalculateCRC());
        }
    }

    /// <summary>
    /// SmartObject subclasses are checked for their binary layout, for the SwapEndian pairing and
    /// for their XML round trip at each CopyTypes level.
    /// </summary>
    public class SmartObjectTests
    {
        [Fact]
        public void FieldsGoOnTheLinkInOrderLowByteFirst()
        {
            // The first four bytes, 04 00 00 00, come from fields left at their defaults. Next, 03
            // 00 00 00 and FE FF FF FF carry max_kw_index 3 and pcb_serial_number -2, each low
            // byte first, which is the opposite order to CommBuffer.Add(short). The Substring
            // keeps 12 bytes: 12 digit pairs plus 11 spaces make 35 characters.
            HWConfig Config = new HWConfig();
            Config.max_kw_index = 3;
            Config.pcb_serial_number = -2;
            CommBuffer Buffer = new CommBuffer(100);
            Config.ToBytes(ref Buffer);
            Assert.Equal(30, Buffer.Length);
            Assert.Equal("04 00 00 00 03 00 00 00 FE FF FF FF", Buffer.ToStrHex().Substring(0, 35));

            // A fresh object read from the same 30 bytes gets both values back, including the sign
            // of -2.
            HWConfig Read = new HWConfig();
            Read.FromBytes(Buffer);
            Assert.Equal(3, Read.max_kw_index);
            Assert.Equal(-2, Read.pcb_serial_number);
        }

        [Fact]
        public void SwappedSetupDataReadsBackAfterTheSwapBack()
        {
            // SendRequest swaps after ToBytes; ProcessResponseObject swaps before FromBytes.
            SetupData_v5 Setup = new SetupData_v5();
            Setup.fin_stop_times_hrs = 0xFFFE;
            CommBuffer Buffer = new CommBuffer(200);
            Setup.ToBytes(ref Buffer);
            // After SwapEndian the 03 of version (3 by default) sits at index 1. A second
            // SwapEndian undoes the first, so FromBytes sees the layout ToBytes wrote.
            Buffer.SwapEndian();
            Assert.Equal(0x03, Buffer.Bytes[1]);
            Buffer.SwapEndian();
            SetupData_v5 Read = new SetupData_v5();
            // seq_bt_med is set to 0 first, so reading back -15872, the value the unchanged Setup
            // carries, shows FromBytes wrote it. The equal XML then covers every other field.
            Read.seq_bt_med = 0;
            Read.FromBytes(Buffer);
            Assert.Equal(-15872, Read.seq_bt_med);
            Assert.Equal(0xFFFE, Read.fin_stop_times_hrs);
            Assert.Equal(Setup.ToXML(), Read.ToXML());
        }

        [Fact]
        public void XmlLeavesOutPadsAndCopyLevelsChooseTheFields()
        {
            SetupData_v5 Setup = new SetupData_v5();
            // ToXML puts each field on its own line under a lowercase root named after the type,
            // closes tags with a backslash, ends lines with \r\n and leaves out pad fields.
            string Xml = Setup.ToXML();
            Assert.StartsWith("<setupdata_v5>\r\n<version>3<\\version>\r\n<password>-2<\\password>", Xml);
            Assert.DoesNotContain("pad_1", Xml);

            // Five values are edited, and which of them a FromXML call takes depends on the
            // CopyTypes level.
            string Edited = Xml.Replace("<version>3<", "<version>9<").Replace("<end_soc_val>90<", "<end_soc_val>80<")
                .Replace("<cal_factor_a_amps>0<", "<cal_factor_a_amps>7<").Replace("<delay_start_on>1<", "<delay_start_on>0<")
                .Replace("<checksum>0<", "<checksum>5<");
            string Changed = "";
            SetupData_v5 Cloned = (SetupData_v5)Setup.Clone();
            // Under CopyTypes.Clone, end_soc_val is the only one of the five taken. Changed gets
            // one line for it: the name with spaces for underscores and each word capitalized,
            // then the new value, then the old one in parentheses. Setup keeps 90, so the clone is
            // separate from it.
            Cloned.FromXML(Edited, CopyTypes.Clone, ref Changed);
            Assert.Equal("    End Soc Val: 80   (90)\r\n", Changed);
            Assert.Equal(80, Cloned.end_soc_val);
            Assert.Equal(0, Cloned.cal_factor_a_amps);
            Assert.Equal(90, Setup.end_soc_val);

            SetupData_v5 Reloaded = new SetupData_v5();
            // CopyTypes.Reload also takes cal_factor_a_amps (7). version, checksum and
            // delay_start_on keep their defaults under both levels.
            Reloaded.FromXML(Edited, CopyTypes.Reload, ref Changed);
            Assert.Equal(7, Reloaded.cal_factor_a_amps);
            Assert.Equal(80, Reloaded.end_soc_val);
            Assert.Equal(3, Reloaded.version);
            Assert.Equal(0, Reloaded.checksum);
            Assert.Equal(1, Reloaded.delay_start_on);
        }
    }

    /// <summary>
    /// Record types read fixed-length ASCII buffers and refuse any other length.
    /// </summary>
    public class RecordTests
    {
        /// <summary>
        /// Pads Str with spaces to exactly Length bytes, so the buffer is full.
        /// </summary>
        static CommBuffer Text(string Str, int Length)
        {
            CommBuffer Buffer = new CommBuffer(Length);
            Buffer.Add(Str.PadRight(Length, ' '));
            return Buffer;
        }

        /// <summary>
        /// Each length is one away from the length the record accepts elsewhere in these tests: 125
        /// for ChargeRecord, 38 for the header and 20 for ProgInfoRec.
        /// </summary>
        [Fact]
        public void RecordsRefuseTheWrongLength()
        {
            Assert.Throws<SystemException>(() => new ChargeRecord().FromBytes(Text("", 124)));
            Assert.Throws<SystemException>(() => new ChargeRecordHeader().FromBytes(Text("", 37)));
            Assert.Throws<SystemException>(() => new ProgInfoRec().FromBytes(Text("", 21)));
        }

        [Fact]
        public void ChargeRecordReadsItsSlicesAndTime()
        {
            CommBuffer Buffer = new CommBuffer(125);
            // Bytes 0 to 9 hold the battery ID, bytes 10 to 19 the serial and bytes 47 to 52 the
            // date text. The six binary bytes at 119 to 124 appear in order as 9:05:07 and
            // 12/14/26.
            Buffer.Add(Text("B000000001S000000002".PadRight(47) + "121426", 119));
            foreach (byte b in new byte[] { 9, 5, 7, 12, 14, 26 })
            {
                Buffer.Add(b);
            }
            ChargeRecord Record = new ChargeRecord();
            Record.FromBytes(Buffer);
            Assert.Equal("S000000002", Record.bat_serial_num);
            Assert.Contains("Date: 121426  Battery ID: B000000001  Battery Serial: S000000002\r\n    Stored Date/Time: 9:05:07    12/14/26\r\n", Record.ToLog());

            // Putting 0xFF in the second time byte, shown as the minutes, turns the whole log into
            // "Not Found".
            Buffer.Bytes[120] = 0xFF;
            Record.FromBytes(Buffer);
            Assert.Equal("Charge Record - Not Found\r\n", Record.ToLog());
        }

        [Fact]
        public void HeaderAndProgInfoReadTheirText()
        {
            ChargeRecordHeader Header = new ChargeRecordHeader();
            // The last four characters give battery_cut_off and the four before them give
            // record_count, both kept as text.
            Header.FromBytes(Text("5.20SN000000011214261805070000001200FF", 38));
            Assert.Equal("0012", Header.record_count);
            Assert.Equal("00FF", Header.battery_cut_off);
            string Changed = "";
            // An XML holding only record_count is enough for FromXML under Clone to update that
            // field.
            Header.FromXML("<chargerecordheader>\r\n<record_count>0013<\\record_count>\r\n<\\chargerecordheader>\r\n", CopyTypes.Clone, ref Changed);
            Assert.Equal("0013", Header.record_count);

            ProgInfoRec Info = new ProgInfoRec();
            // Here "07" shows as m07, "05" as epv05, "5.20" as v5.20, and the rest is the name.
            // With the first two characters at "00" the log shows {BL} and LE; with "11" it shows
            // BE and no {BL}.
            Info.FromBytes(Text("0007055.20CHARGER", 20));
            Assert.Equal("Program Info\r\n    CHARGER    {BL} v5.20 m07 epv05 LE\r\n", Info.ToLog());
            Info.FromBytes(Text("1107055.20CHARGER", 20));
            Assert.Contains(" v5.20 m07 epv05 BE", Info.ToLog());
            Assert.DoesNotContain("{BL}", Info.ToLog());
        }
    }

    /// <summary>
    /// Checks the configs NordeVikChannelBase builds for each channel type, plus the static channel
    /// list and the prefs built from them.
    /// </summary>
    public class ConfigTests
    {
        /// <summary>
        /// Each row gives a channel type, the single key its charger config holds, a value that
        /// passes and one that fails. The failing values are an octet over 255, five address groups
        /// instead of six, dashes instead of colons, a bare device name and a COM port without a
        /// number. A name before a parenthesized address and lowercase hex are both accepted.
        /// </summary>
        [Theory]
        [InlineData("Ethernet", "IP Address", "127.0.0.1", "256.0.0.1")]
        [InlineData("Bluetooth Direct", "Bluetooth Address", "PWG01(00:A0:96:1C:B8:BC)", "00:A0:96:1C:B8")]
        [InlineData("Bluetooth Gateway", "Bluetooth Address", "00:a0:96:1c:b8:bc", "00-A0-96-1C-B8-BC")]
        [InlineData("Serial", "Com Port", "/dev/ttyS0", "ttyS0")]
        [InlineData("Serial", "Com Port", "COM3", "COMX")]
        public void ChargerConfigsCheckTheirKey(string Type, string Key, string Good, string Bad)
        {
            ChannelConfig Channel = NordeVikChannelBase.BuildChannelConfig(Type);
            ChargerConfig Charger = NordeVikChannelBase.BuildChargerConfig(Channel);
            string FirstBadKey;
            Assert.Equal(1, Charger.ParamCount());
            // The freshly built defaults pass before any edit.
            Assert.True(NordeVikChannelBase.VerifyChargerConfig(Channel, Charger, out FirstBadKey));
            Charger.EditParmIfFound(Key, Good);
            Assert.True(NordeVikChannelBase.VerifyChargerConfig(Channel, Charger, out FirstBadKey));
            Charger.EditParmIfFound(Key, Bad);
            Assert.False(NordeVikChannelBase.VerifyChargerConfig(Channel, Charger, out FirstBadKey));
            // FirstBadKey names the key that failed.
            Assert.Equal(Key, FirstBadKey);
        }

        [Fact]
        public void ChannelConfigsCheckTheGatewayAddress()
        {
            string FirstBadKey;
            Assert.Equal(0, NordeVikChannelBase.BuildChannelConfig("Ethernet").ParamCount());
            ChannelConfig Gateway = NordeVikChannelBase.BuildChannelConfig("Bluetooth_Gateway");
            Assert.Equal("IP Address - 0.0.0.0, User - admin, Password - admin", Gateway.ToString());
            Assert.True(NordeVikChannelBase.VerifyChannelConfig(Gateway, out FirstBadKey));
            // Three octets fail the IP check.
            Gateway.EditParmIfFound("IP Address", "1.2.3");
            Assert.False(NordeVikChannelBase.VerifyChannelConfig(Gateway, out FirstBadKey));
            Assert.Equal("IP Address", FirstBadKey);
            // A type the checks do not know reports the key "Unknown".
            Gateway.Type = "Modem";
            Assert.False(NordeVikChannelBase.VerifyChannelConfig(Gateway, out FirstBadKey));
            Assert.Equal("Unknown", FirstBadKey);
        }

        [Fact]
        public void AddressOnlyTakesWhatIsInParentheses()
        {
            // Only the text inside the parentheses is kept; a string without them comes back
            // whole.
            Assert.Equal("00:A0:96:1C:B8:BC", NordeVikChannelBase.AddressOnly("PWG01(00:A0:96:1C:B8:BC)"));
            Assert.Equal("00:A0:96:1C:B8:BC", NordeVikChannelBase.AddressOnly("00:A0:96:1C:B8:BC"));
        }

        [Fact]
        public void ChannelListFollowsTheAuthorizedTypes()
        {
            // m_AuthorizedChannelTypes is a static bit set of AuthorizedChannelTypes shared with
            // every other test, so it is saved here and put back in finally.
            int Saved = NordeVikChannelBase.m_AuthorizedChannelTypes;
            try
            {
                NordeVikChannelBase.m_AuthorizedChannelTypes = (int)(AuthorizedChannelTypes.Serial | AuthorizedChannelTypes.Bluetooth_Gateway);
                // The names are joined with ", " and Bluetooth Gateway comes before Serial; the
                // default is that first entry.
                Assert.Equal("Bluetooth Gateway, Serial", NordeVikChannelBase.GetAvailableChannelListStr());
                Assert.Equal("Bluetooth Gateway", NordeVikChannelBase.GetDefaultChannel());
                NordeVikChannelBase.m_AuthorizedChannelTypes = (int)AuthorizedChannelTypes.Bluetooth_Direct;
                Assert.Equal(new string[] { "Bluetooth Direct" }, NordeVikChannelBase.GetAvailableChannelList());
            }
            finally
            {
                NordeVikChannelBase.m_AuthorizedChannelTypes = Saved;
            }
        }

        [Fact]
        public void PrefsSavedAreLoadedBack()
        {
            // The test run's HOME is a temporary folder.
            int Saved = NordeVikChannelBase.m_AuthorizedChannelTypes;
            NordeVikChannelBase.m_AuthorizedChannelTypes = 0x0F;
            try
            {
                AppPrefs Prefs = new AppPrefs("NordeVik", "PrefsTest", "Test.prefs");
                File.Delete(Prefs.NonWritableItems.PrefFIlePathAndName);
                Assert.False(BaseAppPrefs.Load(ref Prefs));
                Assert.Equal("IP Address - 10.0.0.110", Prefs.ChargerPrefs["Ethernet"].ToString());
                Assert.Equal("IP Address - 10.0.0.205, User - admin, Password - admin", Prefs.ChannelPrefs["Bluetooth Gateway"].ToString());
                Prefs.FirmwareFilePath = "/tmp/a.fxh";
                ((BaseConfig)Prefs.ChargerPrefs["Serial"]).EditParmIfFound("Com Port", "/dev/ttyS1");
                // Save stores FirmwareFilePath and the edited Com Port, and a new AppPrefs with
                // the same names loads both back and points at the same file.
                BaseAppPrefs.Save(Prefs);

                AppPrefs Loaded = new AppPrefs("NordeVik", "PrefsTest", "Test.prefs");
                Assert.True(BaseAppPrefs.Load(ref Loaded));
                Assert.Equal("/tmp/a.fxh", Loaded.FirmwareFilePath);
                Assert.Equal("Com Port - /dev/ttyS1", Loaded.ChargerPrefs["Serial"].ToString());
                Assert.Equal(Prefs.NonWritableItems.PrefFIlePathAndName, Loaded.NonWritableItems.PrefFIlePathAndName);

                // Stored configs that no longer pass their checks are built anew.
                ((BaseConfig)Loaded.ChannelPrefs["Bluetooth Gateway"]).EditParmIfFound("IP Address", "1.2.3");
                ((BaseConfig)Loaded.ChargerPrefs["Serial"]).EditParmIfFound("Com Port", "ttyS1");
                BaseAppPrefs.Save(Loaded);
                AppPrefs Rebuilt = new AppPrefs("NordeVik", "PrefsTest", "Test.prefs");
                Assert.True(BaseAppPrefs.Load(ref Rebuilt));
                Assert.Equal("IP Address - 10.0.0.205, User - admin, Password - admin", Rebuilt.ChannelPrefs["Bluetooth Gateway"].ToString());
                // The rebuilt Serial config gets the default COM1, not the /dev/ttyS1 saved
                // earlier.
                Assert.Equal("Com Port - COM1", Rebuilt.ChargerPrefs["Serial"].ToString());
            }
            finally
            {
                NordeVikChannelBase.m_AuthorizedChannelTypes = Saved;
            }
        }
    }

    public class FirmwareFileTests
    {
        /// <summary>
        /// Writes the header as ASCII, then the code bytes, to a new temporary file and returns its
        /// path.
        /// </summary>
        static string Write(string Header, byte[] Code)
        {
            string Path = System.IO.Path.GetTempFileName();
            using (FileStream fs = File.Create(Path))
            {
                byte[] HeaderBytes = Encoding.ASCII.GetBytes(Header);
                fs.Write(HeaderBytes, 0, HeaderBytes.Length);
                fs.Write(Code, 0, Code.Length);
            }
            return Path;
        }

        [Fact]
        public void BadFilesAreRefusedBeforeAnyDialog()
        {
            // The channel comes from InitChannel and is never opened, yet SendTI_Firmware returns
            // false for each file. The three headers vary the brackets, the first number and the
            // second number, and a path with no file is refused as well.
            NordeVikChannelBase Channel = NordeVikChannelBase.InitChannel(NordeVikChannelBase.BuildChannelConfig("Ethernet"));
            byte[] Code = Encoding.ASCII.GetBytes("123456789");
            Assert.False(Channel.SendTI_Firmware(Write("[9,10673,1]", Code)));
            Assert.False(Channel.SendTI_Firmware(Write("{8,10673,1}", Code)));
            Assert.False(Channel.SendTI_Firmware(Write("{9,10674,1}", Code)));
            Assert.False(Channel.SendTI_Firmware("/nonexistent/file.fxh"));
        }
    }
}
