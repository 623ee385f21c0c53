using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using NordeVik;
using Xunit;

namespace NordeVik.Tests
{
    /// <summary>
    /// The charger jobs over the Ethernet channel, against the charger stand-in on 127.0.0.1:3001.
    /// </summary>
    public class ChargerJobTests
    {
        static Session Charger()
        {
            return new Session("Ethernet", "IP Address=127.0.0.1").Connect();
        }

        [Fact]
        public void OpenConnectDisconnectClose()
        {
            Session s = new Session("Ethernet", "IP Address=127.0.0.1");
            Assert.Equal(ConnectionState.Channel_Connected, s.Channel.m_ConnectionState);
            s.Connect();
            Assert.Equal(ConnectionState.Charger_Connected, s.Channel.m_ConnectionState);
            // Closing while a charger is connected throws; disconnecting first, as below, is the
            // required order.
            Assert.Throws<SystemException>(() => s.Channel.CloseChannel());
            s.Channel.DisconnectCharger();
            s.Channel.WaitForDone();
            Assert.Equal(ConnectionState.Channel_Connected, s.Channel.m_ConnectionState);
            s.Channel.CloseChannel();
            s.Channel.WaitForDone();
            Assert.Equal(ConnectionState.No_Connection, s.Channel.m_ConnectionState);
            s.Channel.Join();
        }

        [Fact]
        public void GetInfo()
        {
            using (Session s = Charger())
            {
                ProgInfoRec Info = (ProgInfoRec)s.Run(OperationName.Get_Info);
                Assert.Equal("STAND-IN", Info.Name);
                Assert.Equal("5.20", Info.Version);
            }
        }

        [Fact]
        public void SetAndGetTimeOfAChargerAndAnEMeter()
        {
            using (Session s = Charger())
            {
                TimeRecCharger Set = new TimeRecCharger();
                Set.hrs = 5; Set.mins = 6; Set.seconds = 0; Set.month = 3; Set.day = 4; Set.year = 25;
                s.Run(OperationName.Set_Time, Set);
                Assert.Equal(ResponseStatus.Ok, s.Channel.m_ResponseStatus);
                TimeRecCharger Got = (TimeRecCharger)s.Run(OperationName.Get_Time);
                Assert.Equal("5:06 3/4/25", Got.hrs + ":" + Got.mins.ToString("00") + " " + Got.month + "/" + Got.day + "/" + Got.year);

                s.Channel.m_DeviceType = DeviceTypes.eMeter;
                TimeRecEMeter SetMeter = new TimeRecEMeter();
                SetMeter.hrs = 23; SetMeter.mins = 58; SetMeter.seconds = 0; SetMeter.month = 2; SetMeter.day = 29; SetMeter.year = 24;
                s.Run(OperationName.Set_Time, SetMeter);
                TimeRecEMeter GotMeter = (TimeRecEMeter)s.Run(OperationName.Get_Time);
                Assert.Equal("23:58 2/29/24", GotMeter.hrs + ":" + GotMeter.mins.ToString("00") + " " + GotMeter.month + "/" + GotMeter.day + "/" + GotMeter.year);
            }
        }

        [Fact]
        public void HwConfigSetIsReadBack()
        {
            using (Session s = Charger())
            {
                HWConfig Config = (HWConfig)((HWConfig)s.Run(OperationName.Get_Hw_Config)).Clone();
                // The new index stays in 0..7 and always differs from the old one, and the serial
                // number follows it (index 3 gives 70003), so the Get proves that the Set was
                // applied.
                Config.max_kw_index = (short)((Config.max_kw_index + 1) % 8);
                Config.serial_number = 70000 + Config.max_kw_index;
                s.Channel.NewOperation(OperationName.Set_Hw_Config, Config);
                // A Get queued while the Set still runs is run after it.
                while (s.Channel.m_OperationMode != OperationMode.Working)
                {
                    Thread.Sleep(1);
                }
                Thread.Sleep(500);
                HWConfig Got = (HWConfig)s.Run(OperationName.Get_Hw_Config);
                Assert.Equal(Config.max_kw_index, Got.max_kw_index);
                Assert.Equal(Config.serial_number, Got.serial_number);
            }
        }

