// STAND-IN for the network Bluetooth bridge, which is a device. On 127.0.0.1 it serves the text
// control session on TCP 2525 (a banner, then user, pass, disc, rele, bind, conn, pinq on/off and
// ngbrh; each reply ends in a line holding "+OK" or "-ERR") and the data port TCP 8000, which
// carries the bytes of the device bound with "bind" and connected with "conn". The devices in range
// are given as arguments, name=address@port: the charger behind a device is the TCP port it names
// on 127.0.0.1; a device given without a port is not a charger and lists a service other than
// 0x000000.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace GatewayStandIn
{
    public class Gateway
    {
        static object StateLock = new object();
        static List<string[]> Devices = new List<string[]>();
        static string[] Bound;
        static bool Connected;
        static List<TcpClient> DataLinks = new List<TcpClient>();

        public static void Main(string[] args)
        {
            foreach (string Arg in args)
            {
                // name, address, port ("" for a device that is not a charger)
                string[] NameRest = Arg.Split('=');
                string[] AddressPort = (NameRest[1] + "@").Split('@');
                Devices.Add(new string[] { NameRest[0], AddressPort[0].ToUpper(), AddressPort[1] });
            }
            TcpListener Control = new TcpListener(IPAddress.Parse("127.0.0.1"), 2525);
            TcpListener Data = new TcpListener(IPAddress.Parse("127.0.0.1"), 8000);
            Control.Start();
            Data.Start();
            Console.WriteLine("Bluetooth gateway stand-in on 127.0.0.1:2525 and 127.0.0.1:8000");
            Background(delegate()
            {
                while (true)
                {
                    TcpClient Client = Data.AcceptTcpClient();
                    Background(delegate() { ServeData(Client); });
                }
            });
            while (true)
            {
                TcpClient Client = Control.AcceptTcpClient();
                Background(delegate() { ServeControl(Client); });
            }
        }

        static void Background(ThreadStart Start)
        {
            Thread Worker = new Thread(Start);
            Worker.IsBackground = true;
            Worker.Start();
        }

        static void ServeControl(TcpClient Client)
        {
            NetworkStream Stream = Client.GetStream();
            StreamReader Reader = new StreamReader(Stream, Encoding.ASCII);
            Send(Stream, "+OK Bluetooth gateway stand in");
            try
            {
                StringBuilder Line = new StringBuilder();
                int Char;
                while ((Char = Reader.Read()) >= 0)
                {
                    if (Char != '\r')
                    {
                        Line.Append((char)Char);
                        continue;
                    }
                    string Command = Line.ToString().Trim();
                    Line.Length = 0;
                    Console.WriteLine("Control: " + Command);
                    lock (StateLock)
                    {
                        Send(Stream, Answer(Command));
                    }
                }
            }
            catch (IOException)
            {
            }
            Client.Close();
        }

        static void Send(NetworkStream Stream, string Reply)
        {
            byte[] Bytes = Encoding.ASCII.GetBytes(Reply + "\r\n");
            Stream.Write(Bytes, 0, Bytes.Length);
        }

        static string[] Find(string Address)
        {
            foreach (string[] Device in Devices)
            {
                if (Device[1] == Address.Trim('(', ')').ToUpper())
                {
                    return Device;
                }
            }
            return null;
        }

        static string Answer(string Command)
        {
            string[] Words = Command.Split(' ');
            switch (Words[0])
            {
                case "user":
                case "pass":
                case "pinq":
                    return "+OK";
                case "disc":
                    if (!Connected)
                    {
                        return "-ERR";
                    }
                    Connected = false;
                    foreach (TcpClient Link in DataLinks)
                    {
                        Link.Close();
                    }
                    DataLinks.Clear();
                    return "+OK";
                case "rele":
                    if (Bound == null)
                    {
                        return "-ERR";
                    }
                    Bound = null;
                    return "+OK";
                case "bind":
                    Bound = (Words.Length == 3) ? Find(Words[1]) : null;
                    return ((Bound != null) && (Bound[2] != "")) ? "+OK" : "-ERR";
                case "conn":
                    Connected = (Words.Length == 2) && (Bound != null) && (Find(Words[1]) == Bound);
                    return Connected ? "+OK" : "-ERR";
                case "ngbrh":
                    string List = "";
                    foreach (string[] Device in Devices)
                    {
                        List += Device[1] + " " + ((Device[2] != "") ? "0x000000" : "0x5A020C") + " <<" + Device[0] + ">>\r\n";
                    }
                    return List + "+OK";
                default:
                    return "-ERR";
            }
        }

        /// <summary>
        /// Joins a data port connection to the charger of the connected device, both ways.
        /// </summary>
        static void ServeData(TcpClient Client)
        {
            TcpClient Charger = null;
            lock (StateLock)
            {
                if (Connected)
                {
                    Charger = new TcpClient("127.0.0.1", Int32.Parse(Bound[2]));
                    DataLinks.Add(Client);
                    DataLinks.Add(Charger);
                }
            }
            if (Charger == null)
            {
                Client.Close();
                return;
            }
            Background(delegate() { Pump(Charger, Client); });
            Pump(Client, Charger);
        }

        static void Pump(TcpClient From, TcpClient To)
        {
            byte[] Chunk = new byte[4096];
            int Count;
            try
            {
                while ((Count = From.GetStream().Read(Chunk, 0, Chunk.Length)) > 0)
                {
                    To.GetStream().Write(Chunk, 0, Count);
                }
            }
            catch (Exception)
            {
            }
            From.Close();
            To.Close();
        }
    }
}
