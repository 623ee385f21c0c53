// STAND-IN for the Franson BlueTools Bluetooth stack library, which no registry serves; the radio
// is a device. Only what NordeVikChannelFranson calls is here. The devices "in range" are those
// listed in the environment variable BLUETOOLS_DEVICES as name=address@port entries separated by
// ';' (for example PWG01=00:A0:96:1C:B8:BC@3001). Connecting to a device opens a TCP connection to
// 127.0.0.1 at its port, and the device's RFCOMM service stream is that connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Franson.BlueTools
{
    public enum StackID
    {
        WidComm,
        Microsoft
    }

    public enum ServiceType
    {
        RFCOMM
    }

    /// <summary>
    /// Holds the licence key it is given; the stand-in has no key of its own.
    /// </summary>
    public class License
    {
        public string LicenseKey { get; set; }
    }

    public class Manager : IDisposable
    {
        static Manager TheManager;

        public Network[] Networks = new Network[] { new Network() };

        public object Parent { get; set; }

        public static Manager GetManager()
        {
            if (TheManager == null)
            {
                TheManager = new Manager();
            }
            return TheManager;
        }

        /// <summary>
        /// This stub always reports the Microsoft stack, whereas the real library reports whichever
        /// Bluetooth stack it finds on the machine.
        /// </summary>
        public static StackID StackID
        {
            get { return StackID.Microsoft; }
        }

        public void Dispose()
        {
            TheManager = null;
        }
    }

    /// <summary>
    /// A Bluetooth address, given as "(00:A0:96:1C:B8:BC)" with an optional ":port" suffix.
    /// </summary>
    public class Address
    {
        string Host;

        public Address(string Text)
        {
            Host = Text.Substring(Text.IndexOf('(') + 1, Text.IndexOf(')') - Text.IndexOf('(') - 1).ToUpper();
        }

        public string HostAddress
        {
            get { return "(" + Host + ")"; }
        }
    }

    public class Device
    {
        public string Name;
        public Address Address;
        internal int Port;
    }

    public class RemoteDevice : Device
    {
        public RemoteService[] Services = new RemoteService[0];

        public void DiscoverServices(ServiceType Type)
        {
            Services = new RemoteService[] { new RemoteService(Port) };
        }
    }

    public class RemoteService
    {
        int Port;
        ServiceStream TheStream;

        internal RemoteService(int tPort)
        {
            Port = tPort;
        }

        public Stream Stream
        {
            get
            {
                if (TheStream == null)
                {
                    TheStream = new ServiceStream(new TcpClient("127.0.0.1", Port));
                }
                return TheStream;
            }
        }
    }

    public class Network
    {
        public Version StackVersion
        {
            get { return typeof(Network).Assembly.GetName().Version; }
        }

        public Device[] DiscoverDevices()
        {
            List<Device> Found = new List<Device>();
            string List = Environment.GetEnvironmentVariable("BLUETOOLS_DEVICES") ?? "";
            foreach (string Entry in List.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // name=address@port
                string[] NameRest = Entry.Split('=');
                string[] AddressPort = NameRest[1].Split('@');
                RemoteDevice Dev = new RemoteDevice();
                Dev.Name = NameRest[0];
                Dev.Address = new Address("(" + AddressPort[0] + ")");
                Dev.Port = Int32.Parse(AddressPort[1]);
                Found.Add(Dev);
            }
            return Found.ToArray();
        }

        /// <summary>
        /// The Pin argument is ignored here and any listed device connects without pairing, while
        /// the real library uses the PIN to pair with the remote device.
        /// </summary>
        public RemoteDevice ConnectDevice(Address tAddress, string Pin)
        {
            foreach (Device Dev in DiscoverDevices())
            {
                if (Dev.Address.HostAddress == tAddress.HostAddress)
                {
                    return (RemoteDevice)Dev;
                }
            }
            throw new IOException("Device " + tAddress.HostAddress + " not in range");
        }
    }

    /// <summary>
    /// The result of a BeginRead; AsyncState is what the caller handed in (the stream).
    /// </summary>
    public class BlueToolsAsyncResult : IAsyncResult
    {
        internal IAsyncResult Inner;
        internal object State;

        public object AsyncState { get { return State; } }
        public WaitHandle AsyncWaitHandle { get { return Inner.AsyncWaitHandle; } }
        public bool CompletedSynchronously { get { return false; } }
        public bool IsCompleted { get { return Inner.IsCompleted; } }
    }

    /// <summary>
    /// The RFCOMM stream, carried over the TCP connection.
    /// </summary>
    public class ServiceStream : Stream
    {
        TcpClient Client;
        NetworkStream Inner;
        bool Open = true;

        internal ServiceStream(TcpClient tClient)
        {
            Client = tClient;
            Inner = tClient.GetStream();
        }

        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            CheckOpen();
            BlueToolsAsyncResult Result = new BlueToolsAsyncResult();
            Result.State = state;
            lock (Result)
            {
                Result.Inner = Inner.BeginRead(buffer, offset, count, delegate(IAsyncResult r)
                {
                    // The inner result is set before the caller's callback sees this one.
                    lock (Result)
                    {
                        Result.Inner = r;
                    }
                    callback(Result);
                }, null);
            }
            return Result;
        }

        public override int EndRead(IAsyncResult asyncResult)
        {
            CheckOpen();
            try
            {
                return Inner.EndRead(((BlueToolsAsyncResult)asyncResult).Inner);
            }
            catch (Exception)
            {
                CheckOpen();
                throw;
            }
        }

        void CheckOpen()
        {
            if (!Open)
            {
                throw new ObjectDisposedException("ServiceStream", "Stream not open");
            }
        }

        public override void Close()
        {
            Open = false;
            Client.Close();
            base.Close();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            CheckOpen();
            Inner.Write(buffer, offset, count);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            CheckOpen();
            return Inner.Read(buffer, offset, count);
        }

        public override bool CanRead { get { return Open; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return Open; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
    }
}
