// Stand-in for FEIG's reader SDK: the USB scan (FEDM.Core) and USB events (OBID). The readers
// attached are the device IDs listed in FEIG_USB_READERS, separated by ';'; the list is watched
// while the process runs, so changing it plugs readers in or out.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using FEDM.Core;

namespace FEDM.Core
{
    public class UsbScanInfo
    {
        public long deviceID;
    }

    public class UsbManager
    {
        public static UsbManager Instance { get; } = new UsbManager();

        private List<UsbScanInfo> scanList = new List<UsbScanInfo>();

        internal static List<long> AttachedDeviceIDs()
        {
            string readers = Environment.GetEnvironmentVariable("FEIG_USB_READERS") ?? "";
            return readers.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(long.Parse).ToList();
        }

        public void Scan(uint scanFlags)
        {
            scanList = AttachedDeviceIDs().Select(id => new UsbScanInfo { deviceID = id }).ToList();
        }

        public List<UsbScanInfo> GetScanList()
        {
            return scanList;
        }
    }
}

namespace OBID
{
    public enum FeUsbEventCode
    {
        ReaderConnect,
        ReaderDisconnect
    }

    public interface FeUsbListener
    {
        void OnConnectReader(int DeviceHdl, long DeviceID);
        void OnDisConnectReader(int DeviceHdl, long DeviceID);
    }

    /// <summary>
    /// From the first listener on, a timer compares the attached device IDs every 100 ms with
    /// those seen before and tells the listeners of each reader plugged in or out.
    /// </summary>
    public class FeUsb
    {
        private static readonly List<(FeUsbListener Listener, int EventCode)> listeners = new List<(FeUsbListener, int)>();
        private static List<long> seen;
        private static Timer timer;

        public void AddEventListener(int deviceHdl, FeUsbListener listener, int eventCode)
        {
            lock (listeners)
            {
                if (!listeners.Contains((listener, eventCode)))
                {
                    listeners.Add((listener, eventCode));
                }
                if (timer == null)
                {
                    seen = UsbManager.AttachedDeviceIDs();
                    timer = new Timer(_ => Watch(), null, 100, 100);
                }
            }
        }

        private static void Watch()
        {
            lock (listeners)
            {
                List<long> attached = UsbManager.AttachedDeviceIDs();
                List<long> pluggedIn = attached.Except(seen).ToList();
                List<long> pluggedOut = seen.Except(attached).ToList();
                foreach (var (listener, eventCode) in listeners)
                {
                    if (eventCode == (int)FeUsbEventCode.ReaderConnect)
                    {
                        pluggedIn.ForEach(id => listener.OnConnectReader(0, id));
                    }
                    else if (eventCode == (int)FeUsbEventCode.ReaderDisconnect)
                    {
                        pluggedOut.ForEach(id => listener.OnDisConnectReader(0, id));
                    }
                }
                seen = attached;
            }
        }
    }
}