        [Fact]
        public void ResponseIsWaitedForOnTheFormThread()
        {
            Session s = Charger();
            object Got = null;
            Thread Ui = new Thread(delegate()
            {
                using (Form Owner = new Form())
                {
                    // The window is made here, so this thread is the one the worker's Invoke calls wait on.
                    IntPtr Handle = Owner.Handle;
                    s.Channel.SetForm(Owner);
                    s.Channel.NewOperation(OperationName.Get_Info);
                    Got = s.Channel.GetResponseObject();
                    // The form is unregistered before it is disposed.
                    s.Channel.SetForm(null);
                }
            });
            // Windows Forms needs an STA thread; the 10-second Join fails the test, instead of
            // hanging it, if waiting for the response on this thread stops the worker's Invoke
            // calls.
            Ui.SetApartmentState(ApartmentState.STA);
            Ui.IsBackground = true;
            Ui.Start();
            Assert.True(Ui.Join(10000));
            Assert.IsType<ProgInfoRec>(Got);
            s.Dispose();
        }

        [Fact]
        public void RecordsAddedAreReadAndDeleted()
        {
            using (Session s = Charger())
            {
                s.Run(OperationName.Delete_Charge_Records);
                s.Run(OperationName.Add_Test_Charge_Records, (short)3);
                Assert.Equal("0003", ((ChargeRecordHeader)s.Run(OperationName.Get_Record_Header)).record_count);

                RecordBlockRequest Request = new RecordBlockRequest();
                // Records are numbered from 1 and indexed from 0, so index 2 is the third record,
                // "B000000003"; index 3 does not exist and comes back as 125 0xFF bytes, which
                // ChargeRecord logs as not found.
                Request.first_rec = 2;
                Request.num_recs = 2;
                s.Run(OperationName.Get_Records, Request);
                CommBuffer Reply;
                s.Channel.CloneRecvBuffer(out Reply);
                // 250 bytes are the two 125-byte records, the missing one included.
                Assert.Equal(250, Reply.Length);
                Assert.Equal(0xB4, s.Channel.m_ResponseType);
                ChargeRecord Record = new ChargeRecord();
                CommBuffer RecordBytes = new CommBuffer(125);
                RecordBytes.Add(Reply, 0, 125);
                Record.FromBytes(RecordBytes);
                Assert.Equal("B000000003", Record.bat_id_num);
                RecordBytes.Clear();
                RecordBytes.Add(Reply, 125, 125);
                Record.FromBytes(RecordBytes);
                Assert.Equal("Charge Record - Not Found\r\n", Record.ToLog());

                s.Run(OperationName.Delete_Charge_Records);
                Assert.Equal("0000", ((ChargeRecordHeader)s.Run(OperationName.Get_Record_Header)).record_count);
            }
        }

        [Fact]
        public void DataDumpEndsInEtx()
        {
            using (Session s = Charger())
            {
                s.Run(OperationName.Delete_Charge_Records);
                s.Run(OperationName.Add_Test_Charge_Records, (short)2);
                // Both operands must give the same dump.
                foreach (string Operand in new string[] { null, "z" })
                {
                    s.Run(OperationName.Get_Data_Dump, Operand);
                    CommBuffer Dump;
                    s.Channel.CloneRecvBuffer(out Dump);
                    string Text = Encoding.ASCII.GetString(Dump.Bytes, 0, Dump.Length);
                    Assert.StartsWith("\u00025.20SN00000001", Text);
                    Assert.Equal("0002", Text.Substring(31, 4));
                    Assert.EndsWith("TEST CHARGE RECORD 2\r\n\u0003", Text);
                }
            }
        }

        [Fact]
        public void SendKeyIsAcked()
        {
            using (Session s = Charger())
            {
                s.Run(OperationName.Send_Key, (short)1);
                Assert.Equal(ResponseStatus.Ok, s.Channel.m_ResponseStatus);
                Assert.Equal(0xBA, s.Channel.m_ResponseType);
            }
        }

