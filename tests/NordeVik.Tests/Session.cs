/*
 * Session builds the channel and charger configs for a type, applies key=value pairs, and
 * subscribes to every channel event into public lists before opening the channel. Each step that
 * starts work (opening, Connect, Run) is followed by WaitForDone, so the lists are complete when
 * the call returns. FakeCharger and FakeBridge stand in for devices on 127.0.0.2. Each fake
 * accepts one TCP client on a background thread and answers from a fixed script, and Dispose stops
 * its listener.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NordeVik;

namespace NordeVik.Tests
{
    /// <summary>
    /// A channel built, opened and watched as the Downloader does it.
    /// </summary>
    public class Session : IDisposable
    {
        public NordeVikChannelBase Channel;
        public ChargerConfig Charger;
        /// <summary>
        /// Each list collects one event kind: log messages, response objects, progress values,
        /// discovered names and addresses, and raw responses written as the type in two hex digits
        /// followed by the buffer's hex bytes.
        /// </summary>
        public List<string> Logs = new List<string>();
        public List<SmartObject> Objects = new List<SmartObject>();
        public List<int> Progress = new List<int>();
        public List<string> Found = new List<string>();
        public List<string> Raw = new List<string>();

        public Session(string Type, params string[] Parms)
        {
            ChannelConfig ChannelConf = NordeVikChannelBase.BuildChannelConfig(Type);
            Charger = NordeVikChannelBase.BuildChargerConfig(ChannelConf);
            foreach (string Parm in Parms)
            {
                // Each "key=value" pair is offered to both configs, so one list can set channel
                // keys such as the gateway IP Address and charger keys such as Com Port.
                string[] KeyValue = Parm.Split('=');
                ChannelConf.EditParmIfFound(KeyValue[0], KeyValue[1]);
                Charger.EditParmIfFound(KeyValue[0], KeyValue[1]);
            }
            Channel = NordeVikChannelBase.InitChannel(ChannelConf);
            Channel.m_LogEvent += delegate(NordeVikChannelBase s, NordeVikLogEventArgs e) { Logs.Add(e.Msg); };
            Channel.m_ChargerResponseObjectEvent += delegate(NordeVikChannelBase s, SmartObject o, OperationName n) { Objects.Add(o); };
            Channel.m_ProgressEvent += delegate(NordeVikChannelBase s, int p) { Progress.Add(p); };
            Channel.m_DiscoveryEvent += delegate(NordeVikChannelBase s, DiscoveryObject d) { Found.AddRange(d.NameAndAddresses); };
            Channel.m_RawResponseBufferEvent += delegate(NordeVikChannelBase s, ResponseStatus r, byte t, CommBuffer b) { Raw.Add(t.ToString("X2") + ": " + b.ToStrHex()); };
            // The constructor returns only after WaitForDone, once opening has finished.
            Channel.OpenChannel();
            Channel.WaitForDone();
        }

        public Session Connect()
        {
            Channel.ConnectCharger(Charger);
            Channel.WaitForDone();
            return this;
        }

        /// <summary>
        /// Runs one operation and returns the response object it raised, if any.
        /// </summary>
        public SmartObject Run(OperationName Op, object Operand = null)
        {
            // Objects is cleared first so only objects raised by this operation count. When
            // several are raised the last is returned, and null means none was.
            Objects.Clear();
            Channel.NewOperation(Op, Operand);
            Channel.WaitForDone();
            return (Objects.Count > 0) ? Objects[Objects.Count - 1] : null;
        }

        public void Dispose()
        {
            // Shuts the channel down with FormClosing and then ConsoleExitingCleanup.
            Channel.FormClosing();
            Channel.ConsoleExitingCleanup();
        }

        /// <summary>
        /// Runs Downloader.exe with HOME set to the given folder and returns its output; the exit
        /// code comes back in ExitCode.
        /// </summary>
        public static string Downloader(string Home, out int ExitCode, params string[] Args)
        {
            // Downloader.exe is taken from the test's base folder and run under mono. Each
            // argument is wrapped in double quotes, so arguments with spaces stay whole.
            ProcessStartInfo Start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Downloader.exe") + "\" \"" + string.Join("\" \"", Args) + "\"");
            Start.UseShellExecute = false;
            Start.RedirectStandardOutput = true;
            // HOME is replaced, so whatever the program keeps under HOME lands in the given
            // folder.
            Start.EnvironmentVariables["HOME"] = Home;
            Process Program = Process.Start(Start);
            // Output is read to the end before WaitForExit, because waiting first can block once
            // the child fills the output pipe.
            string Output = Program.StandardOutput.ReadToEnd();
            Program.WaitForExit();
            ExitCode = Program.ExitCode;
            return Output;
        }
    }

    /// <summary>
    /// A charger on 127.0.0.2:3001 that answers each request with the next of the given replies
    /// and stays silent after a null one.
    /// </summary>
    public class FakeCharger : IDisposable
    {
        /// <summary>
        /// Every FakeCharger binds the same address and port, so only one can listen at a time.
        /// </summary>
        TcpListener Listener = new TcpListener(IPAddress.Parse("127.0.0.2"), 3001);

        public FakeCharger(params byte[][] Replies)
        {
            // ReuseAddress lets the next test bind 3001 again right after the previous listener
            // closed.
            Listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            Listener.Start();
            Thread Serve = new Thread(delegate()
            {
                try
                {
                    // Only the first client is served.
                    using (TcpClient Client = Listener.AcceptTcpClient())
                    {
                        byte[] Request = new byte[1024];
                        foreach (byte[] Reply in Replies)
                        {
                            // Each reply waits for one Read of up to 1024 bytes, whatever that
                            // Read holds.
                            Client.GetStream().Read(Request, 0, Request.Length);
                            if (Reply == null)
                            {
                                // After a null reply the request is still read, then the charger
                                // stays silent for 20 seconds and answers nothing more.
                                Thread.Sleep(20000);
                                break;
                            }
                            Client.GetStream().Write(Reply, 0, Reply.Length);
                        }
                    }
                }
                catch (Exception)
                {
                }
            });
            // As a background thread, a server still blocked in Accept or Sleep does not keep the
            // test process alive. Errors, such as Stop ending a pending Accept, are swallowed by
            // the catch.
            Serve.IsBackground = true;
            Serve.Start();
        }

        /// <summary>
        /// 0xF0, the type, the payload and its CRC, low byte first; the CRC is off by one when Bad.
        /// </summary>
        public static byte[] Packet(byte Type, bool Bad, params byte[] Payload)
        {
            CommBuffer Buffer = new CommBuffer(Payload.Length + 4);
            Buffer.Add((byte)0xF0);
            Buffer.Add(Type);
            foreach (byte b in Payload)
            {
                Buffer.Add(b);
            }
            // The CRC covers 0xF0, the type and the payload, and Bad adds 1, wrapping within
            // ushort. With no payload the packet is 4 bytes.
            ushort Crc = (ushort)(Buffer.CalculateCRC() + (Bad ? 1 : 0));
            // Low byte first, the order GetAndRemoveChecksum reads on the receiving side.
            Buffer.Add((byte)(Crc % 256));
            Buffer.Add((byte)(Crc / 256));
            // Only the first Length bytes are copied, into an array of exactly that size.
            byte[] Bytes = new byte[Buffer.Length];
            Array.Copy(Buffer.Bytes, Bytes, Buffer.Length);
            return Bytes;
        }

        public void Dispose()
        {
            Listener.Stop();
        }
    }

    /// <summary>
    /// A bridge control session on 127.0.0.2:2525 that answers "+OK" to its banner and to every
    /// command, with no device in range; it keeps the commands and sets Closed when the other end
    /// closes.
    /// </summary>
    public class FakeBridge : IDisposable
    {
        /// <summary>
        /// Shares the fixed port with every other FakeBridge, so only one can listen at a time.
        /// </summary>
        TcpListener Listener = new TcpListener(IPAddress.Parse("127.0.0.2"), 2525);
        public List<string> Commands = new List<string>();
        public ManualResetEvent Closed = new ManualResetEvent(false);

        public FakeBridge()
        {
            Listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            Listener.Start();
            Thread Serve = new Thread(delegate()
            {
                try
                {
                    using (TcpClient Client = Listener.AcceptTcpClient())
                    {
                        byte[] Ok = Encoding.ASCII.GetBytes("+OK\r\n");
                        string Line = "";
                        int Char;
                        // "+OK" goes out once on connect as the banner, and again after each
                        // command.
                        Client.GetStream().Write(Ok, 0, Ok.Length);
                        while ((Char = Client.GetStream().ReadByte()) >= 0)
                        {
                            // A command ends at '\r'. Any other byte, including a '\n' that
                            // follows the previous '\r', goes into the next line.
                            if (Char != '\r')
                            {
                                Line += (char)Char;
                                continue;
                            }
                            Commands.Add(Line);
                            Line = "";
                            Client.GetStream().Write(Ok, 0, Ok.Length);
                        }
                        // ReadByte returns -1 only when the client closes, so Closed is set then;
                        // an exception skips it.
                        Closed.Set();
                    }
                }
                catch (Exception)
                {
                }
            });
            // Background, so a bridge still waiting for a client does not keep the test process
            // alive.
            Serve.IsBackground = true;
            Serve.Start();
        }

        public void Dispose()
        {
            Listener.Stop();
        }
    }
}
