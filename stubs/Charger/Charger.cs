// STAND-IN for the battery charger, which is a device. It listens on 127.0.0.1, TCP port 3001 (the
// serial server's data port), takes many connections in one run, and answers the requests of
// NordeVikChannelBase from one charger's state held in memory for the run: what a Set writes, the
// next Get reads. A request is what arrives before a short quiet gap.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using NordeVik;

namespace ChargerStandIn
{
    public class Charger
    {
        const int BLOCK_SIZE = 240;

        static object StateLock = new object();
        static SetupData_v5 SetupData = new SetupData_v5();
        static HWConfig HwConfig = new HWConfig();
        static List<byte[]> Records = new List<byte[]>();
        // The clock runs on from the time last set.
        static DateTime ClockSetTo = DateTime.Now;
        static DateTime ClockSetAt = DateTime.Now;
        static int ProgLength;
        static ushort ProgChecksum;
        static CommBuffer Prog = new CommBuffer(1);
        static int ProgReceived;

        public static void Main(string[] args)
        {
            SetupData.version = 5;
            TcpListener Listener = new TcpListener(IPAddress.Parse("127.0.0.1"), 3001);
            Listener.Start();
            Console.WriteLine("Charger stand-in on 127.0.0.1:3001");
            while (true)
            {
                TcpClient Client = Listener.AcceptTcpClient();
                Thread Session = new Thread(delegate() { Serve(Client); });
                Session.IsBackground = true;
                Session.Start();
            }
        }