        [Fact]
        public void RawRequestsGetRawRepliesNackIncluded()
        {
            using (Session s = Charger())
            {
                // The buffer has room for one byte but holds none, so this raw request carries an
                // empty payload.
                s.Channel.NewOperation(OperationName.Send_Raw_Buffer, 0xA0, new CommBuffer(1));
                s.Channel.WaitForDone();
                CommBuffer Payload = new CommBuffer(2);
                Payload.Add((byte)1);
                // The second reply is a Nack; it must still be recorded as a raw reply rather than
                // logged as an error.
                s.Channel.NewOperation(OperationName.Send_Raw_Buffer, 0x55, Payload);
                s.Channel.WaitForDone();
                Assert.Equal(new string[] { "B0: 31 31 30 37 30 35 35 2E 32 30 53 54 41 4E 44 2D 49 4E 00 00", "BF: 01 01" }, s.Raw);
                // Later replies are decoded again.
                Assert.IsType<ProgInfoRec>(s.Run(OperationName.Get_Info));
            }
        }

        [Fact]
        public void RebootDropsTheChargerOnly()
        {
            using (Session s = Charger())
            {
                s.Run(OperationName.Reboot);
                Assert.Equal(ResponseStatus.Ok, s.Channel.m_ResponseStatus);
                Assert.Equal(ConnectionState.Channel_Connected, s.Channel.m_ConnectionState);
                s.Connect();
                Assert.IsType<ProgInfoRec>(s.Run(OperationName.Get_Info));
            }
        }

        [Fact]
        public void FirmwareIsFlashedAfterTheDialog()
        {
            byte[] Code = new byte[1000];
            // Seed 7 makes the image the same on every run.
            new Random(7).NextBytes(Code);
            CommBuffer CodeBuff = new CommBuffer(1000);
            foreach (byte b in Code)
            {
                CodeBuff.Add(b);
            }
            string FilePath = Path.Combine(Path.GetTempPath(), "charger.fxh");
            File.WriteAllBytes(FilePath, Encoding.ASCII.GetBytes("{1000," + CodeBuff.CalculateCRC() + ",2,5.21,Dec 14 2026}").Concat(Code).ToArray());

            using (Session s = Charger())
            using (Process Answer = Process.Start("xdotool", "search --sync --name \"Confirm Flash File\" key Return"))
            {
                try
                {
                    Assert.True(s.Channel.SendTI_Firmware(FilePath));
                    s.Channel.WaitForDone();
                    Assert.Equal(new int[] { 0, 24, 48, 72, 96, 100 }, s.Progress);
                    Assert.Equal(ResponseStatus.Ok, s.Channel.m_ResponseStatus);
                    Assert.Equal(ConnectionState.Channel_Connected, s.Channel.m_ConnectionState);
                }
                finally
                {
                    if (!Answer.HasExited)
                    {
                        Answer.Kill();
                    }
                }
            }
        }

        [Fact]
        public void NacksAreReportedAsErrors()
        {
            byte[] Ack = FakeCharger.Packet(0xBA, false, 0xA3);
            // The Ack comes first, as in the next two tests, for Connect; each Run then gets one
            // Nack, whose two payload bytes are read low byte first: 3 and 2 give 3 + 2×256 = 515,
            // a code with no name.
            using (new FakeCharger(Ack, FakeCharger.Packet(0xBF, false, 1, 1), FakeCharger.Packet(0xBF, false, 0, 1), FakeCharger.Packet(0xBF, false, 3, 2)))
            using (Session s = new Session("Ethernet", "IP Address=127.0.0.2").Connect())
            {
                s.Run(OperationName.Get_Info);
                s.Run(OperationName.Get_Setup_Data);
                s.Run(OperationName.Get_Hw_Config);
                // Only the last line of each error log is compared.
                Assert.Equal(new string[] { "Error: Unsupported Op Code", "Error: Bad Checksum", "Error: Unknown Error Code 515" },
                    s.Logs.Where(l => l.StartsWith("Error")).Select(l => l.Trim().Split('\n').Last().Trim()));
            }
        }

