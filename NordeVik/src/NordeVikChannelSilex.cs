/*
 * Reaches a charger over TCP at the IP address in its charger config, exchanging data on port 3001
 * and passing received bytes to the base class's read callback. OpenChannel_LL builds the data and
 * control clients. ConnectCharger_LL connects the data client, wraps its stream and starts the
 * first asynchronous read. DisconnectCharger_LL closes that client and puts a fresh one in its
 * place. The control client is only created and closed, while CtrlRead and CtrlWrite run a
 * carriage-return text exchange over the SilexCtrl reader and writer.
 */
using System;
using System.Net;
using System.Net.Sockets;

using System.IO;
using System.IO.Ports;

using Dbg_Print;
using String_Utilities;

namespace NordeVik
{
    public class NordeVikChannelSilex : NordeVikChannelBase
    {

        private string SilexIPAddress;
        private TcpClient SilexDataPort;
        private TcpClient SilexCtrlPort;

        public BinaryWriter SilexCtrlW;
        public BinaryReader SilexCtrlR;

        public BinaryWriter SilexDataW;
        public BinaryReader SilexDataR;

        public NordeVikChannelSilex(ChannelConfig tChannelConfig)
        {
        }

        public static void IntializeChargerConfig(ChargerConfig tConfig)
        {
            // Seeds the key that ConnectCharger_LL later reads the address from.
            tConfig.Params.Add("IP Address", "0.0.0.0");
        }
        public static Boolean VerifyChargerConfig_LL(ChargerConfig tConfig, out string FirstBadKey)
        {
            FirstBadKey = "";
            Boolean retVal = StringUtilities.LegalIPAddress((String)tConfig.Params["IP Address"]);
            if (!retVal) { FirstBadKey = "IP Address"; }
            return retVal;
        }

        public override void OpenChannel_LL()
        {
            SilexCtrlPort = new TcpClient();
            SilexDataPort = new TcpClient();
        }

        public override void CloseChannel_LL()
        {
            SilexDataPort.Close();
            SilexCtrlPort.Close();
        }

        public override void ConnectCharger_LL(ChargerConfig tCharger)
        {
            // The address comes from the charger config, so each charger can sit at its own IP.
            SilexIPAddress = (String)tCharger.Params["IP Address"];

            SilexDataPort.Connect(IPAddress.Parse(SilexIPAddress), 3001);

            // Get a client stream for reading and writing.

            NetworkStream ns = SilexDataPort.GetStream();
            SilexDataW = new BinaryWriter(ns);
            SilexDataR = new BinaryReader(ns);

            SilexDataR.BaseStream.BeginRead(m_buffer, 0, m_buffer.Length, new AsyncCallback(StreamReadCallback), SilexDataR);
        }

        public override void DisconnectCharger_LL()
        {
            
            SilexDataPort.Close(); // Should close the socket!!!
            // A closed TcpClient cannot connect again, so the next ConnectCharger_LL needs a new
            // one.
            SilexDataPort = new TcpClient(); // Recreate in case we want to connect later.
        }

        protected override void StreamWrite(byte[] buffer, int offset, int count)
        {
            SilexDataW.Write(buffer, offset, count);
        }
        
        /// <summary>
        /// Lines are read until one holding "+" or "-" ends with a carriage return. It relies on
        /// SilexCtrlR, which nothing here sets.
        /// </summary>
        public string CtrlRead()
        {
            char tempChar;
            char LFChar = '\n';

            string RetVal = "";
            bool Looping = true;

            while (Looping)
            {

                tempChar = SilexCtrlR.ReadChar();

                // Control characters, CR and LF among them, are not kept here; a CR that does not
                // end the reply is put back as CR LF below.
                if (tempChar >= ' ')
                {
                    RetVal += tempChar.ToString();
                }

                if (tempChar == '\r')
                {

                    // The test covers all the text read so far, not just the current line. For
                    // example, "ab\r" carries on as "ab\r\n", then "+OK\r" ends the read with
                    // "ab\r\n+OK", leaving out the final CR.
                    if (RetVal.Contains("+"))
                    { // + means OK
                        Looping = false;
                    }
                    else if (RetVal.Contains("-"))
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

            // This logs on every call, with no debug flag checked.
            Dbg_Print.DbgPrint.Msg("Silex Recv >" + RetVal + "<");

            return (RetVal);

        }

        public void CtrlWrite(String Command)
        {

            // Just to make sure
            char CRChar = '\r';

            Dbg_Print.DbgPrint.Msg("Silex Send >" + Command + "<");

            Command = Command + CRChar.ToString();

            SilexCtrlW.Write(Command.ToCharArray());

        }

    }
}
