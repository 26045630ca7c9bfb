using System;
using System.Collections.Generic;
using System.Text;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using System.Threading;
using LibUsbDotNet.LibUsb;
using System.ComponentModel;


namespace VersaUSB
{
    /// <summary>
    /// One open module: a background worker polls vendor control requests, hands queued command
    /// text to the device, and queues device replies until getReply drains them.
    /// </summary>
    internal class LaserDevice
    {
        #region Private Data Members
        /// <summary>
        /// Written by the caller's thread, but only used within sendString itself.
        /// </summary>
        private volatile string TXString;
        const int READ_SIZE = 64;
        private bool _Status = false;
        private VersaHub ParentHub;
        #endregion
        #region Public Data Members
        public string Path;
        public LibUsbRegistry device;
        public bool Status {
            get { return _Status; }
            set { _Status = value; }
        }
        #endregion


        #region USB Read/Write Data
        private Thread readThread;       //Thread used for reading USB Bus

        private volatile bool reading;


        //Data Members for RXBytes in this context
        private object inQLock = new object();               //Lock for inQ
        private Queue<byte> inQ;
        private object outQLock = new object();
        private Queue<byte> outQ;
        private int NumRXBytes = 0;


        /// <summary>
        /// Flag set by sendString and cleared by the worker once the queued text is due to be
        /// written; volatile so the worker sees the change.
        /// </summary>
        volatile byte sendNow=0;
        private byte STATE = 0;
        private byte PSTATE = 0;
        private BackgroundWorker bw;
        private volatile bool readWriting=false;

        private byte[] RXBytes = new byte[256];
        private byte[] TXBytes = new byte[256];
        #endregion

        #region Usb_Subsystem_Constructor
        /// <summary>
        /// A null registry leaves an object with no Path and no device. VersaHub never passes null
        /// because it checks first.
        /// </summary>
        protected internal LaserDevice(VersaHub Parent, LibUsbRegistry USBDEVICE)
        {
            //Initialize the USB Device
            if (USBDEVICE == null){
                return;
            }
            this.device=USBDEVICE;
            this.ParentHub = Parent;
            //Hold on to the unique Path of this device
            Path = USBDEVICE.SymbolicName;
            
            //USB Error Event Handler
            UsbDevice.UsbErrorEvent += usbErrorHandler;

            //create the event to handle incoming packets
            DataReceived += USB_DataReceived;

            //Connect to the VersaModule
            init_USB();
        }
#endregion
        
        #region Public_Methods
        public void sendString(string myString)
        {
            TXString = myString;
            lock (outQLock)
            {
                // Each char is cut to its low 8 bits. Nothing is sent here; the worker sends once
                // the device reports no pending reply.
                foreach (char c in TXString)
                {
                    outQ.Enqueue((byte)c);
                }
            }
            sendNow = 1;
        }

        /// <summary>
        /// Drains every queued reply byte as one char each. "EMPTY" is returned when nothing is
        /// queued, which cannot be told apart from a reply that reads "EMPTY".
        /// </summary>
        public string getReply()
        {
            string retVal = string.Empty;
            lock (inQLock)
            {
                //First, let's make sure the incoming Queue is not empty...
                if (inQ.Count > 0)
                {
                    while (inQ.Count > 0)
                    {
                        retVal +=((char)inQ.Dequeue());
                    }
                    return retVal;
                }
            }
            return "EMPTY";
        }

        #endregion
        #region Private_Methods
        /// <summary>
        /// Closes the link before removing the slot, so the worker loop stops before the hub drops
        /// this module.
        /// </summary>
        private void disconnect()
        {
            close_USB();    //Let's just close it down
            ParentHub.removeDevice(this.device); //This will do it bottom up to properly close it.
        }