        [Fact]
        public void BadChecksumIsNotDecoded()
        {
            byte[] Info = FakeCharger.Packet(0xB0, true, Encoding.ASCII.GetBytes("1107055.20STAND-IN\0\0"));
            using (new FakeCharger(FakeCharger.Packet(0xBA, false, 0xA3), Info))
            using (Session s = new Session("Ethernet", "IP Address=127.0.0.2").Connect())
            {
                // A reply that fails the checksum is not decoded: Run returns null, and the status
                // gives the reason.
                Assert.Null(s.Run(OperationName.Get_Info));
                Assert.Equal(ResponseStatus.BadChecksum, s.Channel.m_ResponseStatus);
            }
        }

        [Fact]
        public void ChargerThatDoesNotAnswerTimesOut()
        {
            // Null scripts no reply at all to the request.
            using (new FakeCharger(FakeCharger.Packet(0xBA, false, 0xA3), null))
            using (Session s = new Session("Ethernet", "IP Address=127.0.0.2").Connect())
            {
                Assert.Null(s.Run(OperationName.Get_Info));
                Assert.Equal(ResponseStatus.TimedOut, s.Channel.m_ResponseStatus);
            }
        }
    }

    /// <summary>
    /// The other channels, each through its device stand-in, to the same charger stand-in.
    /// </summary>
    public class ChannelTests
    {
        /// <summary>
        /// Discovery, connect, one request, disconnect and close make up the whole life of a
        /// channel; the found list must match exactly, order included.
        /// </summary>
        static void Talk(Session s, params string[] Found)
        {
            Assert.True(s.Channel.CanDiscover());
            s.Run(OperationName.Discover);
            Assert.Equal(Found, s.Found);
            s.Connect();
            Assert.Equal(ConnectionState.Charger_Connected, s.Channel.m_ConnectionState);
            Assert.IsType<ProgInfoRec>(s.Run(OperationName.Get_Info));
            s.Channel.DisconnectCharger();
            s.Channel.WaitForDone();
            s.Channel.CloseChannel();
            s.Channel.WaitForDone();
            Assert.Equal(ConnectionState.No_Connection, s.Channel.m_ConnectionState);
        }

        [Fact]
        public void BluetoothGateway()
        {
            Talk(new Session("Bluetooth Gateway", "IP Address=127.0.0.1", "Bluetooth Address=PWG01(00:A0:96:1C:B8:BC)"), "PWG01(00:A0:96:1C:B8:BC)");
            // The bridge refuses to bind a device that is no charger, so no charger is connected.
            using (Session s = new Session("Bluetooth Gateway", "IP Address=127.0.0.1", "Bluetooth Address=MY-PHONE(00:1B:63:84:45:E6)").Connect())
            {
                Assert.Equal(ConnectionState.Channel_Connected, s.Channel.m_ConnectionState);
                Assert.Equal(ResponseStatus.TimedOut, s.Channel.m_ResponseStatus);
            }
        }

        [Fact]
        public void GatewayLogsInAsSetFindsNoneAndClosesItsSession()
        {
            using (FakeBridge Bridge = new FakeBridge())
            {
                // The expected bridge commands start with the User and Password parameters, before
                // the inquiry, and the whole command list is compared in order.
                Session s = new Session("Bluetooth Gateway", "IP Address=127.0.0.2", "User=op", "Password=secret");
                s.Run(OperationName.Discover);
                s.Channel.CloseChannel();
                s.Channel.WaitForDone();
                // Closing the channel must end the bridge session within 5 seconds.
                Assert.True(Bridge.Closed.WaitOne(5000));
                Assert.Equal(new string[] { "user op", "pass secret", "pinq on", "ngbrh", "pinq off" }, Bridge.Commands);
                Assert.DoesNotContain(s.Logs, l => l.StartsWith("Error"));
            }
        }

        [Fact]
        public void BluetoothDirect()
        {
            Environment.SetEnvironmentVariable("BLUETOOLS_DEVICES", "PWG01=00:A0:96:1C:B8:BC@3001;PHONE=00:1B:63:84:45:E6@9");
            Talk(new Session("Bluetooth Direct", "Bluetooth Address=PWG01(00:A0:96:1C:B8:BC)"), "PWG01(00:A0:96:1C:B8:BC)");
        }

