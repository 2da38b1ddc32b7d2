// A stand-in for a USB HID device, used by the example and the tests because no real device can
// be had here. It knows nothing of GN Protocol packets: its user plays the device's part.
using System;
using System.Collections.Generic;

namespace UsbHidDeviceInterface.StandIn
{
    public class StandInUsbHidDevice : IUsbHidDevice
    {
        public bool HasGnProtocolSupport { get; set; }
        public IEnumerable<ITopLevelCollection> TopLevelCollections { get; set; }
        public event EventHandler DeviceRemoved;

        /// <summary>
        /// Reports the device as removed, as its host does when it is unplugged.
        /// </summary>
        public void Remove()
        {
            DeviceRemoved?.Invoke(this, EventArgs.Empty);
        }
    }

    public class StandInTopLevelCollection : ITopLevelCollection
    {
        public StandInTopLevelCollection(int mainUsagePage)
        {
            MainUsagePage = mainUsagePage;
        }

        public int MainUsagePage { get; }
        public bool IsOpen { get; private set; }
        public event EventHandler<HidValueArrayInputEventArgs> ValueArrayInputReceived;

        /// <summary>
        /// Called with the usage page, usage and report of each output written to the collection.
        /// </summary>
        public Action<int, int, byte[]> OutputWritten { get; set; }

        public void Open()
        {
            IsOpen = true;
        }

        public void Close()
        {
            IsOpen = false;
        }

        public void SetHidValueArrayOutput(int usagePage, int usage, byte[] value)
        {
            OutputWritten?.Invoke(usagePage, usage, value);
        }

        /// <summary>
        /// Delivers bytes as the device sends them on the given usage: in input reports of the given
        /// length, the last one padded with zeros.
        /// </summary>
        public void ReceiveInput(int usagePage, int usage, byte[] bytes, int reportLength)
        {
            for (int offset = 0; offset < bytes.Length; offset += reportLength)
            {
                var report = new byte[reportLength];
                Array.Copy(bytes, offset, report, 0, Math.Min(reportLength, bytes.Length - offset));
                ValueArrayInputReceived?.Invoke(this, new HidValueArrayInputEventArgs
                {
                    MainUsagePage = MainUsagePage,
                    UsageInfo = new UsageInfo { UsagePage = usagePage, Usage = usage },
                    Value = report
                });
            }
        }
    }
}
