using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using System.IO;
using System.IO.Ports;

using Dbg_Print;
using String_Utilities;

namespace NordeVik
{
    /// <summary>
    /// Channel that drives a network Bluetooth bridge: a text control session on TCP port 2525
    /// issues commands, and charger bytes flow over a separate TCP data connection on port 8000.
    /// </summary>
    public class NordeVikChannelParani : NordeVikChannelBase
    {

        private string ParaniIPAddress;
        private string ParaniUser;
        private string ParaniPassword;
        private TcpClient ParaniDataPort;
        private TcpClient ParaniCtrlPort;

        public BinaryWriter ParaniCtrlW;
        public BinaryReader ParaniCtrlR;

        public BinaryWriter ParaniDataW;
        public BinaryReader ParaniDataR;

        private string BT_Address = "";
        private string ParaniResponse = "";

        public NordeVikChannelParani(ChannelConfig tChannelConfig)
        {
            // Throws if the channel config has no "IP Address" entry, so IntializeChannelConfig
            // must have been applied first.
            ParaniIPAddress = (String)tChannelConfig.Params["IP Address"];
            ParaniUser = (String)tChannelConfig.Params["User"];
            ParaniPassword = (String)tChannelConfig.Params["Password"];
            // Discovery is supported here because the bridge can run an inquiry and list nearby
            // devices.
            m_CanDiscover = true;
        }

        public static void IntializeChannelConfig(ChannelConfig tConfig)
        {
            tConfig.Params.Add("IP Address", "0.0.0.0");
            // The bridge's login, kept in the channel config so it can be changed.
            tConfig.Params.Add("User", "admin");
            tConfig.Params.Add("Password", "admin");
        }
        public static Boolean VerifyChannelConfig_LL(ChannelConfig tConfig, out string FirstBadKey)
        {
            FirstBadKey = "";
            // Only the form of the text is checked; nothing here tests whether the bridge can be
            // reached.
            Boolean retVal = StringUtilities.LegalIPAddress((String)tConfig.Params["IP Address"]);
            if (!retVal) { FirstBadKey = "IP Address"; }
            return retVal;
        }

        public static void IntializeChargerConfig(ChargerConfig tConfig)
        {
            tConfig.Params.Add("Bluetooth Address", "00:A0:96:00:00:00");
        }
        public static Boolean VerifyChargerConfig_LL(ChargerConfig tConfig, out string FirstBadKey)
        {
            FirstBadKey = "";
            // The stored value may carry a name around the address, so only the address part is
            // checked.
            Boolean retVal = StringUtilities.LegalBTAddress(AddressOnly((String)tConfig.Params["Bluetooth Address"]));
            if (!retVal) { FirstBadKey = "Bluetooth Address"; }
            return retVal;
        }

        public override void OpenChannel_LL()
        {
            ParaniCtrlPort = new TcpClient();
            ParaniDataPort = new TcpClient();

            if (m_DoDbgPrint) { DbgPrint.Msg("Connecting to Server"); }

            // The control session must open before any CtrlWrite or CtrlRead, because both use the
            // reader and writer made just below.
            ParaniCtrlPort.Connect(IPAddress.Parse(ParaniIPAddress), 2525);

            // Get a client stream for reading and writing.

            NetworkStream ns = ParaniCtrlPort.GetStream();
            ParaniCtrlW = new BinaryWriter(ns);
            ParaniCtrlR = new BinaryReader(ns);

            // The bridge sends a banner first, then asks for the user and the password; each reply
            // is read before the next line is sent so the replies stay in step with the commands.
            ParaniResponse = CtrlRead();
            CtrlWrite("user " + ParaniUser);
            ParaniResponse = CtrlRead();
            CtrlWrite("pass " + ParaniPassword);
            ParaniResponse = CtrlRead();

        }

        public override void CloseChannel_LL()
        {
            ParaniDataPort.Close();
            ParaniCtrlPort.Close();
        }

