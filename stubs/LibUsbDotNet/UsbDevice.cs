// Stands in for LibUsbDotNet's UsbDevice. The device behind it is a plain stand-in for a laser
// module that answers each command with its own text (an echo), over the vendor requests
// 0xA0 (Set_Command, OUT), 0xA1 (Get_Response, IN), 0xA2 (Get_ResponsePending, IN) and
// 0xA3 (Set_ResponseReceived, OUT).
using System;
using System.Collections.Generic;
using LibUsbDotNet.LibUsb;
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
    public class UsbError : EventArgs
    {
    }

    public class UsbDevice
    {
        public static event EventHandler<UsbError> UsbErrorEvent;

        private readonly LibUsbRegistry registry;
        private volatile bool open;

        // The stand-in module: reply bytes that wait, and how many of them the last 0xA1 gave.
        private readonly List<byte> reply = new List<byte>();
        private int given;

        internal UsbDevice(LibUsbRegistry registry)
        {
            this.registry = registry;
        }

        public LibUsbRegistry UsbRegistryInfo
        {
            get { return registry; }
        }

        public bool IsOpen
        {
            get { return open && registry.Device != null; }
        }

        public bool Open()
        {
            open = registry.Device != null;
            return open;
        }

        public bool Close()
        {
            open = false;
            return true;
        }

        public bool ControlTransfer(ref UsbSetupPacket setupPacket, byte[] buffer, int bufferLength, out int lengthTransferred)
        {
            bool isIn = (setupPacket.RequestType & 0x80) != 0;
            bool ok = true;
            lengthTransferred = 0;
            lock (reply)
            {
                if (!IsOpen)
                {
                    ok = false;
                }
                else if (setupPacket.Request == 0xA0 && !isIn)
                {
                    for (int i = 0; i < bufferLength; i++)
                    {
                        reply.Add(buffer[i]);
                    }
                    lengthTransferred = bufferLength;
                }
                else if (setupPacket.Request == 0xA2 && isIn && bufferLength > 0)
                {
                    buffer[0] = (byte)(reply.Count > 0 ? 1 : 0);
                    lengthTransferred = 1;
                }
                else if (setupPacket.Request == 0xA1 && isIn)
                {
                    given = Math.Min(bufferLength, reply.Count);
                    reply.CopyTo(0, buffer, 0, given);
                    lengthTransferred = given;
                }
                else if (setupPacket.Request == 0xA3 && !isIn)
                {
                    reply.RemoveRange(0, given);
                    given = 0;
                    lengthTransferred = bufferLength;
                }
                else
                {
                    ok = false;
                }
            }
            if (!ok)
            {
                EventHandler<UsbError> handler = UsbErrorEvent;
                if (handler != null)
                {
                    handler(this, new UsbError());
                }
            }
            return ok;
        }
    }
}
