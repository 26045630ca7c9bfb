// Stands in for LibUsbDotNet's registry of attached devices. The bus is a stand-in too: the folder
// named by USB_STANDIN_BUS, one file a device, whose name is the symbolic name and whose text holds
// the vendor and product IDs in hex, e.g. "201a 0003".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace LibUsbDotNet.LibUsb
{
    public class LibUsbRegistry
    {
        private readonly string file;
        private readonly UsbDevice device;

        public readonly int Vid;
        public readonly int Pid;
        public readonly string SymbolicName;

        private LibUsbRegistry(string file, int vid, int pid)
        {
            this.file = file;
            Vid = vid;
            Pid = pid;
            SymbolicName = Path.GetFileName(file);
            device = new UsbDevice(this);
        }

        /// <summary>
        /// The same device while its file exists, null once the file is gone (unplugged).
        /// </summary>
        public UsbDevice Device
        {
            get { return File.Exists(file) ? device : null; }
        }

        /// <summary>
        /// One entry a device file, in name order; a file whose text is not yet two hex numbers
        /// is passed over.
        /// </summary>
        public static List<LibUsbRegistry> DeviceList
        {
            get
            {
                List<LibUsbRegistry> list = new List<LibUsbRegistry>();
                string bus = BusFolder();
                if (!Directory.Exists(bus))
                {
                    return list;
                }
                string[] files = Directory.GetFiles(bus);
                Array.Sort(files, StringComparer.Ordinal);
                foreach (string file in files)
                {
                    string[] ids;
                    try
                    {
                        ids = File.ReadAllText(file).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    }
                    catch (IOException)
                    {
                        continue; // unplugged while the bus was read
                    }
                    int vid, pid;
                    if (ids.Length == 2
                        && int.TryParse(ids[0], NumberStyles.HexNumber, null, out vid)
                        && int.TryParse(ids[1], NumberStyles.HexNumber, null, out pid))
                    {
                        list.Add(new LibUsbRegistry(file, vid, pid));
                    }
                }
                return list;
            }
        }

        /// <summary>
        /// With no bus named, the USB library is missing, as when its native library is not
        /// installed.
        /// </summary>
        internal static string BusFolder()
        {
            string bus = Environment.GetEnvironmentVariable("USB_STANDIN_BUS");
            if (string.IsNullOrEmpty(bus))
            {
                throw new DllNotFoundException("USB_STANDIN_BUS names no stand-in USB bus");
            }
            return bus;
        }
    }
}