        public override void ConnectCharger_LL(ChargerConfig tCharger)
        {
            // Kept in a field so the bind and connect commands below use the same address.
            BT_Address = AddressOnly((String)tCharger.Params["Bluetooth Address"]);

            // Disconnect any active connection - will this timeout?  If the other dude disconnected, will it just do nothing?
            CtrlWrite("disc 0");
            // Passing true turns a bare "-ERR" into "+OK", so a bridge with nothing connected does
            // not stop the sequence.
            ParaniResponse = CtrlRead(true); // We can accept a disconnect error cause it might already be disconnected.

            // Release any active bind - will this timeout?  If it has not been binded, will it just do nothing?
            CtrlWrite("rele 8000");
            ParaniResponse = CtrlRead(true); // We can accept a release error cause it might not be bound to anything

            // Try to bind - will this timeout?  Will it just do nothing if it is already bound?
            CtrlWrite("bind " + BT_Address + " 8000");
            // Unlike the steps above, a failure here is not masked: a "-" reply stops the connect
            // before the data port is opened.
            ParaniResponse = CtrlRead();
            if (ParaniResponse.StartsWith("-")) { throw (new SystemException("Bind Failed " + ParaniResponse)); }

            CtrlWrite("conn (" + BT_Address + ")");
            ParaniResponse = CtrlRead();
            if (ParaniResponse.StartsWith("-")) { throw (new SystemException("Connect Failed " + ParaniResponse)); }

            // We need to wait here for a while so that the unit does not report open before it is!
            Thread.Sleep(4000);

            // The data port is opened only after the bridge has been told to connect, since port
            // 8000 carries the bound Bluetooth link.
            ParaniDataPort.Connect(IPAddress.Parse(ParaniIPAddress), 8000);

            // Get a client stream for reading and writing.

            NetworkStream ns = ParaniDataPort.GetStream();
            ParaniDataW = new BinaryWriter(ns);
            ParaniDataR = new BinaryReader(ns);

            // Reading starts at once so no charger bytes arriving after the connect are missed;
            // StreamReadCallback gets the reader as its state.
            ParaniDataR.BaseStream.BeginRead(m_buffer, 0, m_buffer.Length, new AsyncCallback(StreamReadCallback), ParaniDataR);

            // We need to wait here for a while so that the unit does not report open before it is!
            Thread.Sleep(1000);

        }

        public override void DisconnectCharger_LL()
        {
            // Disconnect any active connection
            CtrlWrite("disc 0");
            // Here the reply is read without masking errors, unlike in ConnectCharger_LL.
            ParaniResponse = CtrlRead();

            // Release any active bind
            CtrlWrite("rele 8000");
            ParaniResponse = CtrlRead();

            ParaniDataPort.Close();
            // A closed TcpClient cannot connect again, so a fresh one is made for the next
            // ConnectCharger_LL.
            ParaniDataPort = new TcpClient();  // recreate it for next connection.
        }

