using System;
using System.Collections.Generic;

namespace UsbHidDeviceInterface
{
    /// <summary>
    /// A USB HID device, handed in by the library's caller.
    /// </summary>
    public interface IUsbHidDevice
    {
        bool HasGnProtocolSupport { get; }
        IEnumerable<ITopLevelCollection> TopLevelCollections { get; }
        event EventHandler DeviceRemoved;
    }

    /// <summary>
    /// One top-level collection of a HID device, named by its main usage page.
    /// </summary>
    public interface ITopLevelCollection
    {
        int MainUsagePage { get; }
        bool IsOpen { get; }
        void Open();
        void Close();
        event EventHandler<HidValueArrayInputEventArgs> ValueArrayInputReceived;
        void SetHidValueArrayOutput(int usagePage, int usage, byte[] value);
    }

    public class UsageInfo
    {
        public int UsagePage { get; set; }
        public int Usage { get; set; }
    }

    /// <summary>
    /// One input report of a value array, with the usage it was received on.
    /// </summary>
    public class HidValueArrayInputEventArgs : EventArgs
    {
        public int MainUsagePage { get; set; }
        public UsageInfo UsageInfo { get; set; }
        public byte[] Value { get; set; }
    }

    public class DeviceRemovedException : Exception
    {
        public DeviceRemovedException()
            : base("The device has been removed")
        {
        }
    }
}
