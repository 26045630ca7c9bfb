// Stands in for LibUsbDotNet's device notifier: watches the stand-in bus folder and raises one
// notice at a time for each device file created, changed or deleted.
using System;
using System.IO;
using LibUsbDotNet.LibUsb;

namespace LibUsbDotNet.DeviceNotify
{
    public interface IDeviceNotifier
    {
        event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify;
    }

    public class DeviceNotifyEventArgs : EventArgs
    {
        /// <summary>
        /// What happened, and to which device file, e.g. "Deleted laserA".
        /// </summary>
        public readonly object Object;

        public DeviceNotifyEventArgs(object what)
        {
            Object = what;
        }
    }

    public static class DeviceNotifier
    {
        public static IDeviceNotifier OpenDeviceNotifier()
        {
            return new BusNotifier(LibUsbRegistry.BusFolder());
        }

        private class BusNotifier : IDeviceNotifier
        {
            private readonly FileSystemWatcher watcher;
            private readonly object noticeLock = new object();

            public event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify;

            public BusNotifier(string bus)
            {
                // A bus folder that does not exist yet is an empty bus.
                Directory.CreateDirectory(bus);
                watcher = new FileSystemWatcher(bus);
                watcher.Created += notify;
                watcher.Changed += notify;
                watcher.Deleted += notify;
                watcher.EnableRaisingEvents = true;
            }

            private void notify(object sender, FileSystemEventArgs e)
            {
                lock (noticeLock)
                {
                    EventHandler<DeviceNotifyEventArgs> handler = OnDeviceNotify;
                    if (handler != null)
                    {
                        handler(this, new DeviceNotifyEventArgs(e.ChangeType + " " + e.Name));
                    }
                }
            }
        }
    }
}
