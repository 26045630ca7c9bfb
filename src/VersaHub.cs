using System;
using System.Runtime.CompilerServices;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using LibUsbDotNet.DeviceNotify;
using LibUsbDotNet.LibUsb;


namespace VersaUSB
{
    /// <summary>
    /// Finds modules with the fixed vendor and product IDs, keeps a stable module ID per device
    /// path, and raises connect or disconnect events when a rescan finds a module added or gone.
    /// </summary>
    public class VersaHub
    {

        const UInt16 VID = 0x201a;
        const UInt16 PID = 0x0003;


        /// <summary>
        /// Kept in a field so the notifier, and the rescan it triggers on every device change,
        /// lasts as long as this hub.
        /// </summary>
        private IDeviceNotifier dn;
        public event EventHandler<VersaConnEventArgs> OnVersaConnect;
        public event EventHandler<VersaDisconnEventArgs> OnVersaDisconnect;
        

        public class VersaConnEventArgs : EventArgs
        {
            /// <summary>
            /// Module ID, the slot of the device path in PathTable, not the slot of the module in
            /// Modules.
            /// </summary>
            public int moduleID;
            public VersaConnEventArgs(int MODULEID)
            {
                this.moduleID = MODULEID;
            }
        }

        public class VersaDisconnEventArgs : EventArgs
        {
            public int moduleID;
            public VersaDisconnEventArgs(int MODULEID)
            {
                this.moduleID = MODULEID;
            }
        }

        //This Number is Huge because it is arbitrarily set
        //to make sure all possible module indexes can have 
        //at least one class instance.
        private LaserDevice[] Modules = new LaserDevice[128];

        //This is a list of device Paths with a max size arbitrarily
        //Set based on the maximum number of Versa nodes
        private string[] DevicePaths = new string[128];

        //Path Table is arbitrarily sized, and needs to hold more
        //paths than could ever happen realistically, ie, more ids than
        //versa-nodes.
        private string[] PathTable = new string[128];

        /// <summary>
        /// Counts paths found by the latest scan; DevicePaths is cleared and refilled on every
        /// rescan.
        /// </summary>
        private int getDeviceCount()
        {
            int count = 0;
            for (int i = 0; i < 128; i++)
            {
                if (DevicePaths[i] != null) { count++; }
            }
            return count;
        }

        private int getModuleCount()
        {
            int retVal = 0;
            for (int i = 0; i < 128; i++)
            {
                if (Modules[i] != null) retVal++;
            }
            return retVal;
        }

        /// <summary>
        /// Counts live LaserDevice slots, so a module whose USB link failed to open still counts
        /// until a rescan drops it.
        /// </summary>
        public int VersaCount
        {
            get { return getModuleCount(); }
        }

        /// <summary>
        /// The handlers are subscribed here so that raising OnVersaConnect and OnVersaDisconnect
        /// inside loadDevices never hits a null event. A missing native USB library throws
        /// DllNotFoundException, which is swallowed, leaving the hub with no modules and no
        /// notifier.
        /// </summary>
        public void InitVersaHub()
        {
            try
            {
                OnVersaConnect += OnVersaConn;
                OnVersaDisconnect += OnVersaDisconn;
                dn = DeviceNotifier.OpenDeviceNotifier();
                dn.OnDeviceNotify += deviceNotifyHandler;
                loadDevices();
            }
            catch (DllNotFoundException)
            {
            }  
        }


        /// <summary>
        /// Send a string to a laseraxeon class instance
        /// </summary>
        /// <param name="moduleId"> The Virtual ID of the module that will receive the message, eg, the local ID</param>
        /// <param name="StringToSend">The string to send to the laser module</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void VersaSend(int moduleId, string StringToSend)
        {
            // moduleId indexes PathTable directly, so it must lie between 0 and 127 or the lookup
            // throws.
            int idx = getModuleIndexFromModuleId(moduleId);
            if(idx < 0 ) return;

            if (Modules != null)
            {
                if (Modules[idx] != null)
                {
                    Modules[idx].sendString(StringToSend);
                }
            }
        }
        
        [MethodImpl(MethodImplOptions.Synchronized)]
        public string VersaGetReply(int moduleId)
        {
            int idx = getModuleIndexFromModuleId(moduleId);
            // "ERROR" is returned when the ID is unknown or the module is gone; an empty but live
            // module returns "EMPTY" from LaserDevice.
            if (idx < 0) return "ERROR";

            if (Modules != null)
            {
                if (Modules[idx] != null)
                {
                    return Modules[idx].getReply();
                }
                else return "ERROR";
            }
            else return "ERROR";
        }

        protected internal void OnVersaConn(object sender, VersaConnEventArgs e)
        {
        }

        protected internal void OnVersaDisconn(object sender, VersaDisconnEventArgs e)
        {
            
        }

        /// <summary>
        /// Any device change, of any kind, triggers a full rescan; the notice itself is only
        /// logged.
        /// </summary>
        protected internal void deviceNotifyHandler(object sender, DeviceNotifyEventArgs e)
        {
            Console.WriteLine(e.Object.ToString());
            loadDevices();
        }


