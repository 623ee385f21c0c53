/*
 * Connects to a charger over a local serial port with fixed line settings and passes received
 * bytes to the base class's read callback. OpenChannel_LL only creates the port object, so it has
 * to run before ConnectCharger_LL. ConnectCharger_LL takes the port name from the charger config,
 * opens the port and starts the first asynchronous read into m_buffer. Discovery reports the names
 * of the serial ports present, without human names.
 */
using System;
using System.Net.Sockets;

using System.IO;
using System.IO.Ports;

using Dbg_Print;
using String_Utilities;

namespace NordeVik
{
    public class NordeVikChannelSerial : NordeVikChannelBase
    {

        private string ComPortName;
        private SerialPort SerialDataPort;

        public BinaryWriter SerialDataW;
        public BinaryReader SerialDataR;

        /// <summary>
        /// The channel config is not read; every setting comes from the charger config.
        /// </summary>
        public NordeVikChannelSerial(ChannelConfig tChannelConfig)
        {
            m_CanDiscover = true; // True in that we can list the com ports!
        }

        public override void DiscoverChargers_LL()
        {
            DiscoveryObject tDiscovery = new DiscoveryObject(0);
            tDiscovery.HasHumanNames = false;
            // The address list and the display list hold the same port names, fetched in two
            // separate calls.
            tDiscovery.Addresses = SerialPort.GetPortNames();
            tDiscovery.NameAndAddresses = SerialPort.GetPortNames();
            RaiseDiscoveryEvent(tDiscovery);
        }

        public static void IntializeChargerConfig(ChargerConfig tConfig)
        {
            tConfig.Params.Add("Com Port", "COM1");
        }
        public static Boolean VerifyChargerConfig_LL(ChargerConfig tConfig, out string FirstBadKey)
        {
            FirstBadKey = "";
            Boolean retVal = StringUtilities.LegalComPort((String)tConfig.Params["Com Port"]);
            if (!retVal) { FirstBadKey = "Com Port"; }
            return retVal;
        }
        
        public override void OpenChannel_LL()
        {
            SerialDataPort = new SerialPort();
        }

        public override void CloseChannel_LL()
        {
        }

        public override void ConnectCharger_LL(ChargerConfig tCharger)
        {
            ComPortName = (String)tCharger.Params["Com Port"];

            SerialDataPort.PortName = ComPortName;
            // Only the port name comes from config; the speed, framing and RTS handshake are fixed
            // here.
            SerialDataPort.BaudRate = 115200;
            SerialDataPort.DataBits = 8;
            SerialDataPort.StopBits = StopBits.One;
            SerialDataPort.Parity = Parity.None;
            SerialDataPort.Handshake = Handshake.RequestToSend;
            SerialDataPort.Open();

            SerialDataW = new BinaryWriter(SerialDataPort.BaseStream);
            SerialDataR = new BinaryReader(SerialDataPort.BaseStream);

            // StreamReadCallback in the base class receives the data, and the reader is passed as
            // the state object.
            SerialDataR.BaseStream.BeginRead(m_buffer, 0, m_buffer.Length, new AsyncCallback(StreamReadCallback), SerialDataR);

        }

        public override void DisconnectCharger_LL()
        {
            
            SerialDataPort.Close();
            SerialDataPort = new SerialPort(); // Recreate in case we want to connect later.
        }

        protected override void StreamWrite(byte[] buffer, int offset, int count)
        {
            SerialDataW.Write(buffer, offset, count);
        }

    }
}