        #region USB_Control_Methods
        /// <summary>
        /// This method is used for creating the actual usb communication link 
        /// to the versa-node.
        /// </summary>
        private void init_USB()
        {
            //If the device exist, which it should as this is separately MUTEXED, open it.
            if (device != null)
            {
                if (device.Device != null)
                {
                    //Let's open the USB Device, and ensure it is still connected.
                    device.Device.Open();
                    if (device.Device.IsOpen == true)
                    {
                        //If we get here, the device is open, so engage reading
                        BeginRead();
                        this._Status = true;
                    }
                    else
                        this._Status = false;
                }
            }
        }
        /// <summary>
        /// Close the usb connection
        /// </summary>
        private void close_USB()
        {
            // Order matters: the state is set to FINISHED and readWriting cleared before closing,
            // so the worker leaves its loop instead of polling a closed handle.
            this.STATE = (byte)USB_SUBSYSTEM_STATES.FINISHED;
            readWriting = false; //ensure reading thread dies
            if (device.Device != null)
            {
                if (device.Device.IsOpen == true)
                {
                    device.Device.Close();
                }
            }
            UsbDevice.UsbErrorEvent -= usbErrorHandler;
        }
        /// <summary>
        /// Handles any USB errors.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void usbErrorHandler(object sender, UsbError e)
        {
        }
        #endregion
        /// <summary>
        /// Read the device using the device vendor request protocol.
        /// NOTE: This method reads ONLY the state of the device, it does not return a wave id or counter
        /// located in the response array.  This method may cause incorrect data reporting.
        /// </summary>
        private void readDevice(VRParams vr)
        {

            byte[] response = VendorRequestIn((byte)vr, READ_SIZE);
            if (response != null)
            {
                if (response.Length > 0)
                {
                    OnDataReceived(new DataReceivedEventArgs((byte)vr, response));
                }
            }
            else
            {
                // A null response means the device is closed or the transfer failed, which is
                // treated as a disconnect.
                disconnect();
            }

        }

        /// <summary>
        /// Parse a generic string out of the data packet.
        /// </summary>
        /// <param name="data">data packet</param>
        /// <returns>string value</returns>
        private string parseString(byte[] data)
        {
            if (data == null)
            {
                return "NULL";
            }
            return System.Text.Encoding.Default.GetString(data);
        }

        /// <summary>
        /// Parse a generic float out of the data packet.
        /// All float values within the API were defined in little endian format.
        /// </summary>
        /// <param name="data">data packet</param>
        /// <returns>float value</returns>
        private float parseFloat(byte[] data)
        {
            if (data == null)
            {
                return 0.0f;
            }

            if (data.Length < 4)
            {
                return 0.0f;
            }

            return BitConverter.ToSingle(data, 0);
        }

        

        /// <summary>
        /// Write a string via the usb accessory protocol.
        /// </summary>
        /// <param name="vendorRequest">The vendor request code associated with the message</param>
        /// <param name="str">The string to send</param>
        private int writeString(int vendorRequest, string str)
        {
            // The string is null-terminated for the request code; the overload below ends it with
            // a newline instead.
            str += "\0";
            byte[] buffer = System.Text.Encoding.Default.GetBytes(str);
            return VendorRequestOut(vendorRequest, ref buffer);
        }
        private int writeString(string str)
        {
            str += Util.NewLine;
            byte[] buffer = System.Text.Encoding.Default.GetBytes(str);
            return VendorRequestOut((int)VRParams.Set_Command, ref buffer);
        }

        /// <summary>
        /// Sends a request via USB.
        /// </summary>
        /// <param name="request">Request code</param>
        /// <param name="buffer">Byte buffer to transmit across usb</param>
        /// <returns>Length of data sent on success, -1 if the device is not open or the transfer fails</returns>
        public int VendorRequestOut(int request, ref byte[] buffer)
        {
            if (device == null)
                return -1;

            // device.Device is not null-checked here, unlike VendorRequestIn.
            if (device.Device.IsOpen == false)
                return -1;

            return SendVendorRequest(UsbDirection.OUT, request, ref buffer);
        }

        /// <summary>
        /// Sends a request via USB.  Returns the length of the buffer
        /// based on the maximum number of bytes expected to be returned
        /// by the remote usb peripheral.
        /// </summary>
        /// <param name="request">Request code</param>
        /// <param name="maxResponseSize">Maximum number of bytes expected to be returned by the remote instrument</param>
        /// <returns>Byte buffer returned by the peripheral</returns>
        public byte[] VendorRequestIn(int request, int maxResponseSize)
        {
            if (device == null)
                return null;

            if (device.Device == null)
                return null;
            if (device.Device.IsOpen == false)
                return null;

            byte[] buffer = new byte[maxResponseSize];
            int count = SendVendorRequest(UsbDirection.IN, request, ref buffer);

            //Sometimes, the LibUSB doesnt handle device disconnection correctly.
            //This is quite the hack for this instance.
            if (count < 0)
            {
                return null;
            }

            // The result is trimmed to the bytes actually received, for example 5 of 64.
            if (count < buffer.Length)
            {
                byte[] tempBuffer = new byte[count];
                Buffer.BlockCopy(buffer, 0, tempBuffer, 0, count);
                buffer = tempBuffer;
            }

            return buffer;
        }

