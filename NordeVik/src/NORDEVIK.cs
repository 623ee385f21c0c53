/*
 * Connects to chargers over Bluetooth RFCOMM through the Franson BlueTools library. It also finds
 * nearby chargers by name prefix and holds the key-value settings for channels and chargers. A
 * static flag makes one shared BlueTools manager set up once and disposed once, whatever the
 * number of channel instances. OpenChannel_LL must run before ConnectCharger_LL or
 * DiscoverChargers_LL, because it sets the network both of them use. After connecting, an
 * asynchronous read loop copies incoming bytes into the inherited ReadQueue, while StreamWrite
 * sends bytes on the same stream.
 */
using System;
using System.Collections.Specialized;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.IO.Ports;

using Franson.BlueTools;
using System.Windows.Forms;

using Dbg_Print;

namespace NordeVik
{
    /// <summary>
    /// Holds discovery results as three parallel arrays, where index i in each array describes the
    /// same device.
    /// </summary>
    public class DiscoveryObject
    {
        public bool HasHumanNames;
        public string[] NameAndAddresses;
        public string[] Names;
        public string[] Addresses;


        /// <summary>
        /// Sizes all three arrays to NumDevices, so zero devices gives empty arrays, not null ones.
        /// </summary>
        public DiscoveryObject(int NumDevices)
        {
            NameAndAddresses = new string[NumDevices];
            Names = new string[NumDevices];
            Addresses = new string[NumDevices];
        }
    }

    public class NordeVikFirmwareBuffer
    {
        public int ProgLen;
        public UInt16 ProgChecksum;
        public int FileFormatVersion;
        public string TIProgramVersionStr;
        public string TIProgramCompileDate;
        public CommBuffer Code;
    }

    public class NordeVikLogEventArgs : System.EventArgs
    {
        private string msg;
        private int idleCount;
        private bool idleType;

        public NordeVikLogEventArgs(string tMsg, int tIdleCount, bool tIdleType)
        {
            msg = tMsg;
            idleCount = tIdleCount;
            idleType = tIdleType;
        }

        public string Msg
        {
            get
            {
                return msg;
            }
        }

        public int IdleCount
        {
            get
            {
                return idleCount;
            }
        }

        public bool IdleType
        {
            get
            {
                return idleType;
            }
        }
    }

    public class NordeVikChannelFranson : NordeVikChannelBase
    {
        /// <summary>
        /// Static, so it is shared by every instance; it records whether the manager is initialized
        /// and ready for disposal.
        /// </summary>
        static bool m_MgrIntitialized;
        private Franson.BlueTools.Manager manager;
        private Franson.BlueTools.Network m_network;
        private Franson.BlueTools.RemoteService currentService;
        private System.IO.Stream currentStream;
        private string BT_Address = "";

        public NordeVikChannelFranson(ChannelConfig tChannelConfig)
        {
            m_CanDiscover = true;
        }

        /// <summary>
        /// Disposes the shared manager at most once per initialization. Clearing the flag lets a
        /// later OpenChannel_LL set everything up again.
        /// </summary>
        private static void AppExit_LL()
        {
            if (m_MgrIntitialized)
            {
                Manager.GetManager().Dispose();
                m_MgrIntitialized = false;
            }
        }

        /// <summary>
        /// Console hosts call this cleanup directly, while WinForms hosts reach the same path
        /// through the ApplicationExit handler that OpenChannel_LL registers.
        /// </summary>
        public override void ConsoleExitingCleanup()
        {
            AppExit_LL();
        }

        private static void AppExit(object sender, System.EventArgs evArgs)
        {
            AppExit_LL();
        }


        public static void IntializeChargerConfig(ChargerConfig tConfig)
        {
            // OrderedDictionary.Add throws if the key is already present, so this should run only
            // on a config that does not yet have the address key.
            tConfig.Params.Add("Bluetooth Address", "00:A0:96:00:00:00");
        }


