/*
 * Finds nearby Bluetooth devices whose names start with "CA1510_" through the wcl library, pairs
 * each with a COM port read from WMI, and exchanges text commands with them over SerialPort.
 * InitializeService must run first, because it creates the discoverer, both device lists and the
 * radio that the other methods use. Discovery starts a scan, and its completion handler merges the
 * results into CurrentDeviceList and SessionDeviceList, then raises OnDiscoveryComplete. Connect
 * opens one SerialPort per device and hooks that device's DataReceived handler. The handler reads
 * a three-digit status from each incoming chunk and raises OnData or OnRawData with the session
 * Device for that address. The SendCommand methods build command strings and write them to the
 * open port.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using wcl;

namespace RALNERIA.App_Code.service
{
    /// <summary>
    /// Core of application Bluetooth communication
    /// </summary>
    public static class BluetoothService
    {
        /// <summary>
        /// The list handed to OnDiscoveryComplete. Entries survive later scans while their port is
        /// open. It is null until InitializeService runs.
        /// </summary>
        public static List<Device> CurrentDeviceList;
        /// <summary>
        /// Keyed by Bluetooth address. It keeps the Device last listed for each address for the
        /// whole session, and DataReceived raises its events with that object. Discovery writes it
        /// while the serial threads read it.
        /// </summary>
        static ConcurrentDictionary<String, Device> SessionDeviceList;
        static wclAPI api;
        static wclBluetoothDiscovery discoverer;
        static wclBluetoothRadio radio;

        public delegate void BluetoothDiscovery(List<Device> devices);
        public delegate void BluetoothConnection(Device device);
        public delegate void BluetoothDataReceived(Device device, String message);
        public delegate void BluetoothRawDataReceived(Device device, byte[] message);

        public static event BluetoothDiscovery OnDiscoveryComplete;
        public static event BluetoothConnection OnConnect;
        public static event BluetoothConnection OnConnectFail;
        public static event BluetoothConnection OnDisconnect;
        public static event BluetoothDataReceived OnData;
        public static event BluetoothRawDataReceived OnRawData;

        /// <summary>
        /// Initialize the WCL BluetoothLibrary
        /// </summary>
        public static void InitializeService()
        {
            // The discoverer is created before GetSelectedRadio runs at the end of this method,
            // because that method enumerates radios through it.
            api = new wclAPI();
            discoverer = new wclBluetoothDiscovery();
            discoverer.OnDiscoveryComplete += Discoverer_OnDiscoveryComplete;
            CurrentDeviceList = new List<Device>();
            SessionDeviceList = new ConcurrentDictionary<string, Device>();
            api.Load(); 
            radio = GetSelectedRadio();
        }

        /// <summary>
        /// Release current bluetooth state
        /// </summary>
        public static void CloseService()
        {
            // This needs InitializeService to have run first, because every field used here is
            // null before then.
            api.Unload();
            discoverer.Dispose();
            api.Dispose();
            radio.Dispose();
        }

        /// <summary>
        /// Method called when new discovery process complete
        /// To update CurrentDeviceList with latest devices find
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        static void Discoverer_OnDiscoveryComplete(object sender, wclBluetoothDiscoveryCompleteEventArgs e)
        {
            // With no subscriber, the whole scan result is ignored, and neither CurrentDeviceList
            // nor SessionDeviceList changes.
            if (OnDiscoveryComplete == null)
                return;

            // The keys have the parenthesised, colon-separated upper-case form built in
            // RecuperaPorte, and the lookup below compares them with the address the scan reports.
            Dictionary<String, String> portsPaired = BluetoothSerialPorts.RecuperaPorte();
            List<Device> DevicesBT = new List<Device>();

            for (uint i = 0; i < e.Devices.Count; i++)
            {
                BluetoothDevice BTDevice = new BluetoothDevice();
                Device device = new Device();

                string friendlyName = "";
                e.Devices[i].GetName(e.Radio, ref friendlyName);
                // A device without the prefix is skipped entirely, so it never reaches either
                // list.
                if (!friendlyName.StartsWith("CA1510_"))
                    continue;
                                
                device.FriendlyName = friendlyName;
                // The port is chosen in this order: the port WMI maps to the address, then the
                // port stored in the session for the address, then a bare "COM". A device left
                // with "COM" has no usable port number, so the Connect overload that takes a
                // number is the way to give it one.
                if (portsPaired.ContainsKey(e.Devices[i].Address))
                {
                    BTDevice.Port = portsPaired[e.Devices[i].Address];
                }
                else if (SessionDeviceList.Count > 0 && SessionDeviceList.ContainsKey(e.Devices[i].Address))
                {
                    BTDevice.Port = SessionDeviceList[e.Devices[i].Address].BTHDevice.Port;
                }
                else
                {
                    BTDevice.Port = "COM";
                }

                BTDevice.Address = e.Devices[i].Address;
                device.BTHDevice = BTDevice;
                DevicesBT.Add(device);

                // The first Device for an address is stored here. A later scan replaces it only
                // when it lists a new Device for the address below, so a port opened on the
                // listed object stays reachable from DataReceived.
                if (SessionDeviceList.Count == 0 || !SessionDeviceList.ContainsKey(e.Devices[i].Address))
                {
                        SessionDeviceList.TryAdd(device.BTHDevice.Address, device);
                }
            }
            
            // This pass walks backwards so that RemoveAt does not shift entries that are still
            // unvisited. A device missing from this scan is dropped only when its port is absent
            // or closed, so a connected device stays listed even when the scan misses it.
            for (int i = CurrentDeviceList.Count - 1; i >= 0; i--)
            {
                bool isInList = false;
                for (int j = 0; j < DevicesBT.Count; j++)
                {
                    if (DevicesBT[j].BTHDevice.Address == CurrentDeviceList[i].BTHDevice.Address)
                    {
                        isInList = true;
                        break;
                    }
                }
                if (!isInList)
                    if (CurrentDeviceList[i].BTHDevice != null && (CurrentDeviceList[i].BTHDevice.BTHSerialPort == null || !CurrentDeviceList[i].BTHDevice.BTHSerialPort.IsOpen))
                        CurrentDeviceList.RemoveAt(i);                
            }
            for (int i = 0; i < DevicesBT.Count; i++)
            {
                bool isInList = false;
                for (int j = 0; j < CurrentDeviceList.Count; j++)
                {
                    if (CurrentDeviceList[j].BTHDevice.Address == DevicesBT[i].BTHDevice.Address)
                    {
                        isInList = true;
                        break;
                    }
                }
                if (!isInList) 
                {
                    CurrentDeviceList.Add(DevicesBT[i]);
                    // This replaces the session entry for an address that left the list and came
                    // back, so DataReceived then reports the Device now shown to subscribers.
                    SessionDeviceList[DevicesBT[i].BTHDevice.Address] = DevicesBT[i];
                }
            }

            // Subscribers receive the shared list object itself, so later scans change the same
            // list they hold.
            OnDiscoveryComplete(CurrentDeviceList);
        }

        /// <summary>
        /// Make a new discovery process for the devices present in the area
        /// and rise the event OnDiscoveryComplete
        /// </summary>
        public static void Discovery()
        {
            if (radio != null)
            {
                // The result arrives later through Discoverer_OnDiscoveryComplete. When the
                // Bluetooth API is not available, subscribers get an empty list at once instead.
                // Any other error is shown through wclShowError, and no event is raised.
                int err = discoverer.Discovery(radio, 5);
                if (err == wclErrors.WCL_E_BLUETOOTH_API_NOT_AVAILABLE)
                { 
                    // Bluetooth non disponibile, può essere disabilitato sul PC
                    if (OnDiscoveryComplete != null) 
                        OnDiscoveryComplete(new List<Device>());
                }
                else if (err != wclErrors.WCL_E_SUCCESS)
                    wclErrors.wclShowError(err);
            }
        }

        /// <summary>
        /// Connect a Bluetooth Device
        /// </summary>
        /// <param name="device">Device to connect through its serial port</param>
        public static void Connect(Device device)
        {
            // A null or empty Port, or a name that the system does not list, ends in OnConnectFail
            // without any SerialPort being created. Every path raises OnConnect or OnConnectFail
            // when that event has subscribers.
            if (device.BTHDevice.Port != "" && SerialPort.GetPortNames().Contains(device.BTHDevice.Port))
            {
                if (device.BTHDevice.BTHSerialPort == null)
                {
                    device.BTHDevice.BTHSerialPort = new SerialPort(device.BTHDevice.Port);
                    // The port is set to 115200 baud, 8 data bits, no parity, one stop bit and no
                    // handshake, with 6-second read and write timeouts.
                    device.BTHDevice.BTHSerialPort.BaudRate = 115200;
                    device.BTHDevice.BTHSerialPort.DataBits = 8;
                    device.BTHDevice.BTHSerialPort.Handshake = Handshake.None;
                    device.BTHDevice.BTHSerialPort.Parity = Parity.None;
                    device.BTHDevice.BTHSerialPort.StopBits = StopBits.One;
                    device.BTHDevice.BTHSerialPort.WriteTimeout = 6000;
                    device.BTHDevice.BTHSerialPort.ReadTimeout = 6000;
                    // The handler is attached only when the SerialPort is first created, even if
                    // it fails to open, so reopening through the other branch finds it and does
                    // not add a second subscription.
                    device.BTHDevice.BTHSerialPort.DataReceived += device.BTHDevice.DataReceived;
                    // An exception from Open is swallowed, so a failure shows up only as IsOpen
                    // being false, which then leads to OnConnectFail.
                    try { device.BTHDevice.BTHSerialPort.Open(); } catch { }
                    if (device.BTHDevice.BTHSerialPort.IsOpen)
                    {
                        if (OnConnect != null)
                        {
                            OnConnect(device);
                        }
                    }
                    else if (OnConnectFail != null)
                    {
                        OnConnectFail(device);
                    }
                }
                else
                {
                    // An existing SerialPort keeps the name it was created with, so a change to
                    // Port after the first Connect does not reach it.
                    if (!device.BTHDevice.BTHSerialPort.IsOpen)
                    {
                        try { device.BTHDevice.BTHSerialPort.Open(); } catch { }
                    }
                    if (device.BTHDevice.BTHSerialPort.IsOpen)
                    {
                        if (OnConnect != null)
                        {
                            OnConnect(device);
                        }
                    }
                    else if (OnConnectFail != null)
                        OnConnectFail(device);
                }
            }
            else
            {
                if (OnConnectFail != null)
                    OnConnectFail(device);
            }
        }

        /// <summary>
        /// The number becomes the port name, so port 7 is checked and opened as "COM7". Port is
        /// overwritten only when a new SerialPort is made. An existing SerialPort is reopened as it
        /// is, and the number serves only for the existence check.
        /// </summary>
        public static void Connect(Device device, int port)
        {
            if (SerialPort.GetPortNames().Contains("COM" + port))
            {
                if (device.BTHDevice.BTHSerialPort == null)
                {
                    device.BTHDevice.Port = "COM" + port;
                    device.BTHDevice.BTHSerialPort = new SerialPort(device.BTHDevice.Port);
                    device.BTHDevice.BTHSerialPort.BaudRate = 115200;
                    device.BTHDevice.BTHSerialPort.DataBits = 8;
                    device.BTHDevice.BTHSerialPort.Handshake = Handshake.None;
                    device.BTHDevice.BTHSerialPort.Parity = Parity.None;
                    device.BTHDevice.BTHSerialPort.StopBits = StopBits.One;
                    device.BTHDevice.BTHSerialPort.WriteTimeout = 6000;
                    device.BTHDevice.BTHSerialPort.ReadTimeout = 6000;
                    device.BTHDevice.BTHSerialPort.DataReceived += device.BTHDevice.DataReceived;
                    try { device.BTHDevice.BTHSerialPort.Open(); } catch { }
                    if (device.BTHDevice.BTHSerialPort.IsOpen)
                    {
                        if (OnConnect != null)
                        {
                            OnConnect(device);
                        }
                    }
                    else if (OnConnectFail != null)
                    {
                        OnConnectFail(device);
                    }
                }
                else
                {
                    if (!device.BTHDevice.BTHSerialPort.IsOpen)
                    {
                        // Unlike the other Open calls in this class, this one has no try, so an
                        // exception from Open reaches the caller of Connect.
                        device.BTHDevice.BTHSerialPort.Open();
                    }
                    if (device.BTHDevice.BTHSerialPort.IsOpen)
                    {
                        if (OnConnect != null)
                        {
                            OnConnect(device);
                        }
                    }
                    else if (OnConnectFail != null)
                        OnConnectFail(device);
                }
            }
            else
            {
                if (OnConnectFail != null)
                    OnConnectFail(device);
            }
        }

        /// <summary>
        /// This is called from DataReceived when a chunk carries status 56, so it runs on the
        /// serial event thread, and so do OnDisconnect handlers. It does nothing when the port is
        /// absent or already closed.
        /// </summary>
        static void ManualDisconnect(Device device)
        {
            if (device.BTHDevice.BTHSerialPort != null && device.BTHDevice.BTHSerialPort.IsOpen)
            {
                device.BTHDevice.BTHSerialPort.Close();
                if (OnDisconnect != null)
                {
                    OnDisconnect(device);
                }
            }
        }

        /// <summary>
        /// This does not close the port. It sends the disconnect command, and the port is closed
        /// later, when DataReceived sees a reply with status 56. The result of SendCommand is
        /// ignored.
        /// </summary>
        public static void Disconnect(Device device)
        {
            if (device.BTHDevice.BTHSerialPort != null && device.BTHDevice.BTHSerialPort.IsOpen)
            {
                SendCommand(device, BTCmd_Disconnect);
            }
        }

        /// <summary>
        /// Check if bluetooth is connect to a device
        /// </summary>
        /// <returns>true if conncet</returns>
        public static bool IsConnect(Device device)
        {
            // The port is probed with a real write. If the write throws, the port is closed, so
            // the result also reflects whether writing still works, not only whether the port was
            // opened.
            if (device.BTHDevice.BTHSerialPort == null)
                return false;

            if (device.BTHDevice.BTHSerialPort.IsOpen)
            {
                try
                {
                    device.BTHDevice.BTHSerialPort.Write(BTCmd_GetCO2);
                }
                catch
                {
                    device.BTHDevice.BTHSerialPort.Close();
                }
            }
        
            return device.BTHDevice.BTHSerialPort.IsOpen;
        }

        /// <summary>
        /// Returns the best bluetooth radio
        /// </summary>
        /// <returns>Radio</returns>
        private static wclBluetoothRadio GetSelectedRadio()
        {
            // The first radio enumerated is taken. When enumeration fails or finds none, a new
            // radio object with nothing assigned is returned instead, so radio is not null after
            // InitializeService.
            wclBluetoothRadio selectedRadio = new wclBluetoothRadio();
            wclBluetoothRadios radios = new wclBluetoothRadios();
            var res = discoverer.EnumRadios(radios);
            if (res == wclErrors.WCL_E_SUCCESS && radios.Count != 0)
            {
                selectedRadio = new wclBluetoothRadio();
                selectedRadio.Assign(radios[0]);
            }
            return selectedRadio;
        }

        /// <summary>
        /// Returns false when Write throws, or when a missing or closed port lets nothing be sent.
        /// </summary>
        public static bool SendCommand(Device device, string command)
        {
            if (device.BTHDevice.BTHSerialPort != null && device.BTHDevice.BTHSerialPort.IsOpen)
            {
                try
                {
                    device.BTHDevice.BTHSerialPort.Write(command);
                }
                catch
                {
                    return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Wrappers send commands that already end in "\r\n" unchanged. The others append their
        /// argument to a command prefix and then add "\r\n".
        /// </summary>
        public static bool SendCommandFileList(Device d)
        {
            return SendCommand(d, BTCmd_GetFileList);
        }

        public static bool SendCommandUpdateECO(Device d)
        {
            return SendCommand(d, BTCmd_Update_ECO);
        }

        public static bool SendCommandCO2(Device d)
        {
            return SendCommand(d, BTCmd_GetCO2);
        }

        public static bool SendCommandDisplay(Device d)
        {
            return SendCommand(d, BTCmd_GetDisplay);
        }

        public static bool SendCommandFile(Device d, string nomeFile)
        {
            // The file name is sent as given, so "A.TXT" becomes "061A.TXT\r\n".
            return SendCommand(d, BTCmd_GetFiles + nomeFile + "\r\n");
        }

        public static bool SendCommandFriendlyName(Device d, string friendlyName)
        {
            // The length field counts the name plus the "^" terminator, capped at 11 and written
            // as three digits. For example, "ABC" gives length 4, so "004ABC^" follows the command
            // prefix. A name of 11 or more characters is cut to 11 and sent without "^", and the
            // field stays "011".
            friendlyName = friendlyName.Length > 11 ? friendlyName.Substring(0, 11) : friendlyName;
            int length = friendlyName.Length + 1;
            length = length > 11 ? 11 : length;
            string lengthText = length < 10 ? "00" : "0";
            lengthText = lengthText + length;
            return SendCommand(d, BTCmd_SetFrendlyName + lengthText + friendlyName + (friendlyName.Length < 11 ? "^" : "") + "\r\n");
        }

        public static bool SendCommandCampaignName(Device d, string campaignName)
        {
            // This uses the same length scheme as the friendly name, with a cap of 16. "SITE"
            // gives length 5 and sends "005SITE^". A name of 9 characters gives "010". A name of
            // 15 gives "016" followed by the name and "^". A name of 16 or more is cut to 16 and
            // sent as "016" with no "^".
            campaignName = campaignName.Length > 16 ? campaignName.Substring(0, 16) : campaignName;
            int length = campaignName.Length + 1;
            length = length > 16 ? 16 : length;
            string lengthText = length < 10 ? "00" : "0";
            lengthText = lengthText + length;
            return SendCommand(d, BTCmd_SetCampaignName + lengthText + campaignName + (campaignName.Length < 16 ? "^" : "") + "\r\n");
        }

        public static bool SendCommandClearPRec(Device d)
        {
            return SendCommand(d, BTCmd_ClearPRec);
        }

        public static bool SendCommandStartPRecProcess(Device d)
        {
            return SendCommand(d, BTCmd_StartPRecProcess);
        }

        public static bool SendCommandStopPRecProcess(Device d)
        {
            return SendCommand(d, BTCmd_StopPRecProcess);
        }

        public static bool SendCommandUnits(Device d, string units)
        {
            // The value is inserted exactly as the caller passes it, with no length or digit
            // check. The sampling setter and both 1D3D setters work the same way.
            return SendCommand(d, BTCmd_SetUnits + units + "\r\n");
        }

        public static bool SendCommandSamplingTime(Device d, string sampling)
        {
            return SendCommand(d, BTCmd_SetSampling + sampling + "\r\n");
        }

        public static bool SendCommandGetDeviceHour(Device d)
        {
            return SendCommand(d, BTCmd_GetRTC);
        }

        public static bool SendCommandSetDeviceHour(Device d, DateTime data)
        {
            // This gives 14 characters: seconds, minutes and 24-hour hour, each as two digits,
            // then "0" plus the DayOfWeek number (Sunday is 0, Saturday is 6), then day, month and
            // two-digit year. For example, 09:05:30 on a Tuesday starts "30050902".
            string value = data.ToString("ssmmHH") + "0" + (int)data.DayOfWeek + data.ToString("ddMMyy");
            return SendCommand(d, BTCmd_SetRTC + value + "\r\n");
        }

        public static bool SendCommandAppendPRec(Device d, DateTime data)
        {
            // The same fields appear in the opposite order from SetRTC: year, month, day, then "0"
            // plus the weekday, then hour, minute and second.
            string value = data.ToString("yyMMdd") + "0" + (int)data.DayOfWeek + data.ToString("HHmmss");
            return SendCommand(d, BTCmd_AddPRec + value + "\r\n");
        }

        public static bool SendCommandGetStartTimeEcoMode(Device d)
        {
            return SendCommand(d, BTCmd_GetStartTimeEcoMode);
        }

        public static bool SendCommandSetStartTimeEcoMode(Device d, TimeSpan ts)
        {
            // Only the Hours, Minutes and Seconds components are used, so any whole days in the
            // TimeSpan are dropped. A span of 25 hours is sent with an hour of 1.
            return SendCommand(d, BTCmd_SetStartTimeEcoMode + Utility.AddZero(ts.Hours) + Utility.AddZero(ts.Minutes) + Utility.AddZero(ts.Seconds) + "\r\n");
        }

        public static bool SendCommandGetStopTimeEcoMode(Device d)
        {
            return SendCommand(d, BTCmd_GetStopTimeEcoMode);
        }

        public static bool SendCommandSetStopTimeEcoMode(Device d, TimeSpan ts)
        {
            return SendCommand(d, BTCmd_SetStopTimeEcoMode + Utility.AddZero(ts.Hours) + Utility.AddZero(ts.Minutes) + Utility.AddZero(ts.Seconds) + "\r\n");
        }

        public static bool SendCommandSetEcoModeOn(Device d)
        {
            return SendCommand(d, BTCmd_SetEcoModeOn);
        }

        public static bool SendCommandSetEcoModeOff(Device d)
        {
            return SendCommand(d, BTCmd_SetEcoModeOff);
        }

        public static bool SendCommandGetSpace(Device d)
        {
            return SendCommand(d, BTCmd_GetSpace);
        }

        public static bool SendCommandDeleteFile(Device d, string nomeFile)
        {
            return SendCommand(d, BTCmd_DeleteFile + nomeFile + "\r\n");
        }

        public static bool SendCommandLockUnlock(Device d, bool blocca)
        {
            // True sends "1" and false sends "0".
            return SendCommand(d, BTCmd_SetLock + (blocca ? "1" : "0") + "\r\n");
        }

        public static bool SendCommandGet1D3DSamplingTime(Device d)
        {
            return SendCommand(d, BTCmd_Get1D3DSamplingTime);
        }

        public static bool SendCommandSet1D3DSamplingTime(Device d, string tempo)
        {
            return SendCommand(d, BTCmd_Set1D3DSamplingTime + tempo + "\r\n");
        }

        public static bool SendCommandGet1D3DHRTSamplingTime(Device d)
        {
            return SendCommand(d, BTCmd_Get1D3DHRTSamplingTime);
        }

        public static bool SendCommandSet1D3DHRTSamplingTime(Device d, string tempo)
        {
            return SendCommand(d, BTCmd_Set1D3DHRTSamplingTime + tempo + "\r\n");
        }

        public static bool SendCommandGetPRecState(Device d)
        {
            return SendCommand(d, BTCmd_GetPRec_State);
        }

        public static bool SendCommandGetMRecState(Device d)
        {
            return SendCommand(d, BTCmd_GetMRec_State);
        }
            
        /// <summary>
        /// These fields are public, static and writable, so a change made anywhere alters every
        /// later send. Values ending in "\r\n" are complete commands. The others are prefixes that
        /// a SendCommand method completes with its argument and "\r\n".
        /// </summary>
        public static string BTCmd_GetRTC = "012\r\n";
        public static string BTCmd_SetRTC = "013";             // Format -> ssmmhh0wddmmyy
        public static string BTCmd_GetSpace = "020\r\n";
        public static string BTCmd_GetCO2 = "035\r\n";
        public static string BTCmd_ClearPRec = "050\r\n";
        public static string BTCmd_AddPRec = "051";  // Format -> yymmdd0whhmmss
        public static string BTCmd_StartPRecProcess = "052\r\n";
        public static string BTCmd_GetId = "054\r\n";
        public static string BTCmd_Update_ECO = "055\r\n";
        public static string BTCmd_Disconnect = "056\r\n";
        public static string BTCmd_StopPRecProcess = "057\r\n";
        public static string BTCmd_SetFrendlyName = "058001000";
        public static string BTCmd_SetCampaignName = "058001016";
        public static string BTCmd_SetUnits = "058002001001"; 
        public static string BTCmd_SetSampling = "058002006003";

        public static string BTCmd_SetLock = "058002011001";
        public static string BTCmd_GetPRec_State = "059002000001\r\n";
        public static string BTCmd_GetMRec_State = "059002010001\r\n";
        public static string BTCmd_GetStartTimeEcoMode = "059011000006\r\n";
        public static string BTCmd_SetStartTimeEcoMode = "058011000006";
        public static string BTCmd_GetStopTimeEcoMode = "059011006006\r\n";
        public static string BTCmd_SetStopTimeEcoMode = "058011006006";
        public static string BTCmd_SetEcoModeOn = "0580020090011\r\n";
        public static string BTCmd_SetEcoModeOff = "0580020090010\r\n";
        public static string BTCmd_Get1D3DSamplingTime = "059011012003\r\n";
        public static string BTCmd_Set1D3DSamplingTime = "058011012003";
        public static string BTCmd_Get1D3DHRTSamplingTime = "059011015003\r\n";
        public static string BTCmd_Set1D3DHRTSamplingTime = "058011015003";
        public static string BTCmd_GetFileList = "060\r\n";
        public static string BTCmd_GetFiles = "061";
        public static string BTCmd_DeleteFile = "064";
        public static string BTCmd_GetDisplay = "070\r\n";

        static int ERROR_NO_BLUETOOTH_API = 14;
        static AutoResetEvent DataIsReady = new AutoResetEvent(false);

        /// <summary>
        /// Holds one device's port name, address and SerialPort. The sb buffer belongs to this
        /// object, so text from successive DataReceived calls on this port builds up until a status
        /// case clears it.
        /// </summary>
        public class BluetoothDevice
        {
            public string Port { get; set; }
            public string Address { get; set; }

            public SerialPort BTHSerialPort { get; set; }

            StringBuilder sb = new StringBuilder();

            /// <summary>
            /// Runs on the SerialPort event thread, so OnData and OnRawData handlers run there too.
            /// It reads every byte available and appends it to sb as ASCII. The routing then
            /// depends on bytes 3 to 5 of this chunk only, not of the whole buffer. A chunk shorter
            /// than 6 bytes is only buffered. Every event passes SessionDeviceList[Address], which
            /// can be a different Device object from the one that owns this port.
            /// </summary>
            public void DataReceived(object sender, SerialDataReceivedEventArgs e)
            {
                int bytes = BTHSerialPort.BytesToRead;
                byte[] recByte = new byte[bytes];
                BTHSerialPort.Read(recByte, 0, bytes);
                System.Text.Encoding enc = System.Text.Encoding.ASCII;
                sb.Append(enc.GetString(recByte));

                if (recByte.Length < 6)
                    return;

                // The status comes from three ASCII digits. A chunk starting "065060" gives 0*100
                // + 6*10 + 0 = 60.
                int status = (recByte[3] - '0') * 100;
                status += (recByte[4] - '0') * 10;
                status += recByte[5] - '0';

                switch (status)
                {
                    // Cases 12, 20, 51, 52, 58 and 59 each pass the whole buffered text, not just
                    // this chunk, to OnData, and then empty the buffer.
                    case 12: // Rtc ok
                        if (BluetoothService.OnData != null)
                        {
                            BluetoothService.OnData(BluetoothService.SessionDeviceList[Address], sb.ToString());
                        }
                        sb.Clear();
                        break;
                    case 20:   //il comando è sicuramente il getSpace
                        if (BluetoothService.OnData != null)
                        {
                            BluetoothService.OnData(BluetoothService.SessionDeviceList[Address], sb.ToString());
                        }
                        sb.Clear();
                        break;
                    // This case and case 61 empty the buffer without raising any event.
                    case 50: //clear PRec
                        sb.Clear();
                        break;
                    case 51:   //add Prec
                        if (BluetoothService.OnData != null)
                        {
                            BluetoothService.OnData(BluetoothService.SessionDeviceList[Address], sb.ToString());
                        }
                        sb.Clear();
                        break;
                    case 52:  // Start PRec
                        if (BluetoothService.OnData != null)
                        {
                            BluetoothService.OnData(BluetoothService.SessionDeviceList[Address], sb.ToString());
                        }
                        sb.Clear();
                        break;
                    // The buffer is cleared before closing, and any exception from closing or from
                    // the dictionary lookup is swallowed.
                    case 56: // Device Disconnect Request
                        try
                        {
                            sb.Clear();
                            if (BTHSerialPort.IsOpen)
                            {
                                BluetoothService.ManualDisconnect(BluetoothService.SessionDeviceList[Address]);
                            }
                        }
                        catch
                        {
                        }
                        break;
                    case 58:  //Set Frendly Name,Set Unit, Set Sampling
                        if (BluetoothService.OnData != null)
                        {
                            BluetoothService.OnData(BluetoothService.SessionDeviceList[Address], sb.ToString());
                        }
                        sb.Clear();
                        break;
                    case 59:  //Get Prec-Mrec State
                        if (BluetoothService.OnData != null)
                        {
                            BluetoothService.OnData(BluetoothService.SessionDeviceList[Address], sb.ToString());
                        }
                        sb.Clear();
                        break;
                    case 60:  //GetFileList
                        // The text is passed on only once the buffer ends with the end marker.
                        // Each later chunk is routed by its own digits, so the buffering continues
                        // only for chunks shorter than 6 bytes, or for chunks whose digits again
                        // read 60.
                        if (sb.ToString().EndsWith("065060EOF"))
                        {
                            if (BluetoothService.OnData != null)
                            {
                                BluetoothService.OnData(BluetoothService.SessionDeviceList[Address], sb.ToString());
                            }
                            sb.Clear();
                        }
                        break;
                     case 61:  //GetFile
                        sb.Clear();
                        break;
                    // Statuses 62 and 63 both wait for the same end marker and pass the buffer on
                    // once it ends with it.
                    case 62:
                        if (sb.ToString().EndsWith("065063EOF"))
                        {
                            if (BluetoothService.OnData != null)
                            {
                                BluetoothService.OnData(BluetoothService.SessionDeviceList[Address], sb.ToString());
                            }
                            sb.Clear();
                        }
                        break;
                    case 63:
                        if (sb.ToString().EndsWith("065063EOF"))
                        {
                            if (BluetoothService.OnData != null)
                            {
                                BluetoothService.OnData(BluetoothService.SessionDeviceList[Address], sb.ToString());
                            }
                            sb.Clear();
                        }
                        break;
                    case 64:  //Delete File
                        sb.Clear();
                        // The buffer is cleared first, and OnData receives the fixed text "065064"
                        // rather than the device's reply.
                        if (BluetoothService.OnData != null)
                        {
                            BluetoothService.OnData(BluetoothService.SessionDeviceList[Address], "065064");
                        }
                        break;
                    case 70:
                        if (BluetoothService.OnRawData != null)
                        {
                            // OnRawData receives only this chunk's bytes. Earlier buffered text is
                            // not included, and it is discarded afterwards.
                            BluetoothService.OnRawData(BluetoothService.SessionDeviceList[Address],recByte);
                        }
                        sb.Clear();
                        break;
                    default:
                        // Any other status, including any chunk whose positions 3 to 5 are not the
                        // digits of a listed case, empties the buffer.
                        sb.Clear();
                        break;
                }

            }
        }

        /// <summary>
        /// Builds the address-to-port map that the discovery handler uses. The static ports field
        /// is replaced with a new dictionary on each call, and that dictionary is what the call
        /// returns.
        /// </summary>
        private class BluetoothSerialPorts
        {
            static Dictionary<string, string> ports;
            
            private static ConnectionOptions GetOptions()
            {
                return new ConnectionOptions()
                {
                    Impersonation = ImpersonationLevel.Impersonate,
                    Authentication = AuthenticationLevel.Default,
                    EnablePrivileges = true
                };
            }

            private static ManagementScope GetConnection()
            {
                ManagementScope CONNECTION = new ManagementScope();
                // Connects to the local machine's root\CIMV2 namespace before the query uses this
                // scope.
                CONNECTION.Path = new ManagementPath(@"\\" + Environment.MachineName + @"\root\CIMV2");
                CONNECTION.Options = GetOptions();
                CONNECTION.Connect();
                return CONNECTION;
            }

            /// <summary>
            /// This method queries WMI for bluetooth serial devices and maps each device address to the COM port it is connected to
            /// </summary>  
            public static Dictionary<String,String> RecuperaPorte()
            {
                ports = new Dictionary<string,string>();
                
                // Selects Plug and Play entities that report no configuration error and whose
                // caption contains "(COM".
                ObjectQuery Port_Query = new ObjectQuery("SELECT * FROM Win32_PnPEntity WHERE ConfigManagerErrorCode = 0 AND Caption LIKE '%(COM%'");
                using ManagementObjectSearcher Port_search = new ManagementObjectSearcher(GetConnection(), Port_Query);
                using ManagementObjectCollection found = Port_search.Get();
                
                foreach (ManagementObject item in found)
                {
                    string Cap, PNPId;
                    string name, address;

                    // Only entries whose Description contains "Bluetooth" are kept.
                    if (item["Description"].ToString().Contains("Bluetooth"))
                    {

                        Cap = item["Caption"].ToString();
                        // A caption such as "Serial link (COM5)" is cut after the last "(" to
                        // "COM5)", and the ")" is then removed, giving "COM5".
                        Cap = Cap.Substring(Cap.LastIndexOf("(COM") + 1);
                        Cap = Cap.Replace(")", "");

                        name = Cap;

                        // Takes the 12 characters after the last '&' in the device ID.
                        // "0123456789AB" becomes "01:23:45:67:89:AB:" after the regex, then loses
                        // its trailing colon and is wrapped as "(01:23:45:67:89:AB)".
                        PNPId = item["PNPDeviceID"].ToString().Substring((item["PNPDeviceID"].ToString().LastIndexOf('&') + 1), 12);
                        PNPId = Regex.Replace(PNPId, ".{2}", "$0:");
                        PNPId = "(" + PNPId.Substring(0, PNPId.Length - 1).ToUpper() + ")";

                        address = PNPId;
                        // When an address appears more than once, the first port found for it is
                        // kept.
                        if (!address.Equals("(00:00:00:00:00:00)") && !ports.ContainsKey(address))
                            ports.Add(address, name);
                    }
                }

                return ports;
            }
        }

    }
}
