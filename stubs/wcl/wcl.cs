// Plain stand-in for the wcl Bluetooth radio library behind BluetoothService (a device stack that no
// package registry serves): only the members BluetoothService calls. It finds no radio and answers
// every discovery with WCL_E_BLUETOOTH_API_NOT_AVAILABLE, as the real library does with Bluetooth off.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace wcl
{
    public static class wclErrors
    {
        public const int WCL_E_SUCCESS = 0;
        public const int WCL_E_BLUETOOTH_API_NOT_AVAILABLE = 14;

        public static void wclShowError(int error)
        {
            Trace.WriteLine("wcl error " + error);
        }
    }

    public class wclAPI : IDisposable
    {
        public int Load() { return wclErrors.WCL_E_SUCCESS; }
        public int Unload() { return wclErrors.WCL_E_SUCCESS; }
        public void Dispose() { }
    }

    public class wclBluetoothRadio : IDisposable
    {
        public void Assign(wclBluetoothRadio radio) { }
        public void Dispose() { }
    }

    public class wclBluetoothRadios
    {
        private readonly List<wclBluetoothRadio> radios = new List<wclBluetoothRadio>();
        public int Count { get { return radios.Count; } }
        public wclBluetoothRadio this[int index] { get { return radios[index]; } }
    }

    public class wclBluetoothDevice
    {
        public string Address { get; set; }
        public string Name { get; set; }

        public int GetName(wclBluetoothRadio radio, ref string name)
        {
            name = Name;
            return wclErrors.WCL_E_SUCCESS;
        }
    }

    public class wclBluetoothDevices
    {
        private readonly List<wclBluetoothDevice> devices = new List<wclBluetoothDevice>();
        public uint Count { get { return (uint)devices.Count; } }
        public wclBluetoothDevice this[uint index] { get { return devices[(int)index]; } }
    }

    public class wclBluetoothDiscoveryCompleteEventArgs : EventArgs
    {
        public wclBluetoothRadio Radio { get; set; }
        public wclBluetoothDevices Devices { get; set; }
    }

    public class wclBluetoothDiscovery : IDisposable
    {
        public event EventHandler<wclBluetoothDiscoveryCompleteEventArgs> OnDiscoveryComplete;

        /// <summary>
        /// No radio is found, so the list stays empty.
        /// </summary>
        public int EnumRadios(wclBluetoothRadios radios) { return wclErrors.WCL_E_SUCCESS; }

        /// <summary>
        /// Without a Bluetooth stack no search starts and OnDiscoveryComplete is not raised.
        /// </summary>
        public int Discovery(wclBluetoothRadio radio, int seconds) { return wclErrors.WCL_E_BLUETOOTH_API_NOT_AVAILABLE; }

        public void Dispose() { OnDiscoveryComplete = null; }
    }
}