        /// <summary>
        /// Checks only the Bluetooth address. On failure, FirstBadKey names that key so the caller
        /// can report it; on success it is left empty.
        /// </summary>
        public static bool VerifyChargerConfig_LL(ChargerConfig tConfig, out string FirstBadKey)
        {
            bool retStatus;
            FirstBadKey = "";
            retStatus = String_Utilities.StringUtilities.LegalBTAddress(AddressOnly((string)tConfig.Params["Bluetooth Address"]));
            if (!retStatus)
            {
                FirstBadKey = "Bluetooth Address";
            }
            return retStatus;
        }

        public override void OpenChannel_LL()
        {
            manager = Manager.GetManager();
            // The exit handler is attached only on the first open, so it cannot be registered
            // twice and run twice.
            if (!m_MgrIntitialized)
            {
                Application.ApplicationExit += new System.EventHandler(AppExit);

                Franson.BlueTools.License lic = new License();
                lic.LicenseKey = "YOUR-BLUETOOLS-LICENSE-KEY";

                manager.Parent = null;
                m_MgrIntitialized = true;
            }
            // Only the first network the manager reports is used.
            m_network = manager.Networks[0];
            string StackName = "";
            // For any other stack, StackName stays empty and only the version is logged.
            switch (Manager.StackID)
            {
                case StackID.WidComm:
                    StackName = "WidComm Bluetooth Stack";
                    break;
                case StackID.Microsoft:
                    StackName = "Microsoft Bluetooth Stack";
                    break;
            }
            System.Version libVersion = m_network.StackVersion;
            // The log line is the stack name followed by its version, for example "Microsoft
            // Bluetooth Stack" plus the version text.
            StackName = StackName + " " + libVersion.ToString();
            DbgPrint.Msg(StackName);
        }

        public override void CloseChannel_LL()
        {
        }
        public override void ConnectCharger_LL(ChargerConfig tCharger)
        {
            BT_Address = AddressOnly((string)tCharger.Params["Bluetooth Address"]);
            DbgPrint.Msg("Address: " + BT_Address);
            // The stored address is wrapped in parentheses and given a suffix to form the
            // BlueTools address.
            Franson.BlueTools.Address address = new Address("(" + BT_Address + "):01");
            Franson.BlueTools.RemoteDevice device = m_network.ConnectDevice(address, "");
            device.DiscoverServices(Franson.BlueTools.ServiceType.RFCOMM);
            // Takes the first RFCOMM service the device reports. currentStream must be set here,
            // because StreamWrite and DisconnectCharger_LL depend on it.
            currentService = (Franson.BlueTools.RemoteService)device.Services[0];
            currentStream = currentService.Stream;
            Thread.Sleep(1000);
            // Starts the read loop. Each completed read re-arms itself in StreamReadCallback,
            // passing the stream as the async state.
            currentStream.BeginRead(m_buffer, 0, m_buffer.Length, new AsyncCallback(StreamReadCallback), currentStream);
        }

        public override void DisconnectCharger_LL()
        {
            // The null check makes repeated disconnects harmless, and clearing the field marks the
            // channel as not connected.
            if (currentStream != null)
            {
                currentStream.Close();
                currentStream = null;
            }
        }