        public int SendVendorRequest(UsbDirection direction, int request, ref byte[] buffer)
        {
            // The 1000 ms timeout is passed on but never used by the transfer.
            return this.SendVendorRequest(direction, request, ref buffer, 1000);
        }

        public int SendVendorRequest(UsbDirection direction, int request, ref byte[] buffer, int timeout)
        {
            // bmRequestType is the vendor type bits (0x40) plus the direction bit. For example, IN
            // gives 0xC0 and OUT gives 0x40, addressed to the device. wValue, wIndex and wLength
            // are 0.
            byte requestType = (byte)((int)UsbType.VENDOR | (int)direction);
            UsbSetupPacket pkt = new UsbSetupPacket(
                requestType, (byte)request, 0, 0, 0);

            int bytes_sent;


            bool retCode = device.Device.ControlTransfer(ref pkt, buffer, buffer.Length, out bytes_sent);
            // A failed transfer is reported as -1, as when the device is not open.
            if (!retCode)
            {
                return -1;
            }
            if (bytes_sent > 0)
            {
                return bytes_sent;
            }

            return 0;
        }

        #region USB SubSystem Control
        #region Constructor

        #endregion
        #region Synchronization_Methods
        /// <summary>
        /// Begin reading of a serial port
        /// </summary>
        private void BeginRead()
        {
            //create the queues
            inQ = new Queue<byte>();
            outQ = new Queue<byte>();

            //create the background worker thread.
            bw = new BackgroundWorker();
            bw.WorkerReportsProgress = true;
            bw.DoWork += bw_DoWork;
            readWriting = true;
            bw.RunWorkerAsync();
        }
        /// <summary>
        /// Stop reading over a serial port
        /// </summary>
        private void EndRead()
        {
        }
#endregion
        #region Background_Worker
        /// <summary>
        /// Poll cycle: CHECK_READY asks 0xA2 whether a reply is pending. If it is, READ_DEVICE
        /// reads 0xA1 and SEND_ACK acknowledges with 0xA3. Otherwise any queued command is sent
        /// with SEND_RESPONSE. Each pass sleeps 20 ms, plus 50 ms when idle.
        /// </summary>
        void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            byte[] rx = new byte[1];
            byte[] zByte = {0x00};
            string replyString;
            int written;

            while(readWriting)
            {
                if (device.Device == null)
                {
                    disconnect();
                    return;
                }
                if (device.Device.IsOpen == true)
                {
                    Thread.Sleep(20);

                    try
                    {
                        if (STATE != PSTATE)
                        {
                            PSTATE = STATE;
                        }
                        switch (STATE)
                        {
                            /* Query Response Ready Flag */
                            case (byte)USB_SUBSYSTEM_STATES.CHECK_READY:
                                // An empty or null answer here is treated as the device going
                                // away.
                                rx = VendorRequestIn((int)VRParams.Get_ResponsePending, 1);
                                if (rx != null)
                                {
                                    if (rx.Length > 0)
                                    {
                                        if (rx[0] == 1)
                                        {
                                            STATE = (byte)USB_SUBSYSTEM_STATES.READ_DEVICE;
                                        }
                                        else
                                            if (sendNow == 1)
                                            {
                                                sendNow = 0;
                                                STATE = (byte)USB_SUBSYSTEM_STATES.SEND_RESPONSE;
                                            }
                                            else
                                            {
                                                Thread.Sleep(50);
                                                continue;
                                            }
                                            
                                    }
                                    else
                                    { 
                                        disconnect();
                                        continue;
                                    }

                                }
                                else
                                {
                                    disconnect();
                                    continue;
                                }
                            
                                break;
                            case (byte)USB_SUBSYSTEM_STATES.SEND_ACK:
                                // An unacknowledged reply would stay pending and be read twice.
                                if (VendorRequestOut((int)VRParams.Set_ResponseReceived, ref zByte) < 0)
                                {
                                    disconnect();
                                    continue;
                                }
                                STATE = (byte)USB_SUBSYSTEM_STATES.CHECK_READY;
                                break;
                            case (byte)USB_SUBSYSTEM_STATES.READ_DEVICE:
                                // A failed read gives null and is treated as the device going
                                // away, so nothing is acknowledged.
                                RXBytes = VendorRequestIn((int)VRParams.Get_Response, READ_SIZE);
                                if (RXBytes == null)
                                {
                                    disconnect();
                                    continue;
                                }

                                NumRXBytes = RXBytes.Length;
                                //lock the queue
                                lock (inQLock)
                                    for (int x = 0; x < NumRXBytes; x++)
                                    {
                                        inQ.Enqueue(RXBytes[x]);
                                    }//for
                            
                            
                                STATE = (byte)USB_SUBSYSTEM_STATES.SEND_ACK;
                                break;
                            case (byte)USB_SUBSYSTEM_STATES.SEND_RESPONSE:
                                replyString = String.Empty;
                                lock (outQLock)
                                {
                                    while (outQ.Count > 0)
                                    {
                                        replyString += ((char)outQ.Dequeue());
                                    }
                                    // Written while holding outQLock so sendString cannot add
                                    // bytes between draining and writing. sendNow is cleared
                                    // before this point, so text queued after that clear waits for
                                    // a later sendString call.
                                    written = writeString(replyString);
                                }
                                // A command the device did not take is not lost silently: the
                                // module disconnects, outside outQLock.
                                if (written < 0)
                                {
                                    disconnect();
                                    continue;
                                }
                            
                                STATE = (byte)USB_SUBSYSTEM_STATES.CHECK_READY;
                                break;
                            // Nothing is done in this state; the loop ends because close_USB also
                            // cleared readWriting.
                            case (byte)USB_SUBSYSTEM_STATES.FINISHED:
                                STATE = (byte)USB_SUBSYSTEM_STATES.FINISHED;
                                break;
                        }//switch                   
                        continue;
                    }
                    catch
                    {
                        // Any exception ends polling and disconnects, so the hub drops the module.
                        disconnect();
                        continue;
                    }
                }
                //lets handle the device disconnecting in the middle of a transaction
                disconnect();
            }//while
        }
        #endregion
#endregion
            #region Delegates / Events
        public class DataReceivedEventArgs : EventArgs
        {
            public byte VR;
            public byte[] data;
            public DataReceivedEventArgs(byte vr, byte[] data)
            {
                this.VR = vr;
                this.data = data;
            }
        }
        private event EventHandler<DataReceivedEventArgs> DataReceived;
            #endregion
            #region event invocators

