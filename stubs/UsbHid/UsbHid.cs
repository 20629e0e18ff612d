// Stand-in for the UsbHid device-discovery library that USB.cs imports and no package registry
// serves: only what USB.cs calls, with the work handed to HidSharp's local device list.
using System;
using System.Collections.Generic;
using System.Linq;
using HidSharp;
using UsbHid.USB.Structures;

namespace UsbHid.USB.Structures
{
    public struct DeviceInformationStructure
    {
        public ushort TargetVendorId { get; set; }
        public ushort TargetProductId { get; set; }
        public bool IsDeviceAttached { get; set; }
    }
}

namespace UsbHid.USB.Classes
{
    public static class DeviceDiscovery
    {
        public static void FindTargetDevice(ref DeviceInformationStructure information)
        {
            information.IsDeviceAttached = DeviceList.Local.GetHidDevices(information.TargetVendorId, information.TargetProductId).Any();
        }
    }

    /// <summary>
    /// Raises DeviceAttached or DeviceDetached when HidSharp's device list changes and a HID device
    /// has appeared or gone.
    /// </summary>
    public static class DeviceChangeNotifier
    {
        public static event Action DeviceAttached;
        public static event Action DeviceDetached;

        private static HashSet<string> paths = CurrentPaths();

        static DeviceChangeNotifier()
        {
            DeviceList.Local.Changed += (sender, e) =>
            {
                HashSet<string> now = CurrentPaths();
                bool attached = now.Except(paths).Any();
                bool detached = paths.Except(now).Any();
                paths = now;
                if (attached && DeviceAttached != null) DeviceAttached();
                if (detached && DeviceDetached != null) DeviceDetached();
            };
        }

        private static HashSet<string> CurrentPaths()
        {
            return new HashSet<string>(DeviceList.Local.GetHidDevices().Select(d => d.DevicePath));
        }
    }
}