        static void Serve(TcpClient Client)
        {
            NetworkStream Stream = Client.GetStream();
            byte[] Chunk = new byte[4096];
            try
            {
                while (true)
                {
                    CommBuffer Request = new CommBuffer(8192);
                    int Count = Stream.Read(Chunk, 0, Chunk.Length);
                    if (Count == 0)
                    {
                        break;
                    }
                    AddBytes(Request, Chunk, Count);
                    while (Client.Client.Poll(50000, SelectMode.SelectRead))
                    {
                        Count = Stream.Read(Chunk, 0, Chunk.Length);
                        if (Count == 0)
                        {
                            break;
                        }
                        AddBytes(Request, Chunk, Count);
                    }
                    CommBuffer Reply;
                    bool Drop;
                    lock (StateLock)
                    {
                        Reply = Answer(Request, out Drop);
                    }
                    if (Reply != null)
                    {
                        Stream.Write(Reply.Bytes, 0, Reply.Length);
                    }
                    if (Drop)
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Connection ended: " + ex.Message);
            }
            Client.Close();
        }

        static void AddBytes(CommBuffer Buffer, byte[] Bytes, int Count)
        {
            for (int i = 0; i < Count; i++)
            {
                Buffer.Add(Bytes[i]);
            }
        }

        static CommBuffer Answer(CommBuffer Request, out bool Drop)
        {
            Drop = false;
            Console.WriteLine("Request: " + Request.ToStrHex());
            // The data dump is asked for with a bare carriage return, or "z".
            if ((Request.Length == 1) && ((Request.Bytes[0] == 13) || (Request.Bytes[0] == (byte)'z')))
            {
                return DataDump();
            }
            if ((Request.Length < 4) || (Request.Bytes[0] != (byte)MessageWrapper.SendWrapper))
            {
                return null;
            }
            ushort Checksum = Request.GetAndRemoveChecksum();
            if (Request.CalculateCRC() != Checksum)
            {
                return Nack(0x0100);
            }
            byte Type = Request.Bytes[1];
            // A sequence and a length byte follow the type unless the request was sent without
            // them (an eMeter's clock, a raw request). The length is 0 for a CommBuffer payload.
            bool HasLength = (Request.Length >= 4) && (Type != (byte)MessageType.SetRealtimeClock)
                && ((Request.Bytes[3] == (byte)(Request.Length - 4)) || (Request.Bytes[3] == 0));
            byte Seq = HasLength ? Request.Bytes[2] : (byte)0;
            CommBuffer Payload = new CommBuffer(Request.Length);
            Payload.Add(Request, HasLength ? 4 : 2, Request.Length - (HasLength ? 4 : 2));

            switch (Type)
            {
                case (byte)MessageType.GetProgInfo:
                    CommBuffer Info = new CommBuffer(20);
                    Info.Add("1107055.20STAND-IN\0\0");
                    return Reply((byte)ResponseWrapper.GetProgramInfo, Info, false, 0);
                case (byte)MessageType.GetSetupData:
                    return Reply((byte)ResponseWrapper.Settings, Bytes(SetupData), true, Seq);
                case (byte)MessageType.SetSetupData:
                    SetupData = (SetupData_v5)Load(new SetupData_v5(), Payload);
                    return Ack(Type);
                case (byte)MessageType.GetHwConfig:
                    return Reply((byte)ResponseWrapper.HwConfig, Bytes(HwConfig), true, Seq);
                case (byte)MessageType.SetHwConfig:
                    HwConfig = (HWConfig)Load(new HWConfig(), Payload);
                    return Ack(Type);
                case (byte)MessageType.GetRealtimeClock:
                    // Sent without a length by an eMeter, which has its own layout.
                    SmartObject Time = HasLength ? (SmartObject)new TimeRecCharger() : new TimeRecEMeter();
                    DateTime Now = ChargerNow();
                    Time.SetValue("hrs", Now.ToString("HH"));
                    Time.SetValue("mins", Now.ToString("mm"));
                    Time.SetValue("seconds", Now.ToString("ss"));
                    Time.SetValue("month", Now.ToString("MM"));
                    Time.SetValue("day", Now.ToString("dd"));
                    Time.SetValue("year", Now.ToString("yy"));
                    return Reply((byte)ResponseWrapper.RCResultGetRealTimeClock, Bytes(Time), true, Seq);
                case (byte)MessageType.GoldSetRealtimeClock:
                case (byte)MessageType.SetRealtimeClock:
                    SmartObject NewTime = Load((Type == (byte)MessageType.GoldSetRealtimeClock) ? (SmartObject)new TimeRecCharger() : new TimeRecEMeter(), Payload);
                    ClockSetTo = new DateTime(2000 + Int32.Parse(NewTime.GetValue("year")), Int32.Parse(NewTime.GetValue("month")), Int32.Parse(NewTime.GetValue("day")),
                        Int32.Parse(NewTime.GetValue("hrs")), Int32.Parse(NewTime.GetValue("mins")), Int32.Parse(NewTime.GetValue("seconds")));
                    ClockSetAt = DateTime.Now;
                    return Ack(Type);
                case (byte)MessageType.GetChargeRecordHeader:
                    CommBuffer Header = new CommBuffer(38);
                    Header.Add(HeaderText());
                    return Reply((byte)ResponseWrapper.ChargeRecordHeader, Header, true, Seq);
                case (byte)MessageType.GetChargeRecords:
                    RecordBlockRequest Block = (RecordBlockRequest)Load(new RecordBlockRequest(), Payload);
                    CommBuffer RecordBytes = new CommBuffer(250);
                    for (int i = Block.first_rec; i < (Block.first_rec + Math.Min((int)Block.num_recs, 2)); i++)
                    {
                        // A record that is not there comes back as 0xFF bytes.
                        for (int k = 0; k < 125; k++)
                        {
                            RecordBytes.Add(i < Records.Count ? Records[i][k] : (byte)0xFF);
                        }
                    }
                    return Reply(180, RecordBytes, true, Seq);
                case (byte)MessageType.TestChargeRecords:
                    SmartShort HowMany = (SmartShort)Load(new SmartShort(), Payload);
                    for (int i = 0; i < HowMany.Value; i++)
                    {
                        Records.Add(NewRecord(Records.Count + 1));
                    }
                    return Ack(Type);
                case (byte)MessageType.GoldDeleteChargeRecords:
                    Records.Clear();
                    return Ack(Type);
                case (byte)MessageType.PowerKey:
                    return Ack(Type);
                case (byte)MessageType.GoldRebootSystem:
                    Drop = true;
                    return Ack(Type);
                case (byte)MessageType.GoldNewProgHeader:
                    ProgHeader NewHeader = (ProgHeader)Load(new ProgHeader(), Payload);
                    ProgLength = NewHeader.Length;
                    ProgChecksum = NewHeader.checksum;
                    Prog = new CommBuffer(ProgLength + BLOCK_SIZE);
                    Prog.Length = Prog.MaxLength;
                    ProgReceived = 0;
                    return Ack(Type);
                case (byte)MessageType.GoldNewProgBlock:
                    int Index = Payload.Bytes[0] * 256 + Payload.Bytes[1];
                    if (((Index + 1) * BLOCK_SIZE > Prog.MaxLength) || (Payload.Length != BLOCK_SIZE + 2))
                    {
                        return Nack(0x0102);
                    }
                    Array.Copy(Payload.Bytes, 2, Prog.Bytes, Index * BLOCK_SIZE, BLOCK_SIZE);
                    ProgReceived = Math.Max(ProgReceived, (Index + 1) * BLOCK_SIZE);
                    return Ack(Type);
                case (byte)MessageType.GoldNewProgBurn:
                    if ((ProgReceived >= ProgLength) && (CRC_Utilities.CRC.Calculate(Prog.Bytes, 0, ProgLength) == ProgChecksum))
                    {
                        Console.WriteLine("Burned a program of " + ProgLength + " bytes");
                        return Ack(Type);
                    }
                    return Nack(0x0100);
                default:
                    return Nack(0x0101);
            }
        }

        static DateTime ChargerNow()
        {
            return ClockSetTo + (DateTime.Now - ClockSetAt);
        }

        static string HeaderText()
        {
            DateTime Now = ChargerNow();
            return "5.20" + "SN00000001" + Now.ToString("MMddyyHHmmss") + "0000" + Records.Count.ToString("D4") + "0000";
        }

        /// <summary>
        /// 119 text bytes (battery id, battery serial, ..., the charge date at 47) and 6 time bytes.
        /// </summary>
        static byte[] NewRecord(int Number)
        {
            DateTime Now = ChargerNow();
            string Text = ("B" + Number.ToString("D9") + "S" + Number.ToString("D9") + "AH0600 V48 SOC090 T025 E00 ").PadRight(47)
                + Now.ToString("MMddyy") + " TEST CHARGE RECORD " + Number;
            byte[] Record = new byte[125];
            Encoding.ASCII.GetBytes(Text.PadRight(119), 0, 119, Record, 0);
            Record[119] = (byte)Now.Hour; Record[120] = (byte)Now.Minute; Record[121] = (byte)Now.Second;
            Record[122] = (byte)Now.Month; Record[123] = (byte)Now.Day; Record[124] = (byte)(Now.Year % 100);
            return Record;
        }

        /// <summary>
        /// STX, the header text, CR, then the records' text with an ETX after every 250 and after
        /// the last.
        /// </summary>
        static CommBuffer DataDump()
        {
            CommBuffer Dump = new CommBuffer(50 + Records.Count * 125);
            Dump.Add((byte)2);
            Dump.Add(HeaderText());
            Dump.Add((byte)13);
            for (int i = 0; i < Records.Count; i++)
            {
                Dump.Add(Encoding.ASCII.GetString(Records[i], 0, 119).TrimEnd() + "\r\n");
                if ((((i + 1) % 250) == 0) || (i == (Records.Count - 1)))
                {
                    Dump.Add((byte)3);
                }
            }
            return Dump;
        }

        /// <summary>
        /// A record goes on the link as ToBytes writes it, swapped where RequiresSwapEndian is set.
        /// </summary>
        static CommBuffer Bytes(SmartObject Record)
        {
            CommBuffer Buffer = new CommBuffer(500);
            Record.ToBytes(ref Buffer);
            if (Record.RequiresSwapEndian)
            {
                Buffer.SwapEndian();
            }
            return Buffer;
        }

        static SmartObject Load(SmartObject Record, CommBuffer Payload)
        {
            if (Record.RequiresSwapEndian)
            {
                Payload.SwapEndian();
            }
            Record.FromBytes(Payload);
            return Record;
        }

        static CommBuffer Ack(byte Type)
        {
            CommBuffer Payload = new CommBuffer(1);
            Payload.Add(Type);
            return Reply((byte)ResponseWrapper.Ack, Payload, false, 0);
        }

        static CommBuffer Nack(short Code)
        {
            // The code is read low byte first, with no swap.
            CommBuffer Payload = new CommBuffer(2);
            Payload.Add((byte)(Code & 0xFF));
            Payload.Add((byte)(Code >> 8));
            return Reply((byte)ResponseWrapper.Nack, Payload, false, 0);
        }

        /// <summary>
        /// 0xF0, the type, a sequence byte and the length (two bytes, high first, for Settings)
        /// where HasLength is set, the payload, and the CRC of all that, low byte first.
        /// </summary>
        static CommBuffer Reply(byte Type, CommBuffer Payload, bool HasLength, byte Seq)
        {
            CommBuffer Packet = new CommBuffer(Payload.Length + 7);
            Packet.Add((byte)MessageWrapper.RecvWrapper);
            Packet.Add(Type);
            if (HasLength)
            {
                Packet.Add(Seq);
                if (Type == (byte)ResponseWrapper.Settings)
                {
                    Packet.Add((byte)(Payload.Length / 256));
                }
                Packet.Add((byte)(Payload.Length % 256));
            }
            Packet.Add(Payload);
            ushort Checksum = Packet.CalculateCRC();
            Packet.Add((byte)(Checksum % 256));
            Packet.Add((byte)(Checksum / 256));
            return Packet;
        }
    }
}