        public override void DiscoverChargers_LL()
        {
            //Collect all names and addresses found
            ArrayList AWCharger_Addresses =
                new ArrayList(4);
            ArrayList AWCharger_DeviceNames =
                new ArrayList(4);

            // Results are collected in two lists that grow together, so index i in one matches
            // index i in the other.
            DiscoveryObject decoveredObj = null;

            foreach (Device device in m_network.DiscoverDevices())
            {
                string addressString = device.Address.HostAddress.ToString();
                // Removes the surrounding parentheses from the host address, so "(X)" becomes "X".
                addressString = addressString.TrimStart('(');
                addressString = addressString.TrimEnd(')');
                // Only devices whose names start with one of the two prefixes count as chargers;
                // all others are ignored.
                if (device.Name.StartsWith("VELVEREN") || device.Name.StartsWith("PWG"))
                {
                    AWCharger_Addresses.Add(addressString);
                    AWCharger_DeviceNames.Add(device.Name);
                }
            }
            // If no device matched, the event still fires, carrying zero-length arrays.
            decoveredObj = new DiscoveryObject(AWCharger_Addresses.Count);
            decoveredObj.HasHumanNames = true;
            for (int i = 0; i < AWCharger_Addresses.Count; i++)
            {
                decoveredObj.Addresses[i] = (string)AWCharger_Addresses[i];
                decoveredObj.Names[i] = (string)AWCharger_DeviceNames[i];
                // Forms a display string such as "Name(Address)".
                decoveredObj.NameAndAddresses[i] = decoveredObj.Names[i] + "(" + decoveredObj.Addresses[i] + ")";
            }
            RaiseDiscoveryEvent(decoveredObj);
        }

        protected override void StreamReadCallback(IAsyncResult result)
        {
                ServiceStream stream =
                (ServiceStream)((BlueToolsAsyncResult)result).AsyncState;

            try
            {
                int bytesRead = stream.EndRead(result);
                // Takes the lock once for each byte, so a reader draining ReadQueue on another
                // thread sees whole bytes in arrival order.
                for (int i = 0; i < bytesRead; i++)
                {
                    lock (ReadQueue)
                    {
                        ReadQueue.Enqueue(m_buffer[i]);
                    }
                }
                // A new read is issued after every completion, even one that returned zero bytes.
                stream.BeginRead(m_buffer, 0, m_buffer.Length, new AsyncCallback(StreamReadCallback), stream);
            }
            catch (ObjectDisposedException ex)
            {
                // Only an ObjectDisposedException whose message contains "Stream not open" is
                // swallowed, which ends the loop quietly. Any other disposal error is rethrown.
                if (!ex.Message.Contains("Stream not open"))
                {
                    throw;
                }
            }
        }

        protected override void StreamWrite(Byte[] buffer, int offset, int count)
        {
            // Uses the stream opened in ConnectCharger_LL.
            currentStream.Write(buffer, offset, count);
        }
    }

    [Serializable]
    public class BaseConfig
    {
        /// <summary>
        /// OrderedDictionary keeps insertion order, so ToString lists settings in the order they
        /// were added.
        /// </summary>
        public OrderedDictionary Params = new OrderedDictionary();

        public bool EditParm(string tKey, string  tValue)
        {
            return EditParm(tKey, tValue, true);
        }

        /// <summary>
        /// Updates the value only when the key already exists and never adds a new one; it returns
        /// false otherwise.
        /// </summary>
        public bool EditParmIfFound(string tKey, string tValue)
        {
            return EditParm(tKey, tValue, false);
        }

        public bool EditParm(string tKey, string  tValue, bool AddIfNotFound)
        {
            bool retVal = false;

            // The result is true whenever the value was written. If the key is new and
            // AddIfNotFound is true, the entry is appended at the end.
            if (Params.Contains(tKey) | AddIfNotFound)
            {
                Params[tKey] = tValue;
                retVal = true;
            }

            return retVal;
        }

        public int ParamCount()
        {
            return Params.Count;
        }

        public override string ToString()
        {
            string retString = "";

            foreach(DictionaryEntry aEntry in Params)
            {
                retString = retString + aEntry.Key + " - " +  
                    aEntry.Value + ", ";
            }
            // Removes the trailing ", " after the last pair, so {A:1, B:2} gives "A - 1, B - 2"
            // and an empty dictionary gives "". Trailing spaces or commas at the end of the last
            // value are removed as well.
            retString = retString.TrimEnd(new char[] {' ', ','});
            return retString;
        }

    }

    [Serializable]
    public class ChannelConfig : BaseConfig
    {
        public string Type;
    }

    [Serializable]
    public class ChargerConfig : BaseConfig
    {
    }
}