        [Fact]
        public void Serial()
        {
            // On Serial, the expected discovery result is exactly the list that
            // SerialPort.GetPortNames returns.
            Talk(new Session("Serial", "Com Port=/tmp/nordevik-tty"), SerialPort.GetPortNames());
        }
    }

    /// <summary>
    /// Downloader.exe itself, with a temporary HOME for its preferences.
    /// </summary>
    public class DownloaderTests
    {
        /// <summary>
        /// A fresh directory for each test, so no prefs saved by another test are loaded.
        /// </summary>
        static string NewHome()
        {
            string Home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Home);
            return Home;
        }

        [Fact]
        public void NameValueSetsFieldsAndParametersAndRefusesBadOnes()
        {
            string Home = NewHome();
            int ExitCode;
            // Order matters here: IP Address is applied before LastChannel_Type changes and lands
            // in Ethernet's config, while Com Port comes after it and lands in Serial's.
            Session.Downloader(Home, out ExitCode, "IP Address=127.0.0.1", "FirmwareFilePath=/tmp/a.fxh", "LastChannel_Type=Serial", "Com Port=/dev/ttyS3");
            Assert.Equal(0, ExitCode);
            // A refused value stops the run with exit code 1 and is not saved, so Com Port still
            // holds its earlier value below.
            string Output = Session.Downloader(Home, out ExitCode, "Com Port=ttyS4");
            Assert.Equal("Bad Com Port\n", Output);
            Assert.Equal(1, ExitCode);

            Downloader.AppPrefs Prefs = new Downloader.AppPrefs("NordeVik", "Downloader", "Downloader.prefs");
            // The file is located by search, as this test does not fix the folder under HOME that
            // the prefs are saved in.
            Prefs.NonWritableItems.PrefFIlePathAndName = Directory.GetFiles(Home, "*Downloader.prefs", SearchOption.AllDirectories).Single();
            int Saved = NordeVikChannelBase.m_AuthorizedChannelTypes;
            // The mask is static and shared by every test in the process, so it is set only for
            // the Load and then put back.
            NordeVikChannelBase.m_AuthorizedChannelTypes = 0x0F;
            Assert.True(Downloader.BaseAppPrefs.Load(ref Prefs));
            NordeVikChannelBase.m_AuthorizedChannelTypes = Saved;
            Assert.Equal("/tmp/a.fxh", Prefs.FirmwareFilePath);
            Assert.Equal("Serial", Prefs.LastChannel_Type);
            Assert.Equal("IP Address - 127.0.0.1", Prefs.ChargerPrefs["Ethernet"].ToString());
            Assert.Equal("Com Port - /dev/ttyS3", Prefs.ChargerPrefs["Serial"].ToString());
        }

        [Fact]
        public void SetupDataExportedEditedAndImported()
        {
            string Home = NewHome();
            string Xml = Path.Combine(Home, "setup.xml");
            int ExitCode;
            Session.Downloader(Home, out ExitCode, "IP Address=127.0.0.1", "Open_Channel", "Connect_Charger", "Get_Setup_Data=" + Xml);
            string Text = File.ReadAllText(Xml);
            int Old = Int32.Parse(Text.Split(new string[] { "<end_soc_val>" }, StringSplitOptions.None)[1].Split('<')[0]);
            // Old % 100 + 1 always differs from Old and stays in 1..100: 90 becomes 91, and 100
            // becomes 1.
            File.WriteAllText(Xml, Text.Replace("<end_soc_val>" + Old + "<", "<end_soc_val>" + (Old % 100 + 1) + "<"));

            // The second run needs no IP Address, since the first run saved it. It must still Get
            // before Set_Setup_Data, because the Set starts from an object held only in that
            // process.
            string Output = Session.Downloader(Home, out ExitCode, "Open_Channel", "Connect_Charger", "Get_Setup_Data", "Set_Setup_Data=" + Xml, "Get_Setup_Data");
            Assert.Equal(0, ExitCode);
            Assert.Contains("Changed\r\n    End Soc Val: " + (Old % 100 + 1) + "   (" + Old + ")\r\n", Output);
            Assert.Equal("End Soc Val: " + (Old % 100 + 1), Output.Substring(Output.LastIndexOf("End Soc Val:")).Split('\r')[0]);
        }
    }
}
