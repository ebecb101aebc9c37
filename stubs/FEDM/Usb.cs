// Stand-in for FEIG's reader SDK: the USB scan (FEDM.Core) and USB events (OBID). The readers
// attached are the device IDs listed in FEIG_USB_READERS, separated by ';'.
using System;
using System.Collections.Generic;
using System.Linq;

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
    /// Keeps the listeners; no reader is hot-plugged here, so none is ever called.
    /// </summary>
    public class FeUsb
    {
        private readonly List<(int DeviceHdl, FeUsbListener Listener, int EventCode)> listeners = new List<(int, FeUsbListener, int)>();

        public void AddEventListener(int deviceHdl, FeUsbListener listener, int eventCode)
        {
            listeners.Add((deviceHdl, listener, eventCode));
        }
    }
}