        public override void DiscoverChargers_LL()
        {
            // During discovery all other connections are disconnected, so
            // this should be run in module initialize!
            
            // 4 a guess at the size.
            ArrayList TempDevAddList = new ArrayList(4);
            ArrayList TempDevNameList = new ArrayList(4);
            // This empty object is replaced below if the listing succeeds; on failure an exception
            // is thrown instead.
            DiscoveryObject tDiscovery = new DiscoveryObject(0);

            CtrlWrite("pinq on");
            // Inquiry is switched on and then given ten seconds to gather nearby devices before
            // the list is asked for.
            ParaniResponse = CtrlRead();

            Thread.Sleep(10000);
            CtrlWrite("ngbrh");
            ParaniResponse = CtrlRead();

            // A complete listing ends with "+OK" on its own line, which is the whole reply when no
            // device is in range; anything else is treated as failure.
            if (ParaniResponse.Equals("+OK") || ParaniResponse.EndsWith("\r\n+OK"))
            {
                // Probaly no human names available!
                bool HasHumanName = !ParaniResponse.Contains("<< UNKNOWN >>");

                // split response into devices
                string[] DeviceStrings = ParaniResponse.Remove(ParaniResponse.LastIndexOf("+OK")).Replace("\r\n", "\r").Split(new char[] { '\r' }, StringSplitOptions.RemoveEmptyEntries);

                // Each one of these is a possible device .. but we need to check the service 0x000000 to find out
                foreach (string DevStr in DeviceStrings )
                {
                    // Each line is taken to be fixed width: a 17-character address, a space, an
                    // 8-character service field, a space, then the name. A shorter line makes
                    // Substring or Remove throw.
                    string str = DevStr;

                    string DevAdd = str.Substring(0, 17);
                    
                    str = str.Remove(0, 18);

                    string DevSer = str.Substring(0, 8);

                    str = str.Remove(0, 9);

                    string DevName = str.Replace("<<", " ");
                    DevName = DevName.Replace(">>", " ");
                    DevName = DevName.Trim();

                    // Only devices with service "0x000000" are kept, and a device seen more than
                    // once is listed once.
                    if (DevSer.Equals("0x000000") && (!TempDevAddList.Contains(DevAdd))) 
                    {
                        TempDevAddList.Add(DevAdd);
                        TempDevNameList.Add(DevName);
                    }
                    
                }

                tDiscovery = new DiscoveryObject(TempDevAddList.Count);
                tDiscovery.HasHumanNames = HasHumanName;
                // Names and addresses stay at matching indexes because both lists are filled
                // together above.
                for (int i = 0; i < TempDevAddList.Count; i++)
                {
                    tDiscovery.Addresses[i] = (String)TempDevAddList[i];
                    if (HasHumanName)
                    {
                        tDiscovery.Names[i] = (String)TempDevNameList[i];
                        tDiscovery.NameAndAddresses[i] = ((String)TempDevNameList[i]) + "(" + ((String)TempDevAddList[i]) + ")";
                    }
                    else
                    {
                        // With no names, Names is left unset and only the address is shown.
                        tDiscovery.NameAndAddresses[i] = (String)TempDevAddList[i];
                    }
                }

                RaiseDiscoveryEvent(tDiscovery);
            }
            else
            {
                // Inquiry is not switched off on this path, because the throw skips the "pinq off"
                // below.
                throw (new SystemException("Parani Discovery Failed"));
            }

            CtrlWrite("pinq off");
            ParaniResponse = CtrlRead();
        }

        protected override void StreamWrite(byte[] buffer, int offset, int count)
        {
            ParaniDataW.Write(buffer, offset, count);
        }

        public string CtrlRead()
        {
            return CtrlRead(false);
        }

        /// <summary>
        /// Reads one reply from the control session. Lines are gathered until a carriage return
        /// ends a line that starts with "+" or "-"; one inside a device name does not count.
        /// </summary>
        public string CtrlRead(bool ErrIsOk)
        {
            char tempChar;
            char LFChar = '\n';

            string RetVal = "";
            bool Looping = true;

            while (Looping)
            {

                // ReadChar blocks with no timeout, so a bridge that never sends "+" or "-" hangs
                // this call.
                tempChar = ParaniCtrlR.ReadChar();

                // Control characters are dropped; the line breaks between lines are rebuilt below
                // as "\r\n".
                if (tempChar >= ' ')
                {
                    RetVal += tempChar.ToString();
                }

                if (tempChar == '\r')
                {

                    string Line = RetVal.Substring(RetVal.LastIndexOf('\n') + 1);
                    if (Line.StartsWith("+"))
                    { // + means OK
                        Looping = false;
                    }
                    else if (Line.StartsWith("-"))
                    { // - means NOK
                        Looping = false;
                    }
                    else
                    { // Else we have a CR

                        // We just add what it is gives us (for now) 
                        RetVal += tempChar.ToString();
                        // and add what we need the chatty output
                        RetVal += LFChar.ToString();
                    }
                }

            }

            // Sometimes discarded commands fail with -ERR - we should consider that OK (when asked nicely!)
            if ((ErrIsOk)&&(RetVal.Equals("-ERR")))
            {
                // Only an exact "-ERR" is masked; an error that comes after other lines is still
                // returned as is.
                RetVal = "+OK";
            }

            if (m_DoDbgPrint)
            {
                DbgPrint.Msg("Parani Recv >" + RetVal + "<");
            }

            return (RetVal);

        }

        public void CtrlWrite(String Command)
        {

            // Just to make sure
            char CRChar = '\r';

            if (m_DoDbgPrint)
            {
                DbgPrint.Msg("Parani Send >" + Command + "<");
            }

            // The bridge treats a carriage return as the end of a command.
            Command = Command + CRChar.ToString();

            // Sent as characters through the BinaryWriter's encoding, so the command text should
            // stay plain ASCII.
            ParaniCtrlW.Write(Command.ToCharArray());
        }
    }
}
