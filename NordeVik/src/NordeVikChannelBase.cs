/*
 * Drives a request and reply link to a device over a transport supplied by subclasses, with a
 * worker thread carrying the traffic for queued operations. Callers queue one operation at a time
 * with NewOperation, which stores the name, mode and argument under locker and pulses the worker.
 * ThreadMain runs it through DoActualWork, which frames requests with SendRequest and reads
 * replies with RecvResponse, while WaitForDone polls until the mode is Done again.
 * StreamReadCallback fills ReadQueue, and the ReadXBytes and ReadUntil loops move bytes from it
 * into RecvBuff. Results, state changes and progress leave as events, on a form's thread when
 * SetForm gave one.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Dbg_Print;
using String_Utilities;
using System.Collections.Generic;

namespace NordeVik
{

    /// <summary>
    /// Subclasses supply the transport by overriding StreamWrite and the _LL hooks, whose base
    /// versions do nothing, so an instance of this class itself sends nothing; framing, the worker
    /// thread and reply decoding all live here.
    /// </summary>
    public class NordeVikChannelBase
    {
        /// <summary>
        /// Handlers run on the worker thread, or on the form's thread through Invoke once SetForm
        /// has been given a form; CancelAllEvents clears all eight of these.
        /// </summary>
        public event NordeVikLogEventHandler m_LogEvent;
        public event NordeVikChargerResponseObject m_ChargerResponseObjectEvent;
        public event NordeVikRawResponseBuffer m_RawResponseBufferEvent;
        public event NordeVikProgressHandler m_ProgressEvent;
        public event NordeVikDiscoveryHandler m_DiscoveryEvent;
        public event NordeVikOperationStatus m_OperationStatus;
        public event NordeVikConnectionStatus m_ConnectionStatus;
        public event NordeVikResonseStatus m_ResponseStatusEvent;
        const int SEND_BUFF_SIZE = 2048;
        /// <summary>
        /// Capacity of RecvBuff; RecvResponse and RecvDataDump both clear it before reading, so it
        /// holds one reply at a time.
        /// </summary>
        const int RECV_BUFF_SIZE = 481280;
        /// <summary>
        /// Backing fields for the m_ConnectionState and m_ResponseStatus properties; writing a
        /// field directly skips the change event that the property setter raises.
        /// </summary>
        ConnectionState p_ConnectionState;
        ResponseStatus p_ResponseStatus;
        public DeviceTypes m_DeviceType = DeviceTypes.Charger;
        public OperationMode m_OperationMode = OperationMode.Working;
        /// <summary>
        /// Nonzero while a raw exchange is pending: the NewOperation overload that takes a message
        /// type sets it, Send_Raw_Buffer uses it as the request type, and RecvResponse puts it back
        /// to 0 after a raw reply, a raw bad-checksum reply or a timeout, so later replies are
        /// decoded again.
        /// </summary>
        public byte m_RawMsgType;
        /// <summary>
        /// When set, every Raise method goes through Form.Invoke, which runs the handler on the
        /// form's thread and blocks the worker until the handler returns.
        /// </summary>
        Form m_CallingForm;
        protected bool m_DoDbgPrint = false;
        /// <summary>
        /// Type byte of the last reply that passed its checksum, or 0 after a timeout or checksum
        /// failure; ProcessResponseObject switches on it.
        /// </summary>
        public byte m_ResponseType;
        Thread m_Thread;
        /// <summary>
        /// Argument for the queued operation, which DoActualWork casts to the type that operation
        /// expects: SmartObject, short, ChargerConfig or CommBuffer.
        /// </summary>
        protected object m_OperationObject;
        /// <summary>
        /// Consecutive empty polls, each followed by a 10 ms sleep, before a read gives up: 1500
        /// polls mean at least about 15 seconds with no byte arriving.
        /// </summary>
        int MaxNumNoResponse = 1500;
        /// <summary>
        /// Filled by StreamReadCallback on the I/O completion thread and drained by StreamRead on
        /// the worker; Enqueue, Dequeue and Clear each lock on the queue itself.
        /// </summary>
        protected Queue<byte> ReadQueue = new Queue<byte>();
        /// <summary>
        /// Target of each BeginRead in StreamReadCallback, so one callback delivers at most 25
        /// bytes.
        /// </summary>
        protected byte[] m_buffer = new byte[25];
        /// <summary>
        /// Reused for every outgoing frame and cleared at the start of each send.
        /// </summary>
        CommBuffer SendBuff = new CommBuffer(SEND_BUFF_SIZE);
        CommBuffer RecvBuff = new CommBuffer(RECV_BUFF_SIZE);
        /// <summary>
        /// Sequence counter written into frames that carry a length field; the byte cast sends only
        /// its low 8 bits, so the value on the wire runs 0 to 255 and wraps.
        /// </summary>
        private int MsgNum;
        SmartObject m_ResponseObject;
        /// <summary>
        /// Guards m_OperationName, m_OperationMode and m_OperationObject between callers and the
        /// worker; NewOperation pulses it and ThreadMain waits on it.
        /// </summary>
        protected object locker = new object(); // used for signaling thread events
        /// <summary>
        /// Starts as Init; Start spins until ThreadMain replaces it with Idle, which is how the
        /// caller learns the worker is ready.
        /// </summary>
        public OperationName m_OperationName = OperationName.Init;
        /// <summary>
        /// Filled by SendTI_Firmware on the caller's thread and consumed by SendTI_Firmware_LL on
        /// the worker, so a file has to be loaded before Download_Charger_Firmware runs.
        /// </summary>
        protected NordeVikFirmwareBuffer m_FirmwareBuff = new NordeVikFirmwareBuffer();
        public bool m_CanDiscover;

        public NordeVikChannelBase()
        {
            // The thread is created here but only started by Start from OpenChannel. A Thread can
            // be started once, and ThreadMain returns after a Close_Channel operation, so opening
            // again after a close needs a new instance. It is a foreground thread, so the process
            // stays alive while ThreadMain loops.
            m_Thread = new Thread(ThreadMain);
        }

        public void SetForm(Form tForm)
        {
            // A form makes all events arrive on that form's thread; null returns to direct calls
            // on the worker.
            this.m_CallingForm = tForm;
        }

        /// <summary>
        /// Drops every subscriber at once; FormClosing does this first so no handler is invoked on
        /// a form that is going away.
        /// </summary>
        public void CancelAllEvents()
        {
            this.m_LogEvent = null;
            this.m_ChargerResponseObjectEvent = null;
            this.m_RawResponseBufferEvent = null;
            this.m_ProgressEvent = null;
            this.m_DiscoveryEvent = null;
            this.m_OperationStatus = null;
            this.m_ConnectionStatus = null;
            this.m_ResponseStatusEvent = null;
        }

        public virtual bool CanDiscover()
        {
            return m_CanDiscover;
        }

        #region "Channel Routines"
        /// <summary>
        /// Accepts the display names from GetAvailableChannelList, which use spaces, by turning
        /// spaces back into underscores; matching ignores case, so "bluetooth direct" gives
        /// Bluetooth_Direct. A name matching no member makes Enum.Parse throw ArgumentException,
        /// and a null name throws from Replace.
        /// </summary>
        public static ChannelTypes LookupChannelEnum(string Name)
        {
            Name = Name.Replace(' ', '_');
            return (ChannelTypes)Enum.Parse(typeof(ChannelTypes), Name, true);
        }

        /// <summary>
        /// The base version leaves the config as created; BuildChargerConfig calls this routine
        /// through each subclass name, and the class name in each call fixes at compile time which
        /// static runs.
        /// </summary>
        public static void IntializeChargerConfig(ChargerConfig tConfig)
        {
        }

        /// <summary>
        /// The base check accepts any config and reports no bad key.
        /// </summary>
        public static bool VerifyChargerConfig_LL(ChargerConfig tConfig, out string FirstBadKey)
        {
            FirstBadKey = "";
            return true;
        }

        /// <summary>
        /// Dispatches to the static check reached through the subclass name for the channel type.
        /// An unknown name already fails in LookupChannelEnum, so the default branch is reached
        /// only by a ChannelTypes value with no case here; neither exception is caught, unlike in
        /// VerifyChannelConfig.
        /// </summary>
        public static bool VerifyChargerConfig(ChannelConfig tChannel, ChargerConfig tConfig, out string FirstBadKey)
        {
            bool res = false;
            switch (LookupChannelEnum(tChannel.Type))
            {
                case ChannelTypes.Bluetooth_Direct:
                    res = NordeVikChannelFranson.VerifyChargerConfig_LL(tConfig, out FirstBadKey);
                    break;
                case ChannelTypes.Bluetooth_Gateway:
                    res = NordeVikChannelParani.VerifyChargerConfig_LL(tConfig, out FirstBadKey);
                    break;
                case ChannelTypes.Ethernet:
                    res = NordeVikChannelSilex.VerifyChargerConfig_LL(tConfig, out FirstBadKey);
                    break;
                case ChannelTypes.Serial:
                    res = NordeVikChannelSerial.VerifyChargerConfig_LL(tConfig, out FirstBadKey);
                    break;
                default:
                    throw new ArgumentException("Unknown Channel Type - " + tChannel.Type);
            }

            return res;
        }

        /// <summary>
        /// Creates an empty ChargerConfig and lets the channel-specific static initializer fill it;
        /// unknown types throw as in VerifyChargerConfig.
        /// </summary>
        public static ChargerConfig BuildChargerConfig(ChannelConfig DesiredChannel)
        {
            ChargerConfig tConfig = new ChargerConfig();
            switch (LookupChannelEnum(DesiredChannel.Type))
            {
                case ChannelTypes.Bluetooth_Direct:
                    NordeVikChannelFranson.IntializeChargerConfig(tConfig);
                    break;
                case ChannelTypes.Bluetooth_Gateway:
                    NordeVikChannelParani.IntializeChargerConfig(tConfig);
                    break;
                case ChannelTypes.Ethernet:
                    NordeVikChannelSilex.IntializeChargerConfig(tConfig);
                    break;
                case ChannelTypes.Serial:
                    NordeVikChannelSerial.IntializeChargerConfig(tConfig);
                    break;
                default:
                    throw new ArgumentException("Unknown Channel Type - " + DesiredChannel.Type);
            }
            return tConfig;
        }

        public static void IntializeChannelConfig(ChannelConfig tConfig)
        {
        }

        /// <summary>
        /// The base check accepts any channel config and reports no bad key.
        /// </summary>
        public static bool VerifyChannelConfig_LL(ChannelConfig tConfig, out string FirstBadKey)
        {
            FirstBadKey = "";
            return true;
        }

        /// <summary>
        /// Any exception, an unknown channel name or a null config included, becomes a false result
        /// with FirstBadKey set to "Unknown", so a bad type name returns false rather than
        /// throwing.
        /// </summary>
        public static bool VerifyChannelConfig(ChannelConfig tConfig, out string FirstBadKey)
        {
            bool res = false;
            try
            {
                switch (LookupChannelEnum(tConfig.Type))
                {
                    case ChannelTypes.Bluetooth_Direct:
                        res = NordeVikChannelBase.VerifyChannelConfig_LL(tConfig, out FirstBadKey);
                        break;
                    case ChannelTypes.Bluetooth_Gateway:
                        res = NordeVikChannelParani.VerifyChannelConfig_LL(tConfig, out FirstBadKey);
                        break;
                    case ChannelTypes.Ethernet:
                        res = NordeVikChannelBase.VerifyChannelConfig_LL(tConfig, out FirstBadKey);
                        break;
                    case ChannelTypes.Serial:
                        res = NordeVikChannelBase.VerifyChannelConfig_LL(tConfig, out FirstBadKey);
                        break;
                    default:
                        throw new ArgumentException("Unknown Channel Type - " + tConfig.Type);
                }
            }
            catch (Exception)
            {
                FirstBadKey = "Unknown";
                res = false;
            }

            return res;
        }

        /// <summary>
        /// Returns the text between the first "(" and the first ")", so "Charger (1234)" gives
        /// "1234" and "()" gives an empty string; text without both brackets comes back unchanged.
        /// When the first ")" precedes the first "(", as in "a)b(", the computed length is negative
        /// and Substring throws ArgumentOutOfRangeException.
        /// </summary>
        public static string AddressOnly(string UIAddress)
        {
            string res = UIAddress;
            if (UIAddress.Contains("(") && UIAddress.Contains(")"))
            {
                int pFirst;
                int pSecond;
                pFirst = UIAddress.IndexOf('('); // find the "(" within UIAddress
                pSecond = UIAddress.IndexOf(')'); // find the ")" within UIAddress
                res = UIAddress.Substring(pFirst + 1, pSecond - pFirst - 1);
            }
            return res;
        }

        /// <summary>
        /// The name is looked up before the config is filled, so an unknown name throws before
        /// anything is built; Type keeps the caller's spelling, spaces included, and later lookups
        /// convert it again.
        /// </summary>
        public static ChannelConfig BuildChannelConfig(string DesiredChannelType)
        {
            ChannelConfig tConfig = new ChannelConfig();
            ChannelTypes DesiredChannelId = LookupChannelEnum(DesiredChannelType);

            
            tConfig.Type = DesiredChannelType;
            switch (DesiredChannelId)
            {
                case ChannelTypes.Bluetooth_Direct:
                    NordeVikChannelBase.IntializeChannelConfig(tConfig);
                    break;
                case ChannelTypes.Bluetooth_Gateway:
                    NordeVikChannelParani.IntializeChannelConfig(tConfig);
                    break;
                case ChannelTypes.Ethernet:
                    NordeVikChannelBase.IntializeChannelConfig(tConfig);
                    break;
                case ChannelTypes.Serial:
                    NordeVikChannelBase.IntializeChannelConfig(tConfig);
                    break;
                default:
                    throw new ArgumentException("Unknown Channel Type - " + DesiredChannelType);
            }

            return tConfig;
        }
        #endregion

        /// <summary>
        /// Factory returning the transport subclass for the configured type; the returned channel's
        /// worker thread is not running until OpenChannel is called.
        /// </summary>
        public static NordeVikChannelBase InitChannel(ChannelConfig tChannelConfig)
        {
            NordeVikChannelBase tChannelBase;
            switch (LookupChannelEnum(tChannelConfig.Type))
            {
                case ChannelTypes.Bluetooth_Direct:
                    tChannelBase = new NordeVikChannelFranson(tChannelConfig);
                    break;
                case ChannelTypes.Bluetooth_Gateway:
                    tChannelBase = new NordeVikChannelParani(tChannelConfig);
                    break;
                case ChannelTypes.Ethernet:
                    tChannelBase = new NordeVikChannelSilex(tChannelConfig);
                    break;
                case ChannelTypes.Serial:
                    tChannelBase = new NordeVikChannelSerial(tChannelConfig);
                    break;
                default:
                    throw new ArgumentException("Unknown Channel Type - " + tChannelConfig.Type);
            }

            return tChannelBase;
        }

        /// <summary>
        /// Starts the worker, waits in Start until it is idle, then queues Open_Channel and returns
        /// before the open completes; callers learn the result through WaitForDone,
        /// m_ConnectionState or the ConnectionStatus event.
        /// </summary>
        public void OpenChannel()
        {
            if (this.m_ConnectionState == ConnectionState.No_Connection)
            {
                this.Start();
                NewOperation(OperationName.Open_Channel);
            }
            else
            {
                throw new SystemException("Channel Already Open");
            }
        }

        /// <summary>
        /// Accepted only from Channel_Connected; with a charger still attached, DisconnectCharger
        /// has to run and finish first, as FormClosing does.
        /// </summary>
        public void CloseChannel()
        {
            if (m_ConnectionState == ConnectionState.Channel_Connected)
            {
                NewOperation(OperationName.Close_Channel);
            }
            else if (m_ConnectionState == ConnectionState.No_Connection)
            {
                throw new SystemException("Channel Already Closed");
            }
            else
            {
                throw new SystemException("Charger Still Connected");
            }
        }

        /// <summary>
        /// Base version does nothing.
        /// </summary>
        public virtual void ConsoleExitingCleanup()
        {
        }

        #region "Static Functions"

        /// <summary>
        /// Bit mask of AuthorizedChannelTypes flags tested one by one in GetAvailableChannelList;
        /// as initialized only the Bluetooth_Direct bit is set.
        /// </summary>
        public static int m_AuthorizedChannelTypes = (int)AuthorizedChannelTypes.Bluetooth_Direct;
        /// <summary>
        /// Returns the first authorized name in the fixed order Bluetooth Direct, Bluetooth
        /// Gateway, Ethernet, Serial.
        /// </summary>
        public static string GetDefaultChannel()
        {
            string[] AvailableChannels = GetAvailableChannelList();
            return AvailableChannels[0];
        }

        /// <summary>
        /// Builds a comma-joined string of the authorized enum names, trims the trailing comma and
        /// splits it again, then turns underscores into spaces. With the Bluetooth_Direct and
        /// Serial bits set the result is "Bluetooth Direct" and "Serial". With no bit set the
        /// string is empty and Split returns one empty entry rather than an empty array.
        /// </summary>
        public static string[] GetAvailableChannelList()
        {
            string[] ChannelNames;
            string ReturnString;

            ReturnString = "";
            if ((m_AuthorizedChannelTypes & (int)AuthorizedChannelTypes.Bluetooth_Direct) != 0)
                ReturnString += Enum.GetName(typeof(ChannelTypes), ChannelTypes.Bluetooth_Direct) + ",";
            if ((m_AuthorizedChannelTypes & (int)AuthorizedChannelTypes.Bluetooth_Gateway) != 0)
                ReturnString += Enum.GetName(typeof(ChannelTypes), ChannelTypes.Bluetooth_Gateway) + ",";
            if ((m_AuthorizedChannelTypes & (int)AuthorizedChannelTypes.Ethernet) != 0)
                ReturnString += Enum.GetName(typeof(ChannelTypes), ChannelTypes.Ethernet) + ",";
            if ((m_AuthorizedChannelTypes & (int)AuthorizedChannelTypes.Serial) != 0)
                ReturnString += Enum.GetName(typeof(ChannelTypes), ChannelTypes.Serial) + ",";
            ReturnString = ReturnString.TrimEnd(new char[] { ',' });

            ChannelNames = ReturnString.Split(',');
            // replace underscore with space
            for (int i = 0; i < ChannelNames.Length; i++)
            {
                ChannelNames[i] = ChannelNames[i].Replace('_', ' ');
            }

            return ChannelNames;
        }

        /// <summary>
        /// Joins the names with ", " and trims trailing spaces and commas, so the Bluetooth_Direct
        /// and Serial mask gives "Bluetooth Direct, Serial".
        /// </summary>
        public static string GetAvailableChannelListStr()
        {
            string res;
            string[] ansList;
            res = "";
            ansList = GetAvailableChannelList();
            foreach (string s in ansList)
            {
                res += s + ", ";
            }
            res = res.TrimEnd(new char[] { ' ', ',' });

            return res;
        }

        /// <summary>
        /// Run on the worker for the Discover operation; the base version finds nothing.
        /// </summary>
        public virtual void DiscoverChargers_LL()
        {
        }


        /// <summary>
        /// Run on the worker by Connect_Charger; an exception thrown here leaves the state at
        /// Channel_Connected and sets the response status to TimedOut.
        /// </summary>
        public virtual void ConnectCharger_LL(ChargerConfig tCharger)
        {
        }

        /// <summary>
        /// Called on the worker for Disconnect_Charger and after Reboot and firmware download; in
        /// each case DoActualWork sets the state back to Channel_Connected afterwards.
        /// </summary>
        public virtual void DisconnectCharger_LL()
        {
        }
        #endregion "Static Functions"

        /// <summary>
        /// Requires an open channel with no charger attached; the config travels to the worker as
        /// the operation object, and the state becomes Charger_Connected only after the connect
        /// hook succeeds there.
        /// </summary>
        public void ConnectCharger(ChargerConfig tCharger)
        {
            if (m_ConnectionState == ConnectionState.Channel_Connected)
            {
                string MissingKey;
                VerifyChargerConfig_LL(tCharger, out MissingKey);
                NewOperation(OperationName.Connect_Charger, tCharger);
            }
            else if (m_ConnectionState == ConnectionState.No_Connection)
            {
                throw new SystemException("Channel Closed");
            }
            else
            {
                throw new SystemException("Charger Already Connected");
            }
        }

        /// <summary>
        /// Requires Charger_Connected; the state returns to Channel_Connected on the worker once
        /// the disconnect hook has run.
        /// </summary>
        public void DisconnectCharger()
        {
            if (m_ConnectionState == ConnectionState.Charger_Connected)
            {
                NewOperation(OperationName.Disconnect_Charger);
            }
            else if (m_ConnectionState == ConnectionState.No_Connection)
            {
                throw new SystemException("Channel Closed");
            }
            else
            {
                throw new SystemException("Charger Not Connected");
            }
        }

        #region RAISE_EVENTS

        /// <summary>
        /// Every call site passes 1 and true for the idle count and type; NewOperation also sends
        /// the text "HIDE" through here at the start of every operation.
        /// </summary>
        protected virtual void RaiseLogEvent(string tMsg, int tIdleCount, bool tIdleType)
        {
            if (m_LogEvent != null)
            {
                NordeVikLogEventArgs tArgs = new NordeVikLogEventArgs(tMsg, tIdleCount, tIdleType);
                if (m_CallingForm != null)
                {
                    m_CallingForm.Invoke(m_LogEvent, new Object[] { this, tArgs });
                }
                else
                {
                    m_LogEvent(this, tArgs);
                }
            }
        }

        /// <summary>
        /// Passes the object ProcessResponseObject just filled together with the current operation
        /// name, so handlers can tell which request the reply belongs to.
        /// </summary>
        protected virtual void RaiseChargerResponseObjectEvent()
        {
            if (m_ChargerResponseObjectEvent != null)
            {
                if (m_CallingForm != null)
                {
                    m_CallingForm.Invoke(m_ChargerResponseObjectEvent, new Object[] { this, m_ResponseObject, m_OperationName });
                }
                else
                {
                    m_ChargerResponseObjectEvent(this, m_ResponseObject, m_OperationName);
                }
            }
        }

        /// <summary>
        /// Used for raw requests, debug messages and, in raw mode, bad-checksum replies; the status
        /// argument is the m_ResponseStatus that RecvResponse set just before.
        /// </summary>
        protected virtual void RaiseRawResponseBufferEvent(byte MessageType, CommBuffer MessageBuffer)
        {
            if (m_RawResponseBufferEvent != null)
            {
                if (m_CallingForm != null)
                {
                    m_CallingForm.Invoke(m_RawResponseBufferEvent, new Object[] { this, m_ResponseStatus, MessageType, MessageBuffer });
                }
                else
                {
                    m_RawResponseBufferEvent(this, m_ResponseStatus, MessageType, MessageBuffer);
                }
            }
        }

        /// <summary>
        /// Percent complete during a firmware transfer; SendTI_Firmware_LL calls it only when the
        /// whole-number value changes.
        /// </summary>
        protected virtual void RaiseProgressEvent(int Percentage)
        {
            if (m_ProgressEvent != null)
            {
                if (m_CallingForm != null)
                {
                    m_CallingForm.Invoke(m_ProgressEvent, new Object[] { this, Percentage });
                }
                else
                {
                    m_ProgressEvent(this, Percentage);
                }
            }
        }

        /// <summary>
        /// Protected and virtual so discovery code in DiscoverChargers_LL overrides can report each
        /// device found.
        /// </summary>
        protected virtual void RaiseDiscoveryEvent(DiscoveryObject tDiscoveryObject)
        {
            if (m_DiscoveryEvent != null)
            {
                if (m_CallingForm != null)
                {
                    m_CallingForm.Invoke(m_DiscoveryEvent, new Object[] { this, tDiscoveryObject });
                }
                else
                {
                    m_DiscoveryEvent(this, tDiscoveryObject);
                }
            }
        }

        /// <summary>
        /// ThreadMain reports each move to Idle with Done, to Working and back to Done through
        /// here.
        /// </summary>
        protected virtual void RaiseOperationStatus(OperationName tOperationName, OperationMode tOperationMode)
        {
            if (m_OperationStatus != null)
            {
                if (m_CallingForm != null)
                {
                    m_CallingForm.Invoke(m_OperationStatus, new Object[] { this, tOperationName, tOperationMode });
                }
                else
                {
                    m_OperationStatus(this, tOperationName, tOperationMode);
                }
            }
        }

        /// <summary>
        /// Fired by every write of m_ConnectionState, even when the value does not change.
        /// </summary>
        protected virtual void RaiseConnectionStatus(ConnectionState tConnectionState)
        {
            if (m_ConnectionStatus != null)
            {
                if (m_CallingForm != null)
                {
                    m_CallingForm.Invoke(m_ConnectionStatus, new Object[] { this, tConnectionState });
                }
                else
                {
                    m_ConnectionStatus(this, tConnectionState);
                }
            }
        }

        /// <summary>
        /// Fired by every write of m_ResponseStatus; each framed SendRequest starts with Waiting,
        /// and RecvResponse ends with Ok, BadChecksum or TimedOut.
        /// </summary>
        protected virtual void RaiseResponseStatus(ResponseStatus tResponseStatus)
        {
            if (m_ResponseStatusEvent != null)
            {
                if (m_CallingForm != null)
                {
                    m_CallingForm.Invoke(m_ResponseStatusEvent, new Object[] { this, tResponseStatus });
                }
                else
                {
                    m_ResponseStatusEvent(this, tResponseStatus);
                }
            }
        }
        #endregion RAISE_EVENTS

        #region LOW_LEVEL
        /// <summary>
        /// Open_Channel on the worker calls this; throwing is how a subclass reports failure, which
        /// leaves the state No_Connection and logs the message.
        /// </summary>
        public virtual void OpenChannel_LL()
        {
        }

        /// <summary>
        /// An exception here skips the No_Connection state change and is logged by DoActualWork's
        /// outer catch; ThreadMain still ends its loop after this operation.
        /// </summary>
        public virtual void CloseChannel_LL()
        {
        }

        public void SetDoDbgPrint(bool NewState)
        {
            this.m_DoDbgPrint = NewState;
        }

        /// <summary>
        /// The setter runs on the worker during requests, so ResponseStatus handlers fire in the
        /// middle of an operation.
        /// </summary>
        public ResponseStatus m_ResponseStatus
        {
            get
            {
                return p_ResponseStatus;
            }
            set
            {
                p_ResponseStatus = value;
                RaiseResponseStatus(p_ResponseStatus);
            }
        }

        /// <summary>
        /// Written only on the worker by DoActualWork; the public methods read it to check the
        /// state before queuing, so a check made right after queuing sees the old state until the
        /// worker finishes. OpenChannel followed at once by ConnectCharger therefore throws
        /// "Channel Closed" unless WaitForDone runs in between.
        /// </summary>
        public ConnectionState m_ConnectionState
        {
            get
            {
                return p_ConnectionState;
            }
            set
            {
                p_ConnectionState = value;
                RaiseConnectionStatus(p_ConnectionState);
            }
        }

        /// <summary>
        /// Runs one operation on the worker thread. Most cases send one request and read one reply,
        /// which reaches callers through events. Failures inside the cases land in the outer catch
        /// and are logged as "Error" text rather than thrown, so callers learn of them from
        /// m_ResponseStatus, the connection state or the log.
        /// </summary>
        public virtual void DoActualWork(OperationName tOperationName)
        {
            try
            {
                switch (tOperationName)
                {
                    case OperationName.Get_Setup_Data:
                        SendRequest((byte)MessageType.GetSetupData);
                        RecvResponse();
                        break;
                    case OperationName.Set_Setup_Data:
                        // Set_Setup_Data, Set_Hw_Config and Get_Records expect a SmartObject
                        // argument; null goes through as an empty payload with length 0.
                        SendRequest((byte)MessageType.SetSetupData, (SmartObject)m_OperationObject, true);
                        RecvResponse();
                        // The worker stays busy two seconds after the reply, so WaitForDone
                        // returns only after this pause.
                        System.Threading.Thread.Sleep(2000);
                        break;
                    case OperationName.Get_Hw_Config:
                        SendRequest((byte)MessageType.GetHwConfig);
                        RecvResponse();
                        break;
                    case OperationName.Set_Hw_Config:
                        SendRequest((byte)MessageType.SetHwConfig, (SmartObject)m_OperationObject, true);
                        RecvResponse();
                        System.Threading.Thread.Sleep(2000);
                        break;
                    case OperationName.Get_Info:
                        SendRequest((byte)MessageType.GetProgInfo);
                        RecvResponse();
                        break;
                    case OperationName.Get_Record_Header:
                        SendRequest((byte)MessageType.GetChargeRecordHeader);
                        RecvResponse();
                        break;
                    case OperationName.Get_Records:
                        SendRequest((byte)MessageType.GetChargeRecords, (SmartObject)m_OperationObject, true);
                        RecvResponse();
                        break;
                    case OperationName.Reboot:
                        // After the reply the charger link is dropped and the state returns to
                        // Channel_Connected, so ConnectCharger is accepted again.
                        SendRequest((byte)MessageType.GoldRebootSystem);
                        RecvResponse();
                        DisconnectCharger_LL();
                        m_ConnectionState = ConnectionState.Channel_Connected;
                        break;
                    case OperationName.Delete_Charge_Records:
                        SendRequest((byte)MessageType.GoldDeleteChargeRecords);
                        RecvResponse();
                        break;
                    case OperationName.Add_Test_Charge_Records:
                        // The argument must be a boxed short: unboxing an int or any other type
                        // throws InvalidCastException, which the outer catch logs.
                        SendRequest((byte)MessageType.TestChargeRecords, (short)m_OperationObject, true);
                        RecvResponse();
                        break;
                    case OperationName.Get_Time:
                        // Charger frames carry the sequence and length bytes and eMeter frames
                        // leave them out; any other device type throws and is logged.
                        if (m_DeviceType == DeviceTypes.Charger)
                        {
                            SendRequest((byte)MessageType.GetRealtimeClock, true);
                        }
                        else if (m_DeviceType == DeviceTypes.eMeter)
                        {
                            SendRequest((byte)MessageType.GetRealtimeClock, false);
                        }
                        else
                        {
                            throw new SystemException("Unknown Device Type");
                        }
                        RecvResponse();
                        break;
                    case OperationName.Set_Time:
                        if (m_DeviceType == DeviceTypes.Charger)
                        {
                            // Chargers get a different set-clock message type than eMeters, and
                            // only charger frames carry sequence and length bytes.
                            SendRequest((byte)MessageType.GoldSetRealtimeClock, (SmartObject)m_OperationObject, true);
                        }
                        else if (m_DeviceType == DeviceTypes.eMeter)
                        {
                            SendRequest((byte)MessageType.SetRealtimeClock, (SmartObject)m_OperationObject, false);
                        }
                        else
                        {
                            throw new SystemException("Unknown Device Type");
                        }
                        RecvResponse();
                        break;

                    case OperationName.Download_Charger_Firmware:
                        try
                        {
                            // Uses m_FirmwareBuff as loaded by SendTI_Firmware. Any failure,
                            // including a Nack reply or four failed attempts at one block, sets
                            // TimedOut and is logged; the disconnect below runs either way.
                            this.SendTI_Firmware_LL();
                        }
                        catch (Exception ex)
                        {
                            this.m_ResponseStatus = ResponseStatus.TimedOut;
                            RaiseLogEvent("    " + ex.Message, 1, true);
                        }
                        DisconnectCharger_LL();
                        m_ConnectionState = ConnectionState.Channel_Connected;
                        break;
                    case OperationName.Send_Raw_Buffer:
                        if (m_OperationObject != null)
                        {
                            // Without a buffer the raw type goes out with no sequence, length or
                            // payload bytes. The reply is passed on raw because m_RawMsgType is
                            // still set when RecvResponse runs.
                            SendRequest(m_RawMsgType, (CommBuffer)m_OperationObject, false);
                        }
                        else
                        {
                            SendRequest(m_RawMsgType, false);
                        }
                        RecvResponse();
                        break;
                    case OperationName.Get_Data_Dump:
                        if (m_OperationObject != null)
                        {
                            // Any non-null argument sends "z" and null sends a carriage return;
                            // both go out bare, without wrapper or checksum, and RecvDataDump
                            // reads the text reply.
                            SendString("z");
                        }
                        else
                        {
                            SendString("\r");
                        }
                        RecvDataDump();
                        break;
                    case OperationName.Send_Key:
                        SendRequest((byte)MessageType.PowerKey, (short)m_OperationObject, true);
                        RecvResponse();
                        break;
                    case OperationName.Wait_A_While:
                        // Keeps the worker busy for 15 seconds with no traffic.
                        System.Threading.Thread.Sleep(15 * 1000);
                        break;
                    case OperationName.Open_Channel:
                        try
                        {
                            this.OpenChannel_LL();
                            // Only reached when the transport opened without throwing.
                            m_ConnectionState = ConnectionState.Channel_Connected;
                        }
                        catch (Exception ex)
                        {
                            m_ConnectionState = ConnectionState.No_Connection;
                            RaiseLogEvent("    " + ex.Message, 1, true);
                        }
                        break;
                    case OperationName.Close_Channel:
                        // This is the last operation ThreadMain runs; its loop ends after it.
                        CloseChannel_LL();
                        m_ConnectionState = ConnectionState.No_Connection;
                        break;

                    case OperationName.Connect_Charger:
                        try
                        {
                            ConnectCharger_LL((ChargerConfig)m_OperationObject);

                            // A GetHwConfig request follows the connect; its reply is read only to
                            // drain start-up output, but a reply that decodes still raises the
                            // response event under the Connect_Charger name.
                            SendRequest((byte)MessageType.GetHwConfig);
                            try
                            {                            
                                 // we don't care about the response (but getting it will flush out normal start up stuff)
                                RecvResponse();
                            }
                            catch (Exception)
                            {
                                // ignore any exception
                            }
                            m_ConnectionState = ConnectionState.Charger_Connected;
                        }
                        catch (Exception ex)
                        {
                            // Only a failure of the connect hook or of writing the request reaches
                            // here; the state stays Channel_Connected.
                            this.m_ResponseStatus = ResponseStatus.TimedOut;
                            RaiseLogEvent("    " + ex.Message, 1, true);
                        }
                        break;
                    case OperationName.Disconnect_Charger:
                        DisconnectCharger_LL();
                        m_ConnectionState = ConnectionState.Channel_Connected;
                        break;
                    case OperationName.Discover:
                        DiscoverChargers_LL();
                        break;
                    case OperationName.Idle:
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                RaiseLogEvent("Error\r\n    " + ex.Message + "\r\n", 1, true);
            }
        }

        /// <summary>
        /// Writes the text with no wrapper, type byte or checksum after dropping unread input;
        /// unlike SendRequest it leaves m_ResponseStatus unchanged.
        /// </summary>
        public void SendString(string Message)
        {
            SendBuff.Clear();
            StreamReadClear();
            SendBuff.Add(Message); // add just to the end of data in buffer
            this.StreamWrite(this.SendBuff.Bytes, 0, this.SendBuff.Length);
        }

        /// <summary>
        /// Shorthand for a framed request with no payload that includes the sequence and length
        /// bytes.
        /// </summary>
        public void SendRequest(byte MessageType)
        {
            SendRequest(MessageType, (SmartObject)null, true);
        }

        public void SendRequest(byte MessageType, bool IncludeLength)
        {
            SendRequest(MessageType, (SmartObject)null, IncludeLength);
        }

        /// <summary>
        /// Wraps the value in a SmartShort so it is serialized, and byte-swapped if that type asks
        /// for it, like any other payload.
        /// </summary>
        public void SendRequest(byte MessageType, short Payload, bool IncludeLength)
        {
            SmartShort tShort = new SmartShort();
            tShort.Value = Payload;
            SendRequest(MessageType, tShort, IncludeLength);
        }

        /// <summary>
        /// Frame layout: SendWrapper byte, type byte, then, when IncludeLength is set, the sequence
        /// number and payload length, then the payload and a CRC over everything before it, low
        /// byte first. A CRC of 0x1234 goes out as 0x34 then 0x12.
        /// </summary>
        public void SendRequest(byte MessageType, SmartObject Payload, bool IncludeLength)
        {
            CommBuffer tBuff = new CommBuffer(500);
            byte MessageLenth = 0;

            m_ResponseStatus = ResponseStatus.Waiting;
            SendBuff.Clear();
            // Unread input is discarded before each send so the following RecvResponse sees only
            // bytes that arrive after this request.
            StreamReadClear();
            if (Payload != null)
            {
                Payload.ToBytes(ref tBuff);
                if (Payload.RequiresSwapEndian)
                {
                    tBuff.SwapEndian();
                }
                // The length field is one byte, so only the low 8 bits survive: a 300-byte payload
                // would be announced as 44.
                MessageLenth = (byte)tBuff.Length;
            }

            this.SendBuff.Add((byte)MessageWrapper.SendWrapper);
            this.SendBuff.Add(MessageType);
            if (IncludeLength)
            {
                this.SendBuff.Add((byte)MsgNum++);
                this.SendBuff.Add(MessageLenth);
            }

            this.SendBuff.Add(tBuff);
            ushort CalculatedChecksum = SendBuff.CalculateCRC();
            this.SendBuff.Add((byte)(CalculatedChecksum % 256));
            this.SendBuff.Add((byte)(CalculatedChecksum / 256));

            this.StreamWrite(this.SendBuff.Bytes, 0, this.SendBuff.Length);
        }

        /// <summary>
        /// Used for firmware blocks and raw buffers; the payload is appended as given, with no
        /// endian swap.
        /// </summary>
        public void SendRequest(byte MessageType, CommBuffer Payload, bool IncludeLength)
        {
            CommBuffer tBuff = new CommBuffer(500);
            byte MessageLenth = 0;

            m_ResponseStatus = ResponseStatus.Waiting;
            SendBuff.Clear();
            StreamReadClear();

            this.SendBuff.Add((byte)MessageWrapper.SendWrapper);
            this.SendBuff.Add(MessageType);
            if (IncludeLength)
            {
                this.SendBuff.Add((byte)MsgNum++);
                this.SendBuff.Add(MessageLenth);
            }

            this.SendBuff.Add(Payload);
            ushort CalculatedChecksum = SendBuff.CalculateCRC();
            this.SendBuff.Add((byte)(CalculatedChecksum % 256));
            this.SendBuff.Add((byte)(CalculatedChecksum / 256));

            this.StreamWrite(this.SendBuff.Bytes, 0, this.SendBuff.Length);
        }

        public void RecvDataDump()
        {
            bool UntilResult;
            int Count;

            this.RecvBuff.Clear();
            // Skips input until a byte of value 2 arrives and keeps only that byte, then reads
            // through the next carriage return.
            this.ReadXBytes(1, 2);
            UntilResult = this.ReadUntil(13, 1000); // wait for CR
            this.RecvBuff.GetString(1, 4);
            // The four characters GetString(31, 4) returns are parsed as the item count; non-digit
            // text makes Int32.Parse throw, which DoActualWork logs.
            Count = Int32.Parse(this.RecvBuff.GetString(31, 4));
            // Rounds up to whole groups of 250: a count of 600 gives 2 full groups plus a
            // remainder of 100, so 3 lines.
            Int32 NumLines = Count / 250;
            if ((Count - (NumLines * 250)) > 0)
            {
                NumLines++;
            }
            if (UntilResult)
            {
                int ETX_Count;
                for (int k = 1; k <= NumLines; k++)
                {
                    // Each line ends with byte 3; a line that times out does not stop the loop, so
                    // a silent device costs up to one full timeout per expected line.
                    this.ReadUntil(3, 1000); // Wait for ETX
                }
                ETX_Count = 0;
                for (int i = 0; i < this.RecvBuff.Length; i++)
                {
                    if (this.RecvBuff.Bytes[i] == 3)
                    {
                        ETX_Count++;
                    }
                }
            }
        }

        /// <summary>
        /// Reads one framed reply into RecvBuff, checks its CRC, strips the header and hands the
        /// payload on: raw and debug replies go to the raw event, all others to
        /// ProcessResponseObject. Status ends as Ok, BadChecksum or TimedOut, and exceptions from
        /// ProcessResponseObject pass up to the caller.
        /// </summary>
        public void RecvResponse()
        {
            bool ReadOkay = true;
            bool gotLength = false;

            byte MessageTypeByte = 0;
            long RemainingPacketLength = 0;

            RecvBuff.Clear();
            // Input before the first RecvWrapper byte is dropped, so stray bytes ahead of a reply
            // are skipped; this wait uses the full silence timeout.
            ReadOkay = this.ReadXBytes(1, (byte)MessageWrapper.RecvWrapper);
            if (ReadOkay)
            {
                // The next byte, whatever its value, is taken as the message type.
                ReadOkay = this.ReadXBytes(1);
            }
            if (ReadOkay)
            {
                MessageTypeByte = this.RecvBuff.GetByte(1);
                RemainingPacketLength = this.LookupRemainingPacketLength(MessageTypeByte);
            }

            // A type byte found by LookupRemainingPacketLength carries a fixed tail length; any
            // other type returns 0 and carries its own length field, read next. Settings (0xBB) has a
            // two-byte big-endian length, every other such type one byte. Either way 2 is added
            // for the trailing checksum, so a Settings packet with length bytes 0x01 0x02 reads 258 +
            // 2 = 260 more bytes.
            if (ReadOkay && (RemainingPacketLength == 0))
            {
                // we got a packet without a length - go back and add in the size
                gotLength = true;

                // read the 1 or 2 bytes in the message length (v5.2 is two bytes)
                if (MessageTypeByte == (byte)ResponseWrapper.Settings)
                {
                    // v5.2 is two bytes
                    ReadOkay = this.ReadXBytes(3);
                }
                else
                {
                    // older versions are 1 bytes
                    ReadOkay = this.ReadXBytes(2);
                }
                // break the string into 2 numbers
                if (ReadOkay)
                {
                    if (MessageTypeByte == (byte)ResponseWrapper.Settings)
                    {
                        // v5.2 is two bytes
                        RemainingPacketLength = ((this.RecvBuff.GetByte(3) * 256) + this.RecvBuff.GetByte(4)) + 2;
                    }
                    else
                    {
                        // older versions are 1 bytes
                        RemainingPacketLength = this.RecvBuff.GetByte(3) + 2;
                    }
                }
            }

            // let's read the rest of the message
            if (ReadOkay)
            {
                // Reads the tail, which ends with the two checksum bytes; a timeout leaves
                // ReadOkay false, but the checksum and header steps below still run on whatever
                // arrived.
                ReadOkay = this.ReadXBytes(RemainingPacketLength);
            }

            ushort OriginalChecksum = 0;
            // Fixed tails are at least 3 long and length-carrying tails at least 2, so this is
            // false only when the header was not read completely.
            if (RemainingPacketLength >= 2)
            {
                OriginalChecksum = this.RecvBuff.GetAndRemoveChecksum();
            }
            // The CRC covers everything left once the checksum is taken off, header bytes
            // included, matching the CRC SendRequest puts on outgoing frames.
            ushort ComputedChecksum = this.RecvBuff.CalculateCRC();

            // remove the 0xF0 & command type
            if (gotLength)
            {
                // Settings headers are five bytes (wrapper, type and the three read above), other
                // length-carrying headers four; after this RecvBuff starts at the payload.
                if (MessageTypeByte == (byte)ResponseWrapper.Settings)
                {
                    this.RecvBuff.RemoveStart(5);
                }
                else
                {
                    this.RecvBuff.RemoveStart(4);
                }
            }
            else
            {
                this.RecvBuff.RemoveStart(2); // 2 bytes for header - no length
            }

            m_ResponseType = 0x00;
            if (ReadOkay)
            {
                if (OriginalChecksum == ComputedChecksum)
                {
                    this.m_ResponseStatus = ResponseStatus.Ok;
                    m_ResponseType = MessageTypeByte;
                    // With no raw request pending, debug messages still go out raw and everything
                    // else is decoded.
                    if (this.m_RawMsgType == 0x00)
                    {
                        if (m_ResponseType == (byte)ResponseWrapper.DebugMsg)
                        {
                            RaiseRawResponseBufferEvent(MessageTypeByte, this.RecvBuff);
                        }
                        else
                        {
                            // process all incoming packets into a Response Object 
                            this.ProcessResponseObject();
                        }
                    }
                    else
                    {
                        RaiseRawResponseBufferEvent(MessageTypeByte, this.RecvBuff);
                        this.m_RawMsgType = 0x00;
                    }
                }
                else
                {
                    // In decode mode a bad checksum raises no event; callers see only the status
                    // change.
                    this.m_ResponseStatus = ResponseStatus.BadChecksum;
                    if (this.m_RawMsgType != 0)
                    {
                        RaiseRawResponseBufferEvent(MessageTypeByte, this.RecvBuff);
                        this.m_RawMsgType = 0x00;
                    }
                }
            }
            else
            {
                // Also reached when the wrapper or type byte never arrived; m_ResponseType stays 0
                // and no event is raised.
                this.m_ResponseStatus = ResponseStatus.TimedOut;
                this.m_RawMsgType = 0x00;
            }
        }

        public void CloneRecvBuffer(out CommBuffer tBuff)
        {
            tBuff = new CommBuffer(this.RecvBuff.MaxLength);
            tBuff.Add(this.RecvBuff);
        }

        /// <summary>
        /// Tail lengths, checksum included, for types with no length field; 0 tells RecvResponse to
        /// read a length field instead. An Ack reads 3 more bytes, so its whole frame is 5:
        /// wrapper, type and those 3.
        /// </summary>
        public long LookupRemainingPacketLength(byte MessageTypeByte)
        {
            long ReturnValue = 0;
            switch (MessageTypeByte)
            {
                case (byte)ResponseWrapper.Version:
                    ReturnValue = 8;
                    break;
                case (byte)ResponseWrapper.Ack:
                    ReturnValue = 3;
                    break;
                case (byte)ResponseWrapper.GetProgramInfo:
                    ReturnValue = 22;
                    break;
                case (byte)ResponseWrapper.Nack:
                    ReturnValue = 4;
                    break;
                default:
                    break;
            }

            return ReturnValue;
        }



        /// <summary>
        /// Tears down in order: events dropped first, then a connected charger disconnected and
        /// waited for, which brings the state to Channel_Connected so the second test closes the
        /// channel and waits again. With no channel open it only clears the events.
        /// </summary>
        public void FormClosing()
        {
            this.CancelAllEvents();
            if (m_ConnectionState == ConnectionState.Charger_Connected)
            {
                this.DisconnectCharger();
                this.WaitForDone();
            }
            if (m_ConnectionState == ConnectionState.Channel_Connected)
            {
                this.CloseChannel();
                this.WaitForDone();
            }
        }
        #endregion LOW_LEVEL

        /// <summary>
        /// Worker loop: announces Idle and Done, then repeatedly waits for a pending operation,
        /// marks it Working, runs it and marks it Done, until it has run Close_Channel.
        /// </summary>
        public void ThreadMain()
        {
            OperationName ThreadOp;
            lock (locker) // signal that we are in the ready state
            {
                m_OperationName = OperationName.Idle;
                m_OperationMode = OperationMode.Done;
            }
            // Raising outside the lock means a handler that calls NewOperation, or a form thread
            // inside NewOperation while Invoke waits for it, does not block on locker.
            RaiseOperationStatus(m_OperationName, m_OperationMode);
            lock (locker) // copy out operation name
            {
                ThreadOp = m_OperationName;
            }
            do // while (ThreadOp != OperationName.Close_Channel)
            {
                // A pulse sent while this thread is not waiting is lost, so the worker waits only
                // while no operation is pending; one queued before the wait is taken up at once.
                lock (locker) // wait for signaling from main thread
                {
                    while (m_OperationMode != OperationMode.Pending) Monitor.Wait(locker);
                    ThreadOp = m_OperationName;
                    m_OperationMode = OperationMode.Working;
                }
                RaiseOperationStatus(m_OperationName, m_OperationMode);
                // ThreadOp, copied under the lock, is what runs even if NewOperation replaces
                // m_OperationName meanwhile; the status events read the field directly and can
                // show the newer name.
                DoActualWork(ThreadOp);
                lock (locker) // signal that we are in the ready state
                {
                    // An operation queued while this one ran stays pending for the next wait.
                    if (m_OperationMode == OperationMode.Working) m_OperationMode = OperationMode.Done;
                }
                RaiseOperationStatus(m_OperationName, m_OperationMode);
            }
            while (ThreadOp != OperationName.Close_Channel);
        }

        /// <summary>
        /// Blocks the caller, checking every 10 ms, until ThreadMain has written Idle and Done; an
        /// operation queued before that write would have its Pending mode overwritten with Done. A
        /// second call throws ThreadStateException.
        /// </summary>
        public void Start()
        {
            if (m_DoDbgPrint)
                DbgPrint.Msg(">>Start");
            m_Thread.Start();
            while (m_OperationName == OperationName.Init)
            {
                System.Threading.Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Waits for the current operation and returns true in every case; the outcome is in
        /// m_ResponseStatus.
        /// </summary>
        public bool CheckResponse()
        {
            this.WaitForDone();
            return true;
        }

        /// <summary>
        /// Chooses a response class from the type byte, fills it from RecvBuff and raises
        /// ChargerResponseObjectEvent. Some types end with no object, while Nack and unknown types
        /// throw. m_ResponseStatus is already Ok when this runs, so a Nack shows as Ok plus a
        /// logged error.
        /// </summary>
        public void ProcessResponseObject()
        {
            bool DoDataTransfer = true;
            switch (m_ResponseType)
            {
                case (byte)ResponseWrapper.Settings:
                    // The second payload byte selects the setup-data layout. Values other than 3,
                    // 4 or 5 are refused like an unknown response type.
                    if (this.RecvBuff.Bytes[1] == 5)
                    {
                        m_ResponseObject = new SetupData_v5();
                    }
                    else if (this.RecvBuff.Bytes[1] == 4)
                    {
                        m_ResponseObject = new SetupData_v4();
                    }
                    else if (this.RecvBuff.Bytes[1] == 3)
                    {
                        m_ResponseObject = new SetupData_v3();
                    }
                    else
                    {
                        throw new SystemException("Error: Unknown Setup Data Version " + this.RecvBuff.Bytes[1]);
                    }
                    break;
                case (byte)ResponseWrapper.HwConfig:
                    m_ResponseObject = new HWConfig();
                    break;
                case (byte)ResponseWrapper.ChargeRecordHeader:
                    m_ResponseObject = new ChargeRecordHeader();
                    break;
                case (byte)ResponseWrapper.RCResultGetRealTimeClock:
                    // The same type byte decodes into different record classes depending on
                    // m_DeviceType.
                    if (m_DeviceType == DeviceTypes.Charger)
                    {
                        m_ResponseObject = new TimeRecCharger();
                    }
                    else if (m_DeviceType == DeviceTypes.eMeter)
                    {
                        m_ResponseObject = new TimeRecEMeter();
                    }
                    else
                    {
                        throw new SystemException("Unknown Device Type");
                    }
                    break;
                case (byte)ResponseWrapper.GetProgramInfo:
                    m_ResponseObject = new ProgInfoRec();
                    break;

                // These types produce no object and no event, and m_ResponseObject keeps whatever
                // an earlier reply set.
                case (byte)ResponseWrapper.Version:
                case 180:
                case 183:
                case 184:
                case 185:
                case 188:
                case 189:
                case 190:
                case (byte)ResponseWrapper.Ack:
                    // don't know how to decode yet - let caller figure it out
                    DoDataTransfer = false;
                    break;

                case (byte)ResponseWrapper.Nack:
                    // The payload is read as a SmartShort error code; two known codes get their
                    // own messages and any other code is reported by value, all as exceptions.
                    SmartShort tShort = new SmartShort();
                    tShort.FromBytes(this.RecvBuff);
                    if (tShort.Value == 0x0101)
                    {
                        throw new SystemException("Error: Unsupported Op Code");
                    }
                    else if (tShort.Value == 0x0100)
                    {
                        throw new SystemException("Error: Bad Checksum");
                    }
                    else
                    {
                        throw new SystemException("Error: Unknown Error Code " + tShort.Value);
                    }

                default:
                    throw new SystemException("Error: Unknown Response Type " + m_ResponseType);
            }
            if (DoDataTransfer)
            {
                // The byte swap happens in RecvBuff itself before FromBytes reads it.
                if (m_ResponseObject.RequiresSwapEndian)
                {
                    this.RecvBuff.SwapEndian();
                }
                m_ResponseObject.FromBytes(this.RecvBuff);

                RaiseChargerResponseObjectEvent();
            }
        }

        /// <summary>
        /// Always throws, whatever the argument.
        /// </summary>
        public bool GetResponseObject(object responseObject)
        {
            throw new SystemException("DEPRECATED - GetResponseObject(object responseObject)");
        }

        /// <summary>
        /// Waits for the worker, then returns the last decoded object, which comes from an earlier
        /// operation if this one decoded nothing or failed.
        /// </summary>
        public object GetResponseObject()
        {
            this.WaitForDone();

            return m_ResponseObject;
        }

        /// <summary>
        /// Queues without checking the state or whether an operation is still running: a call while
        /// the worker is busy replaces the name and argument, and the worker takes up the latest
        /// once the current one ends. Callers that need every operation to run call WaitForDone
        /// between them.
        /// </summary>
        public void NewOperation(OperationName NewOp, object GenericObject)
        {
            RaiseLogEvent("HIDE", 1, true);
            if (m_DoDbgPrint)
                DbgPrint.Msg(">>" + NewOp);

            lock (locker)
            {
                m_OperationName = NewOp;
                m_OperationMode = OperationMode.Pending;
                m_OperationObject = GenericObject;
                Monitor.Pulse(locker);
            }
        }
        /// <summary>
        /// Sets the raw type before queuing so Send_Raw_Buffer uses it and RecvResponse passes the
        /// reply through raw.
        /// </summary>
        public void NewOperation(OperationName NewOp, byte MessageType, CommBuffer tCommBuffer)
        {
            m_RawMsgType = MessageType;
            NewOperation(NewOp, tCommBuffer);
        }

        public void NewOperation(OperationName NewOp)
        {
            NewOperation(NewOp, (string)null);
        }

        /// <summary>
        /// Boxes the text as the operation object; null gives Get_Data_Dump its carriage-return
        /// form.
        /// </summary>
        public void NewOperation(OperationName NewOp, string tString)
        {
            NewOperation(NewOp, (object)tString);
        }

        // wait for the current request to finish
        public void WaitForDone()
        {
            OperationMode OpMode;
            // Returns at once when nothing is pending, otherwise polls every 10 ms. Because
            // NewOperation sets Pending before returning, a call right after it cannot mistake the
            // previous Done for the new result.
            do
            {
                lock (locker)
                {
                    OpMode = m_OperationMode;
                }
                if (m_DoDbgPrint)
                    DbgPrint.IdleMsgWithIdleCount(GetStatusMsg());
                if (OpMode != OperationMode.Done)
                {
                    // On the form's own thread, the worker's Invoke calls must be let through or
                    // the worker never gets to Done.
                    if ((m_CallingForm != null) && !m_CallingForm.InvokeRequired)
                    {
                        Application.DoEvents();
                    }
                    System.Threading.Thread.Sleep(10);
                }
            }
            while (OpMode != OperationMode.Done);
        }

        /// <summary>
        /// Blocks until ThreadMain returns, which happens only after a Close_Channel operation has
        /// run.
        /// </summary>
        public void Join()
        {
            m_Thread.Join();
        }

        /// <summary>
        /// Gives, for example, "Get_Info (Working)"; the mode is left off while Idle.
        /// </summary>
        public string GetStatusMsg()
        {
            string res;
            res = m_OperationName.ToString();
            if (m_OperationName != OperationName.Idle)
            {
                res += " (" + m_OperationMode.ToString() + ")";
            }
            return res;
        }

        #region "Methods to be subclassed"
        /// <summary>
        /// Subclasses send the frame bytes here; the base version discards them.
        /// </summary>
        protected virtual void StreamWrite(byte[] buffer, int offset, int count)
        {
        }

        protected virtual void StreamReadCallback(IAsyncResult result)
        {
            // All synchronous read from serial stream move to the ReadQueue. Therefore
            // handle the exception by catching 'IO' exception. After closing of serial
            // port.
            // For some reason the BinaryReader also render the 'ObjectDisposedException' even though
            // the MS-documentation doesn't mention anything. In case if we get this exception we just
            // rethrow the exception.

            BinaryReader reader = (BinaryReader)result.AsyncState;
            try
            {
                int count = reader.BaseStream.EndRead(result);
                for (int i = 0; i < count; i++)
                {
                    lock (ReadQueue)
                    {
                        ReadQueue.Enqueue(m_buffer[i]);
                    }
                }
                // Re-arming from inside the callback keeps one read outstanding; the chain stops
                // only when an exception leaves this method.
                reader.BaseStream.BeginRead(m_buffer, 0, m_buffer.Length, StreamReadCallback, reader);
            }
            catch (System.IO.IOException exc)
            {
                if (exc.Message.Contains("thread exit") || exc.Message.Contains("Cannot access a disposed object"))
                {
                    // ReadCallback thread throw a 'IOException' when serial
                    // port is closed, simply ignore this exception.
                }
                else
                {
                    throw;
                }
            }
            catch (System.TimeoutException)
            {
                // Under Mono, closing the serial port ends the pending read with a timeout.
            }
            catch (System.ObjectDisposedException exc)
            {
                if (exc.Message.Contains("Cannot access a disposed object"))
                {
                    // ReadCallback thread throw a this exception on shutting
                    // down the channel. Simply ignore.
                }
                else
                {
                    throw;
                }
            }
        }


        /// <summary>
        /// Non-blocking single-byte read: returns 1 with the oldest queued byte, or 0 when the
        /// queue is empty, leaving the waiting to ReadXBytes and ReadUntil. Any count other than 1
        /// throws.
        /// </summary>
        protected virtual int StreamRead(byte[] buffer, int offset, int count)
        {
            int retValue = 0;
            if (count == 1)
            {
                if (ReadQueue.Count >= 1)
                {
                    lock (ReadQueue)
                    {
                        buffer[offset] = ReadQueue.Dequeue();
                    }
                    retValue = 1;
                }
            }
            else
            {
                throw new SystemException("Error - StreamRead (>1)");
            }

            return retValue;
        }

        /// <summary>
        /// Called before every send so replies are never mixed with earlier input.
        /// </summary>
        protected void StreamReadClear()
        {
            lock (ReadQueue)
            {
                ReadQueue.Clear();
            }
        }
        #endregion

        #region HIGHER_LEVEL
        /// <summary>
        /// Appends every byte up to and including EndChar to RecvBuff and returns true, or false
        /// after MaxNumNoResponse consecutive empty polls; each arriving byte restarts that count,
        /// so a slow but steady sender never times out.
        /// </summary>
        public bool ReadUntil(byte EndChar, int MaxNoResponse)
        {
            int ResponseCounter = 0;
            bool EOD = false;
            bool Done = false;
            byte ThisChar;
            byte[] Buff = new byte[10];

            while (!Done && !EOD)
            {
                if (this.StreamRead(Buff, 0, 1) > 0)
                {
                    ThisChar = Buff[0];
                    RecvBuff.Add(ThisChar);
                    ResponseCounter = 0; // reset timeout
                    if (ThisChar == EndChar)
                    {
                        Done = true;
                    }
                }
                else
                {
                    if (ResponseCounter < MaxNumNoResponse)
                    {
                        ResponseCounter++;
                        System.Threading.Thread.Sleep(10);
                    }
                    else
                    {
                        EOD = true;
                    }
                }
            }

            return Done;
        }

        /// <summary>
        /// Adds Length more bytes to RecvBuff, counted from its current length. With SpecificChar
        /// nonzero, only bytes equal to it are kept, so ReadXBytes(1, x) skips input until an x
        /// arrives, and dropped bytes still restart the silence count. Returns false on the same
        /// silence timeout as ReadUntil, leaving what was read in RecvBuff.
        /// </summary>
        public bool ReadXBytes(long Length, byte SpecificChar, int MaxNoResponse)
        {
            int ResponseCounter = 0;
            bool EOD = false;
            bool Done = false;
            byte ThisChar;
            long EndLength = RecvBuff.Length + Length;
            byte[] Buff = new byte[10];

            while (!Done && !EOD)
            {
                if (this.StreamRead(Buff, 0, 1) > 0)
                {
                    ThisChar = Buff[0];
                    ResponseCounter = 0; // reset timeout
                    if ((SpecificChar == 0x00) || (ThisChar == SpecificChar))
                    {
                        RecvBuff.Add(ThisChar);
                    }

                    if (RecvBuff.Length == EndLength)
                    {
                        Done = true;
                    }
                }
                else
                {
                    if (ResponseCounter < MaxNumNoResponse)
                    {
                        ResponseCounter++;
                        System.Threading.Thread.Sleep(10);
                    }
                    else
                    {
                        EOD = true;
                    }
                }
            }

            return Done;
        }

        public bool ReadXBytes(long Length, byte SpecificChar)
        {
            return ReadXBytes(Length, SpecificChar, MaxNumNoResponse);
        }

        public bool ReadXBytes(long Length)
        {
            return ReadXBytes(Length, 0x00, MaxNumNoResponse);
        }

        /// <summary>
        /// Firmware transfer: a header with length and checksum, then numbered 240-byte blocks,
        /// then a burn request, each needing an Ok reply. For ProgLen 1000 the blocks carry 240,
        /// 240, 240, 240 and 40 bytes, the last padded by 200, and progress goes 0, 24, 48, 72, 96,
        /// 100.
        /// </summary>
        protected void SendTI_Firmware_LL()
        {
            ProgHeader tProgHeader = new ProgHeader();
            tProgHeader.Length = m_FirmwareBuff.ProgLen;
            tProgHeader.checksum = m_FirmwareBuff.ProgChecksum;
            SendRequest((byte)MessageType.GoldNewProgHeader, tProgHeader, true);
            RecvResponse();
            if (this.m_ResponseStatus != ResponseStatus.Ok)
            {
                throw new SystemException("Failed New Program Header");
            }

            CommBuffer tBlockBuff = new CommBuffer(500);
            short BlockIndex = 0;
            int i = 0;
            int BytesThisBlock;
            int FailureCount = 0;
            int LastPercentage = -1;
            int Percentage = 0;
            bool TempPrintFlag;
            TempPrintFlag = m_DoDbgPrint;
            m_DoDbgPrint = false;
            if (LastPercentage != Percentage)
            {
                RaiseProgressEvent(Percentage);
                LastPercentage = Percentage;
            }
            while (i < m_FirmwareBuff.ProgLen)
            {
                tBlockBuff.Clear();
                if ((m_FirmwareBuff.ProgLen - i) >= 240)
                {
                    BytesThisBlock = 240;
                }
                else
                {
                    BytesThisBlock = m_FirmwareBuff.ProgLen - i;
                }

                tBlockBuff.Add(BlockIndex);
                tBlockBuff.Add(m_FirmwareBuff.Code, i, BytesThisBlock);
                if (BytesThisBlock < 240)
                {
                    tBlockBuff.Pad(240 - BytesThisBlock);
                }
                SendRequest((byte)MessageType.GoldNewProgBlock, tBlockBuff, true);
                RecvResponse();
                // A failed block is resent with the same index and offset; four failures in a row
                // end the transfer, and any Ok resets the count. Only timeouts and bad checksums
                // count here, since a Nack throws from RecvResponse.
                if (this.m_ResponseStatus == ResponseStatus.Ok)
                {
                    FailureCount = 0;
                    i = i + BytesThisBlock;
                    BlockIndex++;
                    Percentage = i * 100 / m_FirmwareBuff.ProgLen;
                    if (LastPercentage != Percentage)
                    {
                        RaiseProgressEvent(Percentage);
                        LastPercentage = Percentage;
                    }
                }
                else
                {
                    FailureCount++;
                    if (FailureCount >= 4)
                    {
                        m_DoDbgPrint = TempPrintFlag;
                        throw new SystemException("Failed repeatedly sending block number " + BlockIndex);
                    }
                }
            }
            // The debug-print setting is put back here and before giving up on a block. If another
            // exception is thrown it stays off.
            m_DoDbgPrint = TempPrintFlag;

            // With ProgLen 0 no block is sent and the burn request follows the header at once.
            if (i == m_FirmwareBuff.ProgLen)
            {
                SendRequest((byte)MessageType.GoldNewProgBurn);
                RecvResponse();
                if (this.m_ResponseStatus != ResponseStatus.Ok)
                {
                    throw new SystemException("Failed Burn Command");
                }
            }
        }

        /// <summary>
        /// Loads a firmware file into m_FirmwareBuff, checks it, asks the user to confirm and
        /// queues the download on OK. Returns true whenever loading succeeded, confirmed or not;
        /// any failure closes the file and returns false without saying which check failed.
        /// </summary>
        public bool SendTI_Firmware(string FilePath)
        {
            long Count = 0;
            string Header = "";
            char ThisChar;
            bool OperationSuccess = true;
            FileStream TIFile = null;

            try
            {
                TIFile = new FileStream(FilePath, FileMode.Open);
                BinaryReader TIFileReader = new BinaryReader(TIFile);
                long Length = TIFile.Length;

                m_FirmwareBuff.Code = new CommBuffer((int)(Length + 100));
                // The file is '{', comma-separated header text, '}', then the program bytes; Count
                // tracks bytes consumed, one per header character, so the loop below reads exactly
                // the rest. For a file starting "{1000,123,1}" Count is 12 after the header, and a
                // 1012-byte file leaves 1000 bytes of code.
                ThisChar = TIFileReader.ReadChar();
                if (ThisChar != '{')
                {
                    throw new SystemException("Bad File Type - Should start with '{'");
                }
                Count++;
                ThisChar = TIFileReader.ReadChar();
                Count++;
                while (ThisChar != '}')
                {
                    Header = Header + ThisChar;
                    ThisChar = TIFileReader.ReadChar();
                    Count++;
                }
                // Fields 0 to 2 are length, CRC and format version; format 2 or later adds a
                // version string and build date as fields 3 and 4. Unparsable text throws and ends
                // in the false result.
                m_FirmwareBuff.ProgLen = Convert.ToInt32(StringUtilities.GetItemX(Header, ',', 0));
                m_FirmwareBuff.ProgChecksum = Convert.ToUInt16(StringUtilities.GetItemX(Header, ',', 1));
                m_FirmwareBuff.FileFormatVersion = Convert.ToInt16(StringUtilities.GetItemX(Header, ',', 2));
                if (m_FirmwareBuff.FileFormatVersion >= 2)
                {
                    m_FirmwareBuff.TIProgramVersionStr = StringUtilities.GetItemX(Header, ',', 3);
                    m_FirmwareBuff.TIProgramCompileDate = StringUtilities.GetItemX(Header, ',', 4);
                }

                while (Count < Length)
                {
                    m_FirmwareBuff.Code.Add(TIFileReader.ReadByte());
                    Count++;
                }
                // Both checks compare against the header: the body length must equal field 0 and
                // its CRC field 1.
                if (m_FirmwareBuff.Code.Length != m_FirmwareBuff.ProgLen)
                {
                    throw new SystemException("Bad File Length");
                }
                if (m_FirmwareBuff.Code.CalculateCRC() != m_FirmwareBuff.ProgChecksum)
                {
                    throw new SystemException("Bad File Checksum");
                }
                TIFileReader.Close();

                string OutputDispStr = "";
                FileInfo tFileInfo = new FileInfo(FilePath);
                OutputDispStr += "File: " + tFileInfo.Name.Replace(".fxh", "") + "\n\n";
                if (m_FirmwareBuff.FileFormatVersion >= 2)
                {
                    OutputDispStr += "Version: " + m_FirmwareBuff.TIProgramVersionStr + "\n\n";
                    OutputDispStr += "Build Date: " + m_FirmwareBuff.TIProgramCompileDate + "\n\n";
                }
                OutputDispStr += "Program Size: " + m_FirmwareBuff.ProgLen + "\n";
                OutputDispStr += "Checksum: " + m_FirmwareBuff.ProgChecksum + "\n";
                // The dialog is modal on the calling thread; nothing is queued on Cancel.
                if (System.Windows.Forms.MessageBox.Show(OutputDispStr, "Confirm Flash File", System.Windows.Forms.MessageBoxButtons.OKCancel) == System.Windows.Forms.DialogResult.OK)
                {
                    this.NewOperation(OperationName.Download_Charger_Firmware);
                }
            }
            catch
            {
                if (TIFile != null)
                {
                    TIFile.Close();
                }
                OperationSuccess = false;
            }
            return OperationSuccess;
        }

        /// <summary>
        /// Maps indexes 0 to 7 to display labels, 3 giving "20" and 6 giving "20S"; any other
        /// index, negative ones included, gives an empty string.
        /// </summary>
        public static string TranslateMaxKwIndex(int index)
        {
            string res;
            res = "";
            switch (index)
            {
                case 0:
                    res = "8";
                    break;

                case 1:
                    res = "10";
                    break;

                case 2:
                    res = "15";
                    break;

                case 3:
                    res = "20";
                    break;

                case 4:
                    res = "30";
                    break;

                case 5:
                    res = "40";
                    break;

                case 6:
                    res = "20S";
                    break;

                case 7:
                    res = "30S";
                    break;
            }

            return res;
        }
        #endregion // HIGHER_LEVEL
    }
}