        /// <summary>
        /// Returns -1 when the slot is empty or its path was never recorded. ModuleIdx must lie
        /// between 0 and 127.
        /// </summary>
        protected internal int getModuleIdFromModuleIndex(int ModuleIdx)
        {
            //Let's get the modile ID from pathtable based on Module Path.
            for (int i = 0; i < 128; i++)
            {
                if ((Modules[ModuleIdx] != null) && (PathTable[i] != null))
                {
                    if (Modules[ModuleIdx].Path == PathTable[i])
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// The same path always maps to the same PathTable slot, so a module keeps its ID across
        /// unplug and replug even though its Modules slot may change.
        /// </summary>
        protected internal int getModuleIndexFromModuleId(int ModuleId)
        {
            //Let's get the Index in the module array for this device
            //From the Path Information
            for (int i = 0; i < 128; i++)
            {
                if ((Modules[i] != null) && (PathTable[ModuleId] != null))
                {
                    if(Modules[i].Path==PathTable[ModuleId])
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// PathTable only grows. Paths are never removed, so once 128 distinct paths have been
        /// seen, a new path is silently not added and its module gets ID -1.
        /// </summary>
        protected internal void addPathToTable(string myPath)
        {
            int i;
            bool found = false;

            //This checks to make sure the device isn't already in the pathtable
            for (i = 0; i < 128; i++)
            {
                if (myPath == PathTable[i])
                {
                    found = true;
                }
            }

            //If the device wasn't found, it is a new device, so add it
            if (!found)
            {
                for (i = 0; i < 128; i++)
                {
                    if (PathTable[i] == null)
                    {
                        PathTable[i] = myPath;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// idx must lie between 0 and 127; a slot that was never filled gives null.
        /// </summary>
        protected internal string indexToPath(int idx)
        {
            return PathTable[idx];
        }

        protected internal int pathToIndex(string path)
        {
            for (int i = 0; i < 128; i++)
            {
                if (path == PathTable[i])
                {
                    return i;
                }
            }
            return -1;
        }
/* This method mirrors the USBlib usage "Work with devices Method*/
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected internal void loadDevices()
        {
            // Order matters: paths are recorded in PathTable first so the new modules created in
            // the second pass already have an ID to report in their connect event.
            int i, j;
            bool found = false;
            int pathCounter=0;
            //First loop adds all the vers nodes to the path table
            //This table is only expanded than added to
            Array.Clear(DevicePaths, 0, DevicePaths.Length);

            // If more than 128 matching devices are listed, the DevicePaths write goes past the
            // end of the array.
            foreach (LibUsbRegistry usbRegistry in LibUsbRegistry.DeviceList)
            {
                if (usbRegistry.Vid == VID)
                {
                    if (usbRegistry.Pid == PID)
                    {
                        addPathToTable(usbRegistry.SymbolicName);
                        DevicePaths[pathCounter] = usbRegistry.SymbolicName;
                        pathCounter++;
                    }
                }
            }
            //Second, we should create LaserDevice classes for any
            //indexes in our module array that do not have a paired device.
            for (i = 0; i < 128; i++)
            {
                // Pass two: each scanned path with no LaserDevice gets one in the first free
                // Modules slot. When DevicePaths[i] is null, found stays false but nothing is
                // created.
                found = false;
                for (j = 0; j < 128; j++)
                {
                    if (Modules[j] != null)
                    {
                        if (Modules[j].device != null)
                        {
                            if (Modules[j].device.SymbolicName == DevicePaths[i])
                            {
                                found = true;
                            }
                        }
                    }
                }
                if (!found)
                {
                    for (j = 0; j < 128; j++)
                    {
                        if (DevicePaths[i] != null && Modules[j] == null)
                        {
                            // If the device has vanished between the scan and this lookup, the
                            // rest of the rescan is abandoned, including the removal pass; the
                            // next notice rescans.
                            if (getLibUsbRegistryFromPath(DevicePaths[i]) == null) { return; }
                            // Constructing a LaserDevice opens the device and starts its polling
                            // worker.
                            Modules[j] = new LaserDevice(this, getLibUsbRegistryFromPath(DevicePaths[i]));
                            Console.WriteLine("Device Found: " + getModuleIdFromModuleIndex(j).ToString());

                            OnVersaConnect(this, new VersaConnEventArgs(getModuleIdFromModuleIndex(j)));
                            break;
                        }
                    }
                }
            }
            //Finally, we should check for any laser devices that doesn't have a backing usb device, and remove it.
            for (j = 0; j < 128; j++)
            {
                // Pass three: any module whose path was not seen in this scan is reported
                // disconnected and its slot freed. The ID is taken before the slot is cleared,
                // because the lookup needs Modules[j].
                if (Modules[j] != null)
                {
                    found = false;
                    for (i = 0; i < 128; i++)
                    {
                        if (Modules[j].device != null)
                        {
                            if (Modules[j].device.SymbolicName == DevicePaths[i])
                            {
                                found = true;
                            }
                        }
                    }
                    if (!found)
                    {
                        Console.WriteLine("Device Removed: " + getModuleIdFromModuleIndex(j).ToString());
                        OnVersaDisconnect(this, new VersaDisconnEventArgs(getModuleIdFromModuleIndex(j)));
                        Modules[j] = null;
                    }
                }
            }
        }

        private LibUsbRegistry getLibUsbRegistryFromPath(string path)
        {
            foreach (LibUsbRegistry usbRegistry in LibUsbRegistry.DeviceList)
            {
                if (path == usbRegistry.SymbolicName)
                {
                    return usbRegistry;
                }
            }
            return null;
        }

        /// <summary>
        /// Called from a module's own worker when its link fails. It matches by path, frees only
        /// the first matching slot, and raises the disconnect event on that worker thread. It holds
        /// the hub's lock, as a rescan, VersaSend and VersaGetReply do, so none of them sees a slot
        /// emptied between its check and its use.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected internal void removeDevice(LibUsbRegistry DEVICE)
        {
            for (int i = 0; i < 128; i++)
            {
                if (Modules[i] != null && DEVICE.Device != null)
                {
                    if (DEVICE.Device.UsbRegistryInfo.SymbolicName == Modules[i].Path)
                    {
                        OnVersaDisconnect(this, new VersaDisconnEventArgs(getModuleIdFromModuleIndex(i)));
                        Modules[i] = null;
                        return;
                    }
                }

            }
            return;
        }
    }
}