        /// <summary>
        /// Fires the Data recieved event for the specified datacontext.
        /// </summary>
        /// <param name="e">The REFERENCE to the data context containing useful information.</param>
        /// 
        private void OnDataReceived(DataReceivedEventArgs e)
        {
            EventHandler<DataReceivedEventArgs> handle = DataReceived;
            if (handle != null)
                handle(this, e);
        }

        #endregion
            #region User Implementation of Events
        private void USB_DataReceived(object sender, DataReceivedEventArgs e)
        {
            // The decoded text is not used further.
            if (e.VR == (byte)VRParams.Get_Response)
            {
                if (e.data.Length > 0)
                {
                    string received = Util.bytes2string(e.data);
                }
            }
        }
            #endregion        
        #endregion

        #region USB Interface Data members

        #region USB_ENUMS
        public enum UsbDirection
        {
            IN = 0x80,
            OUT = 0x00
        }
        public enum UsbRecip
        {
            DEVICE = 0x00,
            INTERFACE = 0x01,
            ENDPOINT = 0x02,
            OTHER = 0x03
        }
        public enum UsbType
        {
            /// <summary>
            /// Values sit in bits 5-6 of bmRequestType.
            /// </summary>
            STANDARD = (0x00 << 5),
            CLASS = (0x01 << 5),
            VENDOR = (0x02 << 5),
            RESERVED = (0x03 << 5)
        }
        #endregion
        /*The following enums are redefinitions of the 
         the VendorRequest Enum classes, style adjusted for this static context*/
        #region USB_Vendor_Request_Enumerations
        /*These are essentially the legal queries of the VA-Peripherals*/
        public enum VRParams
        {
            Set_Command = 0xA0,
            Get_Response = 0xA1,
            Get_ResponsePending = 0xA2,
            Set_ResponseReceived= 0xA3
        }
        #endregion

        /*This is what the precursor object/driver thread monitors to determine
         state of the various USB interfaces.*/
        #region USBSubSystem_Enumerations
         private enum USB_SUBSYSTEM_STATES
        {
            /// <summary>
            /// The values are compared as bytes against STATE; 4 and 5 are unused.
            /// </summary>
            CHECK_READY = 0,
            SEND_ACK = 1,
            READ_DEVICE = 2,
            SEND_RESPONSE = 3,
            FINISHED = 6,
         }
        #endregion
#endregion
    }            
}
