/*
 * Talks to one HID device through HidSharp. Scanning finds it by vendor and product ID and stores
 * it in Device. Connect opens a stream and sends the open feature report, and Disconnect or a
 * detach notification sends the close report and drops the stream. Each SendCommand overload
 * writes a request whose byte 2 is a command code on the caller's thread, then starts a thread
 * that waits in Read for the reply carrying the same code, parses it and raises DataReceived,
 * EPPROMDataReceived or RawDataReceived. Read lets several such workers share one stream by
 * parking replies meant for other codes in the device's Replies list. RapidConnection and
 * RapidRequest do the friendly-name read synchronously and return the text.
 */
using HidSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UsbHid.USB.Classes;
using UsbHid.USB.Structures;
using RALNERIA.User_Code;

/// <summary>
/// All state is static: Device, the discovery structure read by IsConnect, and the events. Every
/// subscriber therefore sees replies for every device object that is passed to SendCommand.
/// </summary>
public static class USB
{
    /// <summary>
    /// Pairs the HidSharp device picked by Scanning with the stream opened by Connect or
    /// RapidConnection. A null HidStream means not connected, and every SendCommand overload checks
    /// it before writing.
    /// </summary>
    public class USBDevice
    {
        #region Fields (3)

        private HidDevice hidDevice;
        private HidStream hidStream;
        /// <summary>
        /// Replies that one command's worker read for another command of this device.
        /// </summary>
        internal readonly List<byte[]> Replies = new List<byte[]>();

        #endregion Fields

        #region Properties (2)

        /// <summary>
        /// Assigned by Scanning from the first device whose vendor and product IDs match. Connect
        /// and RapidConnection call Open on it only while HidStream is null.
        /// </summary>
        public HidDevice HidDevice
        {
            get { return hidDevice; }
            set { hidDevice = value; }
        }
        /// <summary>
        /// Disconnect, the detach handler and RapidConnection set this back to null after closing
        /// it. Connect and RapidConnection will only open a new stream while it is null.
        /// </summary>
        public HidStream HidStream
        {
            get { return hidStream; }
            set { hidStream = value; }
        }

        #endregion Properties
    }

    #region Enums (2)

    /// <summary>
    /// Each value is sent as byte 2 of a request and matched against byte 2 of replies. Get_File
    /// sends Cmd_Get_FileSize first, then Cmd_Get_File for the pages.
    /// </summary>
    public enum USBCommands : byte {
        /// <summary>
        /// The reply to this code is turned by SendCommand into a colon-separated text built from
        /// reply bytes 10, 9, 8, 6, 5 and 4.
        /// </summary>
        Cmd_Get_RTC = 0x0C,
        /// <summary>
        /// Sent with seven date and time bytes by the DateTime overload. Cmd_Append_PRec uses the
        /// same layout.
        /// </summary>
        Cmd_Set_RTC = 0x0D,
        /// <summary>
        /// The string overload parses its value as an integer and sends it as byte 3 of a four-byte
        /// request.
        /// </summary>
        Cmd_Erase_EPPROM_Page = 0x32,
        Cmd_Update_ECO = 0x37,
        Cmd_Get_SSD_Info = 0x50,
        /// <summary>
        /// The request carries the name length in byte 3 and one byte per character from byte 4.
        /// The reply is awaited but not parsed.
        /// </summary>
        Cmd_Delete_File = 0x51,
        /// <summary>
        /// Only sent after a request with the InitFileList code has received a reply with status
        /// zero. It is then repeated once per listed entry.
        /// </summary>
        Cmd_Get_FileList = 0x53,
        Cmd_Get_FileSize = 0x54,
        Cmd_Get_File = 0x55,
        Cmd_Clear_PRec = 0x5A,
        /// <summary>
        /// Shares the exact ten-byte request layout of Cmd_Set_RTC in the DateTime overload. Only
        /// byte 2 differs.
        /// </summary>
        Cmd_Append_PRec = 0x5B,
        Cmd_Start_PRec = 0x5C,
        Cmd_Stop_PRec = 0x61,
        /// <summary>
        /// Handled by two overloads. The string one covers PRec_Unit, the names, Sampling_Time and
        /// Lock, and the TimeSpan one covers the two ECO fields.
        /// </summary>
        Cmd_Set_EPPROM = 0x62,
        Cmd_Get_EPPROM = 0x63,
        /// <summary>
        /// Its reply is not parsed. The whole received array, header bytes included, goes to
        /// RawDataReceived.
        /// </summary>
        Cmd_Get_Display = 0x64
    }
    
    /// <summary>
    /// Picks the field a Get_EPPROM or Set_EPPROM request addresses. Bytes 3 to 5 of the request
    /// for each value are written inside the SendCommand overloads, and the trailing length notes
    /// equal the byte 5 value used for those fields.
    /// </summary>
    public enum USBEPPROM
    {
        EPPROM_Friendly_Name, // Len 11
        EPPROM_Campaign_Name, // Len 16
        /// <summary>
        /// A one-byte field. The Set overload writes the character '0' for the integer 0 and '1'
        /// for any other integer.
        /// </summary>
        EPPROM_PRec_Unit,    
        EPPROM_PRec_State,
        EPPROM_MRec_State,
        EPPROM_ECO_Start,    // 6
        EPPROM_ECO_Stop,     // 6
        /// <summary>
        /// Only the Set string overload handles this value, sending the first three characters of
        /// the string. The Get overload has no case for it, so a read request sends nothing and
        /// raises no event.
        /// </summary>
        EPPROM_Sampling_Time, // 3
        /// <summary>
        /// The Set overload parses the value with Convert.ToBoolean, so it expects text such as
        /// "True" or "False".
        /// </summary>
        EPPROM_Lock       // 0 - off, 1 - on
    }

    #endregion Enums

    #region Delegates and Events (9)

    // Delegates (9)
    public delegate void USBScanningComplete(USBDevice device);
    /// <summary>
    /// Every delegate receives the USBDevice involved. ScanningComplete and ConnectionFail can be
    /// given null when no device was found or the caller passed none.
    /// </summary>
    public delegate void USBConnected(USBDevice device);
    public delegate void USBConnectionFail(USBDevice device);
    public delegate void USBDisconnected(USBDevice device);
    public delegate void USBAttached(USBDevice device);
    public delegate void USBDetached(USBDevice device);
    /// <summary>
    /// The message is empty for commands whose reply is not parsed, and it stays empty when the
    /// reply had a non-zero status or could not be read.
    /// </summary>
    public delegate void USBDataReceived(USBDevice device, USBCommands command, string message);
    public delegate void USBEPPROMDataReceived(USBDevice device, USBCommands command, USBEPPROM epprom, string message);
    /// <summary>
    /// Carries either the full raw reply (Get_Display) or the joined file pages (Get_File). It gets
    /// null when the reply or the size step failed.
    /// </summary>
    public delegate void USBRawDataReceived(USBDevice device, USBCommands command, byte[] message);
    // Events (9)
    public static event USBScanningComplete ScanningComplete;
    /// <summary>
    /// Raised on the thread that called Connect, after the stream was opened and the open feature
    /// report was accepted.
    /// </summary>
    public static event USBConnected Connected;
    /// <summary>
    /// Raised by Connect when opening the stream or sending the open report throws, or when the
    /// device or its HidDevice is null.
    /// </summary>
    public static event USBConnectionFail ConnectionFail;
    /// <summary>
    /// Raised only by Disconnect, after the close report and Close. The detach handler closes the
    /// stream without raising it.
    /// </summary>
    public static event USBDisconnected Disconnected;
    /// <summary>
    /// Raised from the DeviceChangeNotifier attach callback with the current static Device, which
    /// may be null or not yet connected.
    /// </summary>
    public static event USBAttached Attached;
    /// <summary>
    /// Raised from the detach callback before the stream is closed, and only while Device has an
    /// open stream.
    /// </summary>
    public static event USBDetached Detached;
    /// <summary>
    /// Raised on the worker thread that read the reply, not on the thread that called SendCommand.
    /// Handlers that touch thread-bound objects must switch threads themselves.
    /// </summary>
    public static event USBDataReceived DataReceived;
    /// <summary>
    /// Raised on the worker thread for both Get_EPPROM and Set_EPPROM. The USBEPPROM argument tells
    /// handlers which field the message belongs to.
    /// </summary>
    public static event USBEPPROMDataReceived EPPROMDataReceived;
    /// <summary>
    /// Raised on the worker thread. It can be skipped entirely for Get_File when a page request
    /// could not be written.
    /// </summary>
    public static event USBRawDataReceived RawDataReceived;

    #endregion Delegates and Events

    #region Fields (5)

    /// <summary>
    /// Replaced by a new USBDevice whenever Scanning finds a match while no stream is open. The
    /// attach and detach handlers use it, while SendCommand and Connect act on whatever device they
    /// are given.
    /// </summary>
    public static USBDevice Device = null;
    /// <summary>
    /// Filled by DeviceDiscovery.FindTargetDevice in Scanning. IsConnect reads its IsDeviceAttached
    /// flag.
    /// </summary>
    private static DeviceInformationStructure deviceInformationStructure;
    /// <summary>
    /// Sent as a feature report right after a stream is opened, in Connect and RapidConnection. Any
    /// exception there counts as a failed connection.
    /// </summary>
    private static byte[] openBufferComunication = new byte[5] { 0x00, 0x11, 0x22, 0x33, 0x44 };
    /// <summary>
    /// Sent as a feature report just before each Close of a stream, in Disconnect, the detach
    /// handler, and the failure paths of Connect and RapidConnection.
    /// </summary>
    private static byte[] closeBufferComunication = new byte[5] { 0x00, 0x55, 0x66, 0x77, 0x88 };
    /// <summary>
    /// Code of the request that must succeed before Get_FileList asks for entries. It is not part
    /// of USBCommands, so Read is given this byte directly.
    /// </summary>
    private static byte InitFileList = 0x52;

    #endregion Fields

    #region Methods (15)

    // Private Methods (4) 

    /// <summary>
    /// Returns the next reply with this command code. A reply to another command is kept for that
    /// command's worker instead of being dropped.
    /// </summary>
    private static byte[] Read(USBDevice device, byte code)
    {
        // The lock is taken anew on each pass. Between passes another worker can claim a reply
        // that this pass just parked.
        while (true)
            lock (device.Replies)
            {
                // A parked reply is preferred over reading the stream. The stream is read only
                // when none with this code waits, and that blocking read happens while the lock is
                // held, so other workers calling Read wait until it returns. With two parked
                // replies of the same code, Find returns the one parked first.
                byte[] reply = device.Replies.Find(r => r[2] == code) ?? device.HidStream.Read();
                // Remove works both for a parked reply and for one just read, which was never in
                // the list. Either way the caller gets it and the list no longer holds it.
                if (reply[2] == code) { device.Replies.Remove(reply); return reply; }
                // A reply for another code stays here until a Read with that code picks it up. A
                // reply no caller asks for remains in the list.
                device.Replies.Add(reply);
            }
    }

    /// <summary>
    /// Pads values below 10 with one leading zero so the ECO fields always get two characters per
    /// unit: 5 gives "05" and 12 gives "12".
    /// </summary>
    private static string AddZero(int val)
    {
      try
      {
        if (val < 10) return "0" + val;
        return val.ToString();
      } catch (Exception ex) { Log.PendingError(ex); return val.ToString(); }
    }

    /// <summary>
    /// Forwards the notifier's attach callback as the Attached event with the current static
    /// Device. Exceptions from handlers are logged instead of reaching the notifier.
    /// </summary>
    private static void DeviceChangeNotifier_DeviceAttached()
    {
        try
        {
            if (Attached != null) Attached(Device);
        }
        catch (Exception ex)
        {
            Log.PendingError(ex);
        }
    }
    /// <summary>
    /// Handles the notifier's detach callback for the static Device only. Devices passed elsewhere
    /// are not touched here.
    /// </summary>
    private static void DeviceChangeNotifier_DeviceDetached()
    {
        try
        {
            // Handlers run before the stream is closed, so they still see Device with its
            // HidStream set. When Device is not connected, no Detached event is raised.
            if (Device != null && Device.HidDevice != null && Device.HidStream != null && Detached != null) Detached(Device);
            if (Device != null && Device.HidDevice != null && Device.HidStream != null)
            {
                try
                {
                  // The close report goes out before Close. Unlike Disconnect, no Disconnected
                  // event follows.
                  Device.HidStream.SetFeature(closeBufferComunication, 0, closeBufferComunication.Length);
                  Device.HidStream.Close();
                  Device.HidStream = null;
                }
                catch
                {
                    // Reached when the close report or Close threw. If this Close throws too, the
                    // outer handler logs it and HidStream keeps its value.
                    Device.HidStream.Close();
                    Device.HidStream = null;
                }
            }
        }
        catch (Exception ex)
        {
            Log.PendingError(ex);
        }
    }

    // Public Methods (12) 

    public static void SendCommand(USBDevice device, USBCommands CMD)
    {
        // Handles the commands that need no argument. For each one it writes a three-byte request
        // on the calling thread and starts one worker thread that waits for the matching reply and
        // raises an event. A command without a case here, such as Cmd_Set_RTC, sends nothing.
        Thread th;
        try
        {
            // With no open, readable and writable stream, nothing is sent and no event is raised.
            // A null device throws here, and the catch then calls Disconnect(null), which does
            // nothing.
            if (device.HidStream != null && device.HidStream.CanRead && device.HidStream.CanWrite)
            {
              ThreadStart ThreadStart_Method_Get_RTC = null;
              ThreadStart ThreadStart_Method_Update_ECO = null;
              ThreadStart ThreadStart_Method_Get_SSD_Info = null;
              ThreadStart ThreadStart_Method_Get_FileList = null;
              ThreadStart ThreadStart_Method_Clear_PRec = null;
              ThreadStart ThreadStart_Method_Start_PRec = null;
              ThreadStart ThreadStart_Method_Stop_PRec = null;
              ThreadStart ThreadStart_Method_Get_Display = null;

                // These locals are captured by the worker delegate. Each call has its own set, so
                // concurrent commands do not share a reply buffer or message.
                byte[] ReceivedUSBArray = null;
                byte[] CMD_Array = null;
                string message = "";

              th = null;
              switch (CMD)
              {
                case USBCommands.Cmd_Get_RTC:
                  // Every command of this overload uses the same three-byte request, and only byte
                  // 2 differs between cases.
                  CMD_Array = new byte[3];
                  //Write Operation
                  CMD_Array[0] = 0x00;//ReportID - not important
                  CMD_Array[1] = 0x01;//Transfer length
                  CMD_Array[2] = (byte)CMD;//Command code - Get RTC
                  // The write happens before the worker starts. If it throws, the outer catch
                  // disconnects the device and no worker or event follows.
                  device.HidStream.Write(CMD_Array, 0, CMD_Array.Length);

                  ThreadStart_Method_Get_RTC = delegate
                  {
                    try
                    {
                      // Reports whose byte 2 is not this command's code are kept for their own
                      // command's worker. The loop runs until a matching reply arrives, so the
                      // worker blocks while none comes.
                      do //check for command code
                      {
                        ReceivedUSBArray = Read(device, (byte)CMD);
                      } while (ReceivedUSBArray[2] != (byte)CMD);
                    }
                    catch { }

                    // The code accepts the reply only when byte 3 is zero and at least eleven
                    // bytes arrived. Otherwise, or when Read threw and the array is still null,
                    // message stays empty and DataReceived still fires.
                    if (ReceivedUSBArray != null && ReceivedUSBArray[3] == 0x00 && ReceivedUSBArray.Length >= 11)
                    {
                      // Fields are joined from byte 10 down to byte 4, skipping byte 7, with no
                      // zero padding. Bytes 10, 9, 8, 6, 5, 4 holding 24, 3, 5, 9, 15, 30 give
                      // "2024:3:5:9:15:30".
                      message = "20" + ReceivedUSBArray[10] + ":";
                      message = message + ReceivedUSBArray[9] + ":";
                      message = message + ReceivedUSBArray[8] + ":";
                      message = message + ReceivedUSBArray[6] + ":";
                      message = message + ReceivedUSBArray[5] + ":";
                      message = message + ReceivedUSBArray[4];
                    }
                    // Raised on this worker thread with the formatted text or an empty string.
                    if (DataReceived != null) DataReceived(device, CMD, message);
                  };

                  th = new Thread(ThreadStart_Method_Get_RTC);
                  th.Start();
                  break;
                case USBCommands.Cmd_Update_ECO:
                  CMD_Array = new byte[3];
                  //Write Operation
                  CMD_Array[0] = 0x00;//ReportID - not important
                  CMD_Array[1] = 0x01;//Transfer length
                  CMD_Array[2] = (byte)CMD;//Command code - Update ECO
                  device.HidStream.Write(CMD_Array, 0, CMD_Array.Length);

                  // Waits only for a reply carrying this code. The status byte is not checked and
                  // message is never set, so DataReceived always gets an empty string.
                  ThreadStart_Method_Update_ECO = delegate
                  {
                    try
                    {
                      do //check for command code
                      {
                          ReceivedUSBArray = Read(device, (byte)CMD);
                      } while (ReceivedUSBArray[2] != (byte)CMD);
                    }
                    catch { }
                    if (DataReceived != null) DataReceived(device, CMD, message);
                  };

                  th = new Thread(ThreadStart_Method_Update_ECO);
                  th.Start();
                  break;
                case USBCommands.Cmd_Get_SSD_Info:
                  
                  CMD_Array = new byte[3];
                  //Write Operation
                  CMD_Array[0] = 0x00;//ReportID - not important
                  CMD_Array[1] = 0x01;//Transfer length
                  CMD_Array[2] = (byte)CMD;//Command code - Get SSD Info
                  device.HidStream.Write(CMD_Array, 0, CMD_Array.Length);

                  ThreadStart_Method_Get_SSD_Info = delegate
                  {
                    try
                    {
                      do //check for command code
                        {
                          ReceivedUSBArray = Read(device, (byte)CMD);
                        } while (ReceivedUSBArray[2] != (byte)CMD);
                    }
                    catch { }
                    // Needs status zero and twelve bytes, because the two four-byte groups occupy
                    // bytes 4 to 11.
                    if (ReceivedUSBArray != null && ReceivedUSBArray[3] == 0x00 && ReceivedUSBArray.Length >= 12)
                    {
                        // Each group is weighted 1000, 100, 10 and 1 per byte. Bytes 1, 2, 5, 0
                        // give 1250 and bytes 0, 3, 0, 7 give 307, for the message "1250:307". A
                        // byte above 9 spills into the next place: 0, 0, 1, 12 gives 22.
                        message += Convert.ToString(ReceivedUSBArray[4] * 1000 + ReceivedUSBArray[5] * 100 + ReceivedUSBArray[6] * 10 + ReceivedUSBArray[7]);
                        message += ":";
                        message += Convert.ToString(ReceivedUSBArray[8] * 1000 + ReceivedUSBArray[9] * 100 + ReceivedUSBArray[10] * 10 + ReceivedUSBArray[11]);
                    }
                    if (DataReceived != null) DataReceived(device, CMD, message);
                  };

                  th = new Thread(ThreadStart_Method_Get_SSD_Info);
                  th.Start();
                  break;
                case USBCommands.Cmd_Get_FileList:
                  #region Get List File
                  CMD_Array = new byte[3];
                  //Write Operation
                  CMD_Array[0] = 0x00;//ReportID - not important
                  CMD_Array[1] = 0x01;//Transfer length
                  // The first request carries InitFileList rather than Cmd_Get_FileList. The entry
                  // requests are only sent once that request's reply arrives with status zero.
                  CMD_Array[2] = InitFileList;//Command code - Init File List
                  device.HidStream.Write(CMD_Array, 0, CMD_Array.Length);

                  ThreadStart_Method_Get_FileList = delegate
                  {
                    try
                    {
                      //Check whether the command execution has started.
                      do
                      {
                        // Waits on the InitFileList code, so a parked entry reply from an earlier
                        // listing is not taken as the start confirmation.
                        ReceivedUSBArray = Read(device, InitFileList);
                      } while (ReceivedUSBArray[2] != InitFileList);
                    }
                    catch { }
                    // A missing reply or a non-zero status skips the listing, and DataReceived
                    // then gets an empty message.
                    if (ReceivedUSBArray != null && ReceivedUSBArray[3] == 0x00)
                    {
                      // The same three-byte array is reused, and only byte 2 changes. Every entry
                      // request after this is identical.
                      CMD_Array[2] = (byte)CMD;//Command code - Read File...
                      message = "";
                      do
                      {
                        //1.Sending instruction to read the next file from the list
                        try { device.HidStream.Write(CMD_Array, 0, CMD_Array.Length); }
                        catch { break; }
                        // Cleared before each wait so that a failed Read is not mistaken for the
                        // previous entry's reply, which has status zero and would append the same
                        // entry again.
                        ReceivedUSBArray = null;
                        try
                        {
                          //Waiting for the result of the operation
                          do
                          {
                            ReceivedUSBArray = Read(device, (byte)CMD);
                          } while (ReceivedUSBArray[2] != (byte)CMD);
                        }
                        catch { }
                        //Consider the args string of this result
                        if (ReceivedUSBArray != null && ReceivedUSBArray[3] == 0x00)
                        {
                          // Copies bytes from offset 4 until a zero byte or the end of the reply.
                          // Each byte becomes one character with that code: 'L','O','G','1',0 adds
                          // "LOG1".
                          for (int i = 0; 4 + i < ReceivedUSBArray.Length; i++)
                          {
                            if (ReceivedUSBArray[4 + i] == 0x00)
                              break;
                            message += Convert.ToChar(ReceivedUSBArray[4 + i]);

                          }
                          // Entries are separated by newlines, and the terminator gets none.
                          // Replies "LOG1", "LOG2", "DIREOF" build "LOG1\nLOG2\nDIREOF". The test
                          // looks at the whole accumulated text, so any entry whose text ends in
                          // DIREOF also ends the listing.
                          if (!message.EndsWith("DIREOF")) message += "\n";
                        }
                        else //Don't expect the answer or the answer is erroneous
                        {
                          // An error or missing reply, like a failed write, stops the listing, and
                          // the entries collected so far are still delivered.
                          break;
                        }
                        //while the string from the next file is not the last in the list
                      } while (!message.EndsWith("DIREOF"));

                      //The file transfer is completed
                    }

                    // Delivers the complete list, a partial list after an error, or an empty
                    // string when the start request failed.
                    if (DataReceived != null) DataReceived(device, CMD, message);
                  };

                  th = new Thread(ThreadStart_Method_Get_FileList);
                  th.Start();
                  #endregion
                  break;
                case USBCommands.Cmd_Clear_PRec:
                  #region
                  CMD_Array = new byte[3];
                  //Write Operation
                  CMD_Array[0] = 0x00;//ReportID - not important
                  CMD_Array[1] = 0x01;//Transfer length
                  CMD_Array[2] = (byte)CMD;//Command code - Cmd_Clear_PRec
                  device.HidStream.Write(CMD_Array, 0, CMD_Array.Length);

                  ThreadStart_Method_Clear_PRec = delegate
                  {
                    try
                    {
                      do //check for command code
                      {
                          ReceivedUSBArray = Read(device, (byte)CMD);
                      } while (ReceivedUSBArray[2] != (byte)CMD);
                    }
                    catch { }
                    // Clear, Start and Stop PRec share this pattern. The worker returns as soon as
                    // any reply with the code arrives, whatever its status, and DataReceived gets
                    // an empty message.
                    if (DataReceived != null) DataReceived(device, CMD, message);
                  };

                  th = new Thread(ThreadStart_Method_Clear_PRec);
                  th.Start();
                  #endregion
                  break;
                case USBCommands.Cmd_Start_PRec:
                  #region
                  CMD_Array = new byte[3];
                  //Write Operation
                  CMD_Array[0] = 0x00;//ReportID - not important
                  CMD_Array[1] = 0x01;//Transfer length
                  CMD_Array[2] = (byte)CMD;//Command code - Cmd_Start_PRec
                  device.HidStream.Write(CMD_Array, 0, CMD_Array.Length);

                  ThreadStart_Method_Start_PRec = delegate
                  {
                    try
                    {
                      do //check for command code
                      {
                          ReceivedUSBArray = Read(device, (byte)CMD);
                      } while (ReceivedUSBArray[2] != (byte)CMD);
                    }
                    catch { }
                    if (DataReceived != null) DataReceived(device, CMD, message);
                  };

                  th = new Thread(ThreadStart_Method_Start_PRec);
                  th.Start();
                  #endregion
                  break;
                case USBCommands.Cmd_Stop_PRec:
                  #region
                  CMD_Array = new byte[3];
                  //Write Operation
                  CMD_Array[0] = 0x00;//ReportID - not important
                  CMD_Array[1] = 0x01;//Transfer length
                  CMD_Array[2] = (byte)CMD;//Command code - Cmd_Stop_PRec
                  device.HidStream.Write(CMD_Array, 0, CMD_Array.Length);

                  ThreadStart_Method_Stop_PRec = delegate
                  {
                    try
                    {
                      do //check for command code
                        {
                          ReceivedUSBArray = Read(device, (byte)CMD);
                        } while (ReceivedUSBArray[2] != (byte)CMD);
                    }
                    catch { }
                    if (DataReceived != null) DataReceived(device, CMD, message);
                  };

                  th = new Thread(ThreadStart_Method_Stop_PRec);
                  th.Start();
                  #endregion
                  break;
                case USBCommands.Cmd_Get_Display:
                  #region
                  CMD_Array = new byte[3];
                  //Write Operation
                  CMD_Array[0] = 0x00;//ReportID - not important
                  CMD_Array[1] = 0x01;//Transfer length
                  CMD_Array[2] = (byte)CMD;//Command code - Cmd_Get_Display
                  device.HidStream.Write(CMD_Array, 0, CMD_Array.Length);

                  ThreadStart_Method_Get_Display = delegate
                  {
                    try
                    {
                      do //check for command code
                          ReceivedUSBArray = Read(device, (byte)CMD);
                      while (ReceivedUSBArray[2] != (byte)CMD);
                    }
                    catch { }
                    // Hands over the whole reply array, bytes 0 to 3 included, without checking
                    // the status byte. It passes null when Read threw before any reply arrived.
                    if (RawDataReceived != null) RawDataReceived(device, CMD, ReceivedUSBArray);
                  };

                  th = new Thread(ThreadStart_Method_Get_Display);
                  th.Start();
                  #endregion
                  break;
              }
            }
        }
        catch
        {
            // Any exception while building or writing a request, including ones caused by bad
            // arguments in the other overloads, ends in Disconnect. Disconnect raises Disconnected
            // if a stream was open.
            Disconnect(device);
        }
    }
    
    /// <summary>
    /// Handles commands that take a string: erasing a page, deleting a file, and fetching a file's
    /// contents. Other commands send nothing and raise no event.
    /// </summary>
    public static void SendCommand(USBDevice device, USBCommands CMD, string value)
    {
        Thread th;
        try
        {
            if (device.HidStream != null && device.HidStream.CanRead && device.HidStream.CanWrite)
            {
              ThreadStart ThreadStart_Method_Erase_EPPROM_Page = null;
              ThreadStart ThreadStart_Method_Delete_File = null;
              ThreadStart ThreadStart_Method_Get_File = null;

                byte[] ReceivedUSBArray = null;
                byte[] CMD_Array = null;
                string message = "";

                th = null;
                switch (CMD)
                {
                    case USBCommands.Cmd_Erase_EPPROM_Page:
                        #region Cmd_Erase_EPPROM_Page
                        CMD_Array = new byte[4];
                        //Write Operation
                        CMD_Array[0] = 0x00;//ReportID - not important
                        CMD_Array[1] = 0x01;//Transfer length
                        CMD_Array[2] = (byte)CMD;//Command code - Cmd_Erase_EPPROM_Page
                        // The string is parsed as an integer and then narrowed to a byte. "3"
                        // sends 3, while non-numeric text or a number outside 0 to 255 throws, and
                        // the outer catch then disconnects.
                        CMD_Array[3] = Convert.ToByte(Convert.ToInt32(value));//Page - 0..15
                        device.HidStream.Write(CMD_Array, 0, CMD_Array.Length);

                        ThreadStart_Method_Erase_EPPROM_Page = delegate
                        {
                            try
                            {
                                do //check for command code
                                {
                                    ReceivedUSBArray = Read(device, (byte)CMD);
                                } while (ReceivedUSBArray[2] != (byte)CMD);
                            }
                            catch { }
                            if (DataReceived != null) DataReceived(device, CMD, message);
                        };

                        th = new Thread(ThreadStart_Method_Erase_EPPROM_Page);
                        th.Start();
                        #endregion
                        break;
                    case USBCommands.Cmd_Delete_File: // Удалить файл
                      #region Cmd_Delete_File
                      // Length-prefixed name: byte 3 holds the character count and bytes 4 onwards
                      // hold one byte per character. "DATA1.TXT" gives a 13-byte request. A
                      // character above 255 or a name longer than 255 makes Convert.ToByte throw,
                      // which disconnects the device.
                      CMD_Array = new byte[4 + value.Length];
                      //Write Operation
                      CMD_Array[0] = 0x00;//ReportID - not important
                      CMD_Array[1] = 0x01;//Transfer length
                      CMD_Array[2] = (byte)CMD;//Command code - Delete File...
                      CMD_Array[3] = Convert.ToByte(value.Length);//FileName.Len
                      for (int i = 0; i < value.Length; i++)
                      {
                        CMD_Array[4 + i] = Convert.ToByte(value[i]);
                      }

                      device.HidStream.Write(CMD_Array, 0, CMD_Array.Length);

                      ThreadStart_Method_Delete_File = delegate
                      {
                        try
                        {
                          do //check for command code
                          {
                            ReceivedUSBArray = Read(device, (byte)CMD);
                          } while (ReceivedUSBArray[2] != (byte)CMD); //0x51 - Command: (Cmd_Delete_File)
                        }
                        catch { }
                        if (DataReceived != null) DataReceived(device, CMD, message);
                      };

                      th = new Thread(ThreadStart_Method_Delete_File);
                      th.Start();
                      #endregion
                        break;
                    case USBCommands.Cmd_Get_File:
                        #region Cmd_Get_File
                        CMD_Array = new byte[4 + value.Length];
                        //Write Operation
                        CMD_Array[0] = 0x00;//ReportID - not important
                        CMD_Array[1] = 0x01;//Transfer length
                        // The first step asks for the size with the Cmd_Get_FileSize code, using
                        // the same name layout as Delete_File. The Get_File code is only sent once
                        // the size has arrived.
                        CMD_Array[2] = (byte)USBCommands.Cmd_Get_FileSize;//Command code - Get File: Get_FileSize
                        CMD_Array[3] = Convert.ToByte(value.Length);//FileName.Len
                        for (int i = 0; i < value.Length; i++)
                        {
                            CMD_Array[i + 4] = (byte)value[i];//FileName
                        }
                        device.HidStream.Write(CMD_Array, 0, CMD_Array.Length);

                        ThreadStart_Method_Get_File = delegate
                        {
                            try
                            {
                                do //check for command code
                                {
                                    ReceivedUSBArray = Read(device, (byte)USBCommands.Cmd_Get_FileSize);
                                } while (ReceivedUSBArray[2] != (byte)USBCommands.Cmd_Get_FileSize);
                            }
                            catch { }
                            // Needs status zero and at least eight bytes, since the size occupies
                            // bytes 4 to 7.
                            if (ReceivedUSBArray != null && ReceivedUSBArray[3] == 0x00 && ReceivedUSBArray.Length >= (4 + 4))
                            {
                                // Little-endian 32-bit size. Bytes 0x00, 0x18, 0x00, 0x00 give 24
                                // × 256 = 6144.
                                int fileSize = ReceivedUSBArray[4] + (ReceivedUSBArray[5] * 256) + (ReceivedUSBArray[6] * 65536) + (ReceivedUSBArray[7] * 16777216);//+File.Size
                                // Page requests are one byte longer than the size request. Byte 4
                                // holds the page count for each round and the name moves to byte
                                // 5, so "DATA1.TXT" gives 14 bytes.
                                CMD_Array = new byte[4 + 1 + value.Length];
                                //Write Operation
                                CMD_Array[0] = 0x00;//ReportID - not important
                                CMD_Array[1] = 0x01;//Transfer length
                                CMD_Array[2] = (byte)USBCommands.Cmd_Get_File;//Command code - Get File: Содержимое_файла(6кБайт);
                                CMD_Array[3] = Convert.ToByte(value.Length);//FileName.Len
                                for (int i = 0; i < value.Length; i++)
                                {
                                    CMD_Array[i + 5] = (byte)value[i];//FileName
                                }

                                // Integer division into six-byte pages. 6144 gives 1024 pages, and
                                // 6145 also gives 1024, so a trailing partial page is never
                                // requested and the delivered length is always a multiple of six.
                                fileSize = fileSize / 6;//сколько нужно приходит запросов:
                                bool isErrorCDM = false;
                                int offset = 0;
                                int count = 0;
                                message = "";
                                List<byte[]> list = new List<byte[]>();
                                // A size of zero skips this loop, and an empty array is delivered.
                                while (offset < fileSize)
                                {
                                    // At most ten pages per request. 25 pages are fetched as 10,
                                    // 10 and then 5.
                                    if (fileSize - offset > 10)
                                    {
                                        count = 10;
                                    }
                                    else
                                    {
                                        count = fileSize - offset;
                                    }
                                    // Only byte 4 changes between rounds. The name bytes written
                                    // once above are reused.
                                    CMD_Array[4] = (byte)count;//Page.Count (1 page = 6 bite)
                                    try
                                    {
                                        device.HidStream.Write(CMD_Array, 0, CMD_Array.Length);
                                        //Get File: Содержимое_файла
                                    }
                                    catch
                                    {
                                        // A failed write stops the transfer and, through this
                                        // flag, suppresses RawDataReceived entirely. A failed
                                        // reply instead delivers the pages gathered so far.
                                        isErrorCDM = true;
                                        break;
                                    }
                                    // Cleared so that a failed Read does not reuse the previous
                                    // round's reply and add its pages a second time.
                                    ReceivedUSBArray = null;
                                    try
                                    {
                                        do //check for command code
                                        {
                                            ReceivedUSBArray = Read(device, (byte)USBCommands.Cmd_Get_File);
                                        } while (ReceivedUSBArray[2] != (byte)USBCommands.Cmd_Get_File);//Get File Page...
                                    }
                                    catch { }
                                    if (ReceivedUSBArray != null && ReceivedUSBArray[3] == 0x00)
                                    {
                                        // Page i of a reply is bytes 4+6i to 9+6i, so a full round
                                        // of ten pages reads bytes 4 to 63.
                                        for (int i = 0; i < count; i++)
                                        {
                                            byte[] page = new byte[6];
                                            for (int j = 0; j < 6; j++)
                                            {
                                                page[j] = ReceivedUSBArray[(4 + j) + i * 6];
                                            }
                                            list.Add(page);
                                        }
                                        // The offset counts pages, not bytes, and is compared with
                                        // the page count computed above.
                                        offset = offset + count;
                                    }
                                    else//Не случилась команда или ответ с ошибкой
                                    {
                                        // An error or missing reply ends the loop, but the pages
                                        // gathered so far are still delivered. The handler can then get fewer
                                        // bytes than the reported size.
                                        break;
                                    }
                                }

                                if (!isErrorCDM)
                                {
                                    // Every stored page is six bytes, so fullLength is six times
                                    // the number of pages received. 1024 pages give 6144 bytes.
                                    int fullLength = 0;
                                    foreach (byte[] arr in list)
                                    {
                                        fullLength = fullLength + arr.Length;
                                    }
                                    byte[] fileData = new byte[fullLength];
                                    int position = 0;
                                    foreach (byte[] arr in list)
                                    {
                                        for (int i = 0; i < arr.Length; i++)
                                        {
                                            fileData[position] = arr[i];
                                            position = position + 1;
                                        }
                                    }

                                    if (RawDataReceived != null) RawDataReceived(device, CMD, fileData);
                                }
                            }
                            else
                            {
                                // Reached when the size step failed or returned a non-zero status.
                                // Handlers get null rather than an empty array.
                                if (RawDataReceived != null) RawDataReceived(device, CMD, null);
                            }
                        };

                        th = new Thread(ThreadStart_Method_Get_File);
                        th.Start();
                        #endregion
                        break;
                }
            }
        }
        catch
        {
            Disconnect(device);
        }
    }

    /// <summary>
    /// Handles commands that carry a date and time: setting the clock and Cmd_Append_PRec. Both
    /// send the same ten-byte layout, and other commands send nothing.
    /// </summary>
    public static void SendCommand(USBDevice device, USBCommands CMD, DateTime date)
    {
        Thread th;
        try
        {
            if (device.HidStream != null && device.HidStream.CanRead && device.HidStream.CanWrite)
            {
              ThreadStart ThreadStart_Method_Set_RTC = null;
              ThreadStart ThreadStart_Method_Append_PRec = null;
              
                byte[] CMD_Array = null;
                byte[] ReceivedUSBArray = null;
                string message = "";

                th = null;
                switch (CMD)
                {
                    case USBCommands.Cmd_Set_RTC:
                            #region
                            CMD_Array = new byte[10];
                            CMD_Array[0] = 0x00;//ReportID - not important
                            CMD_Array[1] = 0x01;//Transfer length
                            CMD_Array[2] = (byte)CMD;//Command code - Cmd_Set_RTC

                            // Bytes 3 to 9 hold second, minute, hour, day of week, day, month and
                            // two-digit year. 2024-03-05 09:15:30, a Tuesday, gives 30, 15, 9, 2,
                            // 5, 3, 24.
                            CMD_Array[3] = Convert.ToByte(date.Second);
                            CMD_Array[4] = Convert.ToByte(date.Minute);
                            CMD_Array[5] = Convert.ToByte(date.Hour);
                            // DayOfWeek converts through its enum value, so Sunday is 0 and
                            // Saturday is 6.
                            CMD_Array[6] = Convert.ToByte(date.DayOfWeek);
                            CMD_Array[7] = Convert.ToByte(date.Day);
                            CMD_Array[8] = Convert.ToByte(date.Month);
                            // Takes the year's text from its third character. 2024 gives "24",
                            // which becomes 24, and 2005 gives "05", which becomes 5.
                            CMD_Array[9] = Convert.ToByte(date.Year.ToString().Substring(2));

                            device.HidStream.Write(CMD_Array, 0, CMD_Array.Length);

                            ThreadStart_Method_Set_RTC = delegate
                            {
                                try
                                {
                                    do //check for command code
                                        ReceivedUSBArray = Read(device, (byte)CMD);
                                    
                                    while (ReceivedUSBArray[2] != (byte)CMD);
                                }
                                catch { }
                                // The reply is not parsed, so DataReceived gets an empty message
                                // once any reply with the code arrives or Read fails.
                                if (DataReceived != null) DataReceived(device, CMD, message);
                            };
                            th = new Thread(ThreadStart_Method_Set_RTC);
                            th.Start();
                            #endregion
                      break;
                    case USBCommands.Cmd_Append_PRec:
                      #region
                      // Same layout and conversions as the Cmd_Set_RTC case. Only byte 2 differs.
                      CMD_Array = new byte[10];
                      CMD_Array[0] = 0x00;//ReportID - not important
                      CMD_Array[1] = 0x01;//Transfer length
                      CMD_Array[2] = (byte)CMD;//Command code - Cmd_Append_PRec

                      CMD_Array[3] = Convert.ToByte(date.Second);
                      CMD_Array[4] = Convert.ToByte(date.Minute);
                      CMD_Array[5] = Convert.ToByte(date.Hour);
                      CMD_Array[6] = Convert.ToByte(date.DayOfWeek);
                      CMD_Array[7] = Convert.ToByte(date.Day);
                      CMD_Array[8] = Convert.ToByte(date.Month);
                      CMD_Array[9] = Convert.ToByte(date.Year.ToString().Substring(2));

                      device.HidStream.Write(CMD_Array, 0, CMD_Array.Length);

                      ThreadStart_Method_Append_PRec = delegate
                      {
                        try
                        {
                          do //check for command code
                          {
                            ReceivedUSBArray = Read(device, (byte)CMD);
                          } while (ReceivedUSBArray[2] != (byte)CMD);
                        }
                        catch { }
                        if (DataReceived != null) DataReceived(device, CMD, message);
                      };

                      th = new Thread(ThreadStart_Method_Append_PRec);
                      th.Start();
                      #endregion
                      break;
               }
           }
        }
        catch
        {
            Disconnect(device);
        }
    }

    /// <summary>
    /// Reads one field of the device's stored settings. It sends a six-byte request whose bytes 3
    /// to 5 depend on the field, and raises EPPROMDataReceived with the parsed text from a worker
    /// thread.
    /// </summary>
    public static void SendCommand(USBDevice device, USBCommands CMD, USBEPPROM EPPROM)
    {
       Thread th;
      try
      {
        if (device.HidStream != null && device.HidStream.CanRead && device.HidStream.CanWrite)
        {
          ThreadStart ThreadStart_Method_Get_EPPROM_PRecUnit = null;
          ThreadStart ThreadStart_Method_Get_EPPROM_PRecState = null;
          ThreadStart ThreadStart_Method_Get_EPPROM_MRecState = null;
          ThreadStart ThreadStart_Method_Get_EPPROM_ECO_Start = null;
          ThreadStart ThreadStart_Method_Get_EPPROM_ECO_Stop = null;
          ThreadStart ThreadStart_Method_Get_EPPROM_Friendly_Name = null;
          ThreadStart ThreadStart_Method_Get_EPPROM_Campaign_Name = null;
          ThreadStart ThreadStart_Method_Get_EPPROM_Lock = null;

          byte[] ReceivedUSBArray = null;
          byte[] CMD_Array = null;
          string message = "";

          th = null;
            switch (CMD)
            {
                case USBCommands.Cmd_Get_EPPROM:
                    // Only Cmd_Get_EPPROM is handled. Any other command, or a field without a case
                    // such as EPPROM_Sampling_Time, sends nothing and raises no event.
                    switch (EPPROM)
                    {
                        case USBEPPROM.EPPROM_PRec_Unit:
                            #region
                            CMD_Array = new byte[6];
                            //Write Operation
                            CMD_Array[0] = 0x00;//ReportID - not important
                            CMD_Array[1] = 0x01;//Transfer length
                            CMD_Array[2] = (byte)CMD; //Command code - Get EPPROM
                            // Bytes 3 to 5 per field are: PRec_Unit 2,1,1; PRec_State 2,0,1;
                            // MRec_State 2,0x0A,1; Lock 2,0x0B,1; ECO_Start 0x0B,0,6; ECO_Stop
                            // 0x0B,6,6; Friendly_Name 1,0,11; Campaign_Name 1,0x10,16. Byte 5
                            // equals the number of reply bytes parsed.
                            CMD_Array[3] = 0x02;
                            CMD_Array[4] = 0x01;
                            CMD_Array[5] = 0x01;
                            device.HidStream.Write(CMD_Array, 0, CMD_Array.Length);

                            ThreadStart_Method_Get_EPPROM_PRecUnit = delegate
                            {
                                try
                                {
                                    do //check for command code
                                        ReceivedUSBArray = Read(device, (byte)CMD);
                                    while (ReceivedUSBArray[2] != (byte)CMD);

                                }
                                catch { }
                                // One-byte fields are reported as the decimal value of reply byte
                                // 4. A byte 1 gives "1", and a byte 0x31 gives "49".
                                if (ReceivedUSBArray != null && ReceivedUSBArray[3] == 0x00 && ReceivedUSBArray.Length >= (4 + 1))
                                {
                                    message = ReceivedUSBArray[4].ToString();
                                }
                                if (EPPROMDataReceived != null) EPPROMDataReceived(device, CMD, EPPROM, message);
                            };

                            th = new Thread(ThreadStart_Method_Get_EPPROM_PRecUnit);
                            th.Start();
                            #endregion
                            break;
                        case USBEPPROM.EPPROM_PRec_State:
                            #region
                            CMD_Array = new byte[6];
                            //Write Operation
                            CMD_Array[0] = 0x00;//ReportID - not important
                            CMD_Array[1] = 0x01;//Transfer length
                            CMD_Array[2] = (byte)CMD; //Command code - Get EPPROM
                            CMD_Array[3] = 0x02;
                            CMD_Array[4] = 0x00;
                            CMD_Array[5] = 0x01;
                            device.HidStream.Write(CMD_Array, 0, CMD_Array.Length);

                            ThreadStart_Method_Get_EPPROM_PRecState = delegate
                            {
                                try
                                {
                                    do //check for command code
                                        ReceivedUSBArray = Read(device, (byte)CMD);
                                    while (ReceivedUSBArray[2] != (byte)CMD);
                                }
                                catch { }
                                if (ReceivedUSBArray != null && ReceivedUSBArray[3] == 0x00 && ReceivedUSBArray.Length >= (4 + 1))
                                {
                                    message = ReceivedUSBArray[4].ToString();
                                }
                                if (EPPROMDataReceived != null) EPPROMDataReceived(device, CMD, EPPROM, message);
                            };

                            th = new Thread(ThreadStart_Method_Get_EPPROM_PRecState);
                            th.Start();
                            #endregion
                            break;
                        case USBEPPROM.EPPROM_MRec_State:
                            #region
                            CMD_Array = new byte[6];
                            //Write Operation
                            CMD_Array[0] = 0x00;//ReportID - not important
                            CMD_Array[1] = 0x01;//Transfer length
                            CMD_Array[2] = (byte)CMD; //Command code - Get EPPROM
                            CMD_Array[3] = 0x02;
                            CMD_Array[4] = 0x0A;
                            CMD_Array[5] = 0x01;
                            device.HidStream.Write(CMD_Array, 0, CMD_Array.Length);

                            ThreadStart_Method_Get_EPPROM_MRecState = delegate
                            {
                                try
                                {
                                    do //check for command code
                                        ReceivedUSBArray = Read(device, (byte)CMD);
                                    while (ReceivedUSBArray[2] != (byte)CMD);
                                }
                                catch { }
                                if (ReceivedUSBArray != null && ReceivedUSBArray[3] == 0x00 && ReceivedUSBArray.Length >= (4 + 1))
                                {
                                    message = ReceivedUSBArray[4].ToString();
                                }
                                if (EPPROMDataReceived != null) EPPROMDataReceived(device, CMD, EPPROM, message);
                            };

                            th = new Thread(ThreadStart_Method_Get_EPPROM_MRecState);
                            th.Start();
                            #endregion
                            break;
                        case USBEPPROM.EPPROM_ECO_Start:
                            #region
                            CMD_Array = new byte[6];
                            //Write Operation
                            CMD_Array[0] = 0x00;//ReportID - not important
                            CMD_Array[1] = 0x01;//Transfer length
                            CMD_Array[2] = (byte)CMD; //Command code - Get EPPROM
                            // ECO_Start and ECO_Stop share byte 3 and length 6 and differ only in
                            // byte 4 (0 and 6). The TimeSpan overload writes them with the same
                            // three bytes.
                            CMD_Array[3] = 0x0b;
                            CMD_Array[4] = 0x00;
                            CMD_Array[5] = 0x06;
                            device.HidStream.Write(CMD_Array, 0, CMD_Array.Length);

                            ThreadStart_Method_Get_EPPROM_ECO_Start = delegate
                            {
                                try
                                {
                                    do //check for command code
                                        ReceivedUSBArray = Read(device, (byte)CMD);
                                    while (ReceivedUSBArray[2] != (byte)CMD);
                                }
                                catch { }
                                // Needs status zero and ten bytes. Up to six characters are copied
                                // from byte 4, stopping at '^', so six digits written as 07:15:30
                                // come back as "071530".
                                if (ReceivedUSBArray != null && ReceivedUSBArray[3] == 0x00 && ReceivedUSBArray.Length >= (4 + 6))
                                {
                                    for (int i = 0; i < 6; i++)
                                    {
                                        if (ReceivedUSBArray[4 + i] == '^')
                                            break;
                                        message += Convert.ToChar(ReceivedUSBArray[4 + i]);
                                    }
                                }
                                if (EPPROMDataReceived != null) EPPROMDataReceived(device, CMD, EPPROM, message);
                            };

                            th = new Thread(ThreadStart_Method_Get_EPPROM_ECO_Start);
                            th.Start();
                            #endregion
                            break;
                        case USBEPPROM.EPPROM_ECO_Stop:
                            #region
                            CMD_Array = new byte[6];
                            //Write Operation
                            CMD_Array[0] = 0x00;//ReportID - not important
                            CMD_Array[1] = 0x01;//Transfer length
                            CMD_Array[2] = (byte)CMD; //Command code - Get EPPROM
                            CMD_Array[3] = 0x0b;
                            CMD_Array[4] = 0x06;
                            CMD_Array[5] = 0x06;
                            device.HidStream.Write(CMD_Array, 0, CMD_Array.Length);

                            ThreadStart_Method_Get_EPPROM_ECO_Stop = delegate
                            {
                                try
                                {
                                    do //check for command code
                                        ReceivedUSBArray = Read(device, (byte)CMD);
                                    while (ReceivedUSBArray[2] != (byte)CMD);
                                }
                                catch { }
                                if (ReceivedUSBArray != null && ReceivedUSBArray[3] == 0x00 && ReceivedUSBArray.Length >= (4 + 6))
                                {
                                    for (int i = 0; i < 6; i++)
                                    {
                                        if (ReceivedUSBArray[4 + i] == '^')
                                            break;
                                        message += Convert.ToChar(ReceivedUSBArray[4 + i]);
                                    }
                                }
                                if (EPPROMDataReceived != null) EPPROMDataReceived(device, CMD, EPPROM, message);
                            };

                            th = new Thread(ThreadStart_Method_Get_EPPROM_ECO_Stop);
                            th.Start();
                            #endregion
                            break;
                        case USBEPPROM.EPPROM_Friendly_Name:
                            #region
                            CMD_Array = new byte[6];
                            //Write Operation
                            CMD_Array[0] = 0x00;//ReportID - not important
                            CMD_Array[1] = 0x01;//Transfer length
                            CMD_Array[2] = (byte)CMD; //Command code - Get EPPROM
                            CMD_Array[3] = 0x01;
                            CMD_Array[4] = 0x00;
                            CMD_Array[5] = 11;
                            device.HidStream.Write(CMD_Array, 0, CMD_Array.Length);

                            ThreadStart_Method_Get_EPPROM_Friendly_Name = delegate
                            {
                                try
                                {
                                    do //check for command code
                                        ReceivedUSBArray = Read(device, (byte)CMD);
                                    while (ReceivedUSBArray[2] != (byte)CMD);
                                }
                                catch { }
                                // Reads up to eleven characters and stops at '^', which the Set
                                // overload appends to shorter names. "ABC^" gives "ABC", while an
                                // eleven-character name has no marker and is copied whole.
                                if (ReceivedUSBArray != null && ReceivedUSBArray[3] == 0x00 && ReceivedUSBArray.Length >= (4 + 11))
                                {
                                    for (int i = 0; i < 11; i++)
                                    {
                                        if (ReceivedUSBArray[4 + i] == '^')
                                            break;
                                        message += Convert.ToChar(ReceivedUSBArray[4 + i]);
                                    }
                                }
                                if (EPPROMDataReceived != null) EPPROMDataReceived(device, CMD, EPPROM, message);
                            };

                            th = new Thread(ThreadStart_Method_Get_EPPROM_Friendly_Name);
                            th.Start();
                            #endregion
                            break;
                        case USBEPPROM.EPPROM_Campaign_Name:
                            #region
                            CMD_Array = new byte[6];
                            //Write Operation
                            CMD_Array[0] = 0x00;//ReportID - not important
                            CMD_Array[1] = 0x01;//Transfer length
                            CMD_Array[2] = (byte)CMD; //Command code - Get EPPROM
                            CMD_Array[3] = 0x01;
                            CMD_Array[4] = 0x10;
                            CMD_Array[5] = 16;
                            device.HidStream.Write(CMD_Array, 0, CMD_Array.Length);

                            ThreadStart_Method_Get_EPPROM_Campaign_Name = delegate
                            {
                                try
                                {
                                    do //check for command code
                                        ReceivedUSBArray = Read(device, (byte)CMD);
                                    while (ReceivedUSBArray[2] != (byte)CMD);
                                }
                                catch { }
                                // Same rule as the friendly name with sixteen bytes. It needs at
                                // least twenty reply bytes before parsing.
                                if (ReceivedUSBArray != null && ReceivedUSBArray[3] == 0x00 && ReceivedUSBArray.Length >= (4 + 16))
                                {
                                    for (int i = 0; i < 16; i++)
                                    {
                                        if (ReceivedUSBArray[4 + i] == '^')
                                            break;
                                        message += Convert.ToChar(ReceivedUSBArray[4 + i]);
                                    }
                                }
                                if (EPPROMDataReceived != null) EPPROMDataReceived(device, CMD, EPPROM, message);
                            };

                            th = new Thread(ThreadStart_Method_Get_EPPROM_Campaign_Name);
                            th.Start();
                            #endregion
                            break;
                        case USBEPPROM.EPPROM_Lock:
                            #region
                            CMD_Array = new byte[6];
                            //Write Operation
                            CMD_Array[0] = 0x00;//ReportID - not important
                            CMD_Array[1] = 0x01;//Transfer length
                            CMD_Array[2] = (byte)CMD; //Command code - Get EPPROM
                            CMD_Array[3] = 0x02;
                            CMD_Array[4] = 0x0B;
                            CMD_Array[5] = 0x01;
                            device.HidStream.Write(CMD_Array, 0, CMD_Array.Length);

                            ThreadStart_Method_Get_EPPROM_Lock = delegate
                            {
                                try
                                {
                                    do //check for command code
                                        ReceivedUSBArray = Read(device, (byte)CMD);
                                    while (ReceivedUSBArray[2] != (byte)CMD);
                                }
                                catch { }
                                if (ReceivedUSBArray != null && ReceivedUSBArray[3] == 0x00 && ReceivedUSBArray.Length >= (4 + 1))
                                {
                                    message = ReceivedUSBArray[4].ToString();
                                }
                                if (EPPROMDataReceived != null) EPPROMDataReceived(device, CMD, EPPROM, message);
                            };

                            th = new Thread(ThreadStart_Method_Get_EPPROM_Lock);
                            th.Start();
                            #endregion
                            break;
                    }
                    break;
            }
        }
        }
        catch
        {
            Disconnect(device);
        }
    }

    /// <summary>
    /// Writes one settings field from a string. The reply is awaited but not parsed, so
    /// EPPROMDataReceived always carries an empty message. Parse failures in building the request
    /// go to the outer catch and disconnect the device.
    /// </summary>
    public static void SendCommand(USBDevice device, USBCommands CMD, USBEPPROM EPPROM, string value)
    {
        Thread th;
        try
        {
            if (device.HidStream != null && device.HidStream.CanRead && device.HidStream.CanWrite)
            {
              ThreadStart ThreadStart_Method_Set_EPPROM_PRecUnit = null;
              ThreadStart ThreadStart_Method_Set_EPPROM_Friendly_Name = null;
              ThreadStart ThreadStart_Method_Set_EPPROM_Campaign_Name = null;
              ThreadStart ThreadStart_Method_Set_EPPROM_Sampling_Time = null;
              ThreadStart ThreadStart_Method_Set_EPPROM_Lock = null;

              byte[] ReceivedUSBArray = null;
              byte[] CMD_Array = null;
              string message = "";

              th = null;
                switch (CMD)
                {
                    case USBCommands.Cmd_Set_EPPROM:
                        switch (EPPROM)
                        {
                            case USBEPPROM.EPPROM_PRec_Unit:
                                #region EPPROM_PRec_Unit
                                CMD_Array = new byte[7];
                                //Write Operation
                                CMD_Array[0] = 0x00;//ReportID - not important
                                CMD_Array[1] = 0x01;//Transfer length
                                CMD_Array[2] = (byte)CMD; //Command code - Set EPPROM
                                CMD_Array[3] = 0x02;
                                CMD_Array[4] = 0x01;
                                CMD_Array[5] = 0x01; //Max Len
                                // "0" sends the character '0', while any other integer, for
                                // example "2" or "-1", sends '1'. Text that is not an integer
                                // throws and disconnects.
                                CMD_Array[6] = Convert.ToInt32(value) == 0 ? Convert.ToByte('0') : Convert.ToByte('1');//
                                device.HidStream.Write(CMD_Array, 0, CMD_Array.Length);

                                ThreadStart_Method_Set_EPPROM_PRecUnit = delegate
                                {
                                    try
                                    {
                                        do //check for command code
                                            ReceivedUSBArray = Read(device, (byte)CMD);
                                        while (ReceivedUSBArray[2] != (byte)CMD);
                                    }
                                    catch { }
                                    if (EPPROMDataReceived != null) EPPROMDataReceived(device, CMD, EPPROM, message);
                                };

                                th = new Thread(ThreadStart_Method_Set_EPPROM_PRecUnit);
                                th.Start();
                                #endregion
                                break;
                            case USBEPPROM.EPPROM_Friendly_Name:
                                #region EPPROM Friendly_Name
                                // Exactly eleven characters are sent as they are. Any other length
                                // gets '^' appended, so "ABC" becomes "ABC^": a ten-byte request
                                // with byte 5 = 4. A value longer than eleven is sent with the
                                // marker as well.
                                value = (value.Length == 11) ? value : value + '^';
                                CMD_Array = new byte[6 + value.Length];
                                //Write Operation
                                CMD_Array[0] = 0x00;//ReportID - not important
                                CMD_Array[1] = 0x01;//Transfer length
                                CMD_Array[2] = (byte)CMD; //Command code - Set EPPROM
                                CMD_Array[3] = 0x01;
                                CMD_Array[4] = 0x00;
                                // Byte 5 is the length after the marker was added, not the fixed
                                // field size.
                                CMD_Array[5] = Convert.ToByte(value.Length); //Max Len
                                for (int i = 0; i < value.Length; i++)
                                {
                                    // A character above 255 makes Convert.ToByte throw, and the
                                    // outer catch then disconnects.
                                    CMD_Array[6 + i] = Convert.ToByte(value[i]);
                                }
                                device.HidStream.Write(CMD_Array, 0, CMD_Array.Length);

                                ThreadStart_Method_Set_EPPROM_Friendly_Name = delegate
                                {
                                    try
                                    {
                                        do //check for command code
                                            ReceivedUSBArray = Read(device, (byte)CMD);
                                        while (ReceivedUSBArray[2] != (byte)CMD);
                                    }
                                    catch { }
                                    if (EPPROMDataReceived != null) EPPROMDataReceived(device, CMD, EPPROM, message);
                                };

                                th = new Thread(ThreadStart_Method_Set_EPPROM_Friendly_Name);
                                th.Start();
                                #endregion
                                break;
                            case USBEPPROM.EPPROM_Campaign_Name:
                                #region EPPROM Campaign_Name
                                // Same rule as the friendly name with sixteen as the full length.
                                // "Test" is sent as "Test^" with byte 5 = 5.
                                value = (value.Length == 16) ? value : value + '^';
                                CMD_Array = new byte[6 + value.Length];
                                //Write Operation
                                CMD_Array[0] = 0x00;//ReportID - not important
                                CMD_Array[1] = 0x01;//Transfer length
                                CMD_Array[2] = (byte)CMD; //Command code - Set EPPROM
                                CMD_Array[3] = 0x01;
                                CMD_Array[4] = 0x10;
                                CMD_Array[5] = Convert.ToByte(value.Length); //Max Len
                                for (int i = 0; i < value.Length; i++)
                                {
                                    CMD_Array[6 + i] = Convert.ToByte(value[i]);
                                }
                                device.HidStream.Write(CMD_Array, 0, CMD_Array.Length);

                                ThreadStart_Method_Set_EPPROM_Campaign_Name = delegate
                                {
                                    try
                                    {
                                        do //check for command code
                                            ReceivedUSBArray = Read(device, (byte)CMD);
                                        while (ReceivedUSBArray[2] != (byte)CMD);
                                    }
                                    catch { }
                                    if (EPPROMDataReceived != null) EPPROMDataReceived(device, CMD, EPPROM, message);
                                };

                                th = new Thread(ThreadStart_Method_Set_EPPROM_Campaign_Name);
                                th.Start();
                                #endregion
                                break;
                            case USBEPPROM.EPPROM_Sampling_Time:
                                #region EPPROM Sampling_Time
                                CMD_Array = new byte[9];
                                //Write Operation
                                CMD_Array[0] = 0x00;//ReportID - not important
                                CMD_Array[1] = 0x01;//Transfer length
                                CMD_Array[2] = (byte)CMD; //Command code - Set EPPROM
                                CMD_Array[3] = 0x02;
                                CMD_Array[4] = 0x06;
                                CMD_Array[5] = 0x03; //Max Len
                                // Only the first three characters are sent, and any further ones
                                // are ignored. "010" sends '0','1','0', while a shorter string
                                // throws and disconnects.
                                CMD_Array[6] = Convert.ToByte(value[0]);
                                CMD_Array[7] = Convert.ToByte(value[1]);
                                CMD_Array[8] = Convert.ToByte(value[2]);
                                device.HidStream.Write(CMD_Array, 0, CMD_Array.Length);

                                ThreadStart_Method_Set_EPPROM_Sampling_Time = delegate
                                {
                                    try
                                    {
                                        do //check for command code
                                            ReceivedUSBArray = Read(device, (byte)CMD);
                                        while (ReceivedUSBArray[2] != (byte)CMD);
                                    }
                                    catch { }
                                    if (EPPROMDataReceived != null) EPPROMDataReceived(device, CMD, EPPROM, message);
                                };

                                th = new Thread(ThreadStart_Method_Set_EPPROM_Sampling_Time);
                                th.Start();
                                #endregion
                                break;
                            case USBEPPROM.EPPROM_Lock:
                                #region
                                CMD_Array = new byte[7];
                                //Write Operation
                                CMD_Array[0] = 0x00;//ReportID - not important
                                CMD_Array[1] = 0x01;//Transfer length
                                CMD_Array[2] = (byte)CMD; //Command code - Set EPPROM
                                CMD_Array[3] = 0x02;
                                CMD_Array[4] = 0x0B;
                                CMD_Array[5] = 0x01; //Max Len
                                // Convert.ToBoolean accepts "True" or "False" in any letter case.
                                // True sends '1', false sends '0', and other text throws and
                                // disconnects.
                                CMD_Array[6] = Convert.ToBoolean(value) ? Convert.ToByte('1') : Convert.ToByte('0');//
                                device.HidStream.Write(CMD_Array, 0, CMD_Array.Length);

                                ThreadStart_Method_Set_EPPROM_Lock = delegate
                                {
                                    try
                                    {
                                        do //check for command code
                                            ReceivedUSBArray = Read(device, (byte)CMD);
                                        while (ReceivedUSBArray[2] != (byte)CMD);

                                    }
                                    catch { }
                                    if (EPPROMDataReceived != null) EPPROMDataReceived(device, CMD, EPPROM, message);
                                };

                                th = new Thread(ThreadStart_Method_Set_EPPROM_Lock);
                                th.Start();
                                #endregion
                                break;
                        }
                        break;
                }
            }
        }

        catch
        {
            Disconnect(device);
        }
    }
    
    /// <summary>
    /// Writes the ECO start or stop field as six ASCII digits, hours, minutes and seconds, using
    /// the same bytes 3 to 5 that the Get overload reads back. The reply is not parsed.
    /// </summary>
    public static void SendCommand(USBDevice device, USBCommands CMD, USBEPPROM EPPROM, TimeSpan time)
    {
        Thread th;
        try
        {
            if (device.HidStream != null && device.HidStream.CanRead && device.HidStream.CanWrite)
            {
              ThreadStart ThreadStart_Method_Get_EPPROM_ECO_Start = null;
              ThreadStart ThreadStart_Method_Get_EPPROM_ECO_Stop = null;

                byte[] ReceivedUSBArray = null;
                byte[] CMD_Array = null;
                string message = "";

              th = null;
                switch (CMD)
                {
                    case USBCommands.Cmd_Set_EPPROM:
                        switch (EPPROM)
                        {
                            case USBEPPROM.EPPROM_ECO_Start:
                                #region
                                CMD_Array = new byte[12];
                                //Write Operation
                                CMD_Array[0] = 0x00;//ReportID - not important
                                CMD_Array[1] = 0x01;//Transfer length
                                CMD_Array[2] = (byte)CMD; //Command code - Set EPPROM
                                CMD_Array[3] = 0x0b;
                                CMD_Array[4] = 0;
                                CMD_Array[5] = 6;
                                // Each unit becomes two characters via AddZero. 7:05:30 sends
                                // '0','7','0','5','3','0'. Days are not part of the Hours
                                // component, so a span of one day and two hours sends "02" for the
                                // hours.
                                CMD_Array[6] = Convert.ToByte(AddZero(time.Hours)[0]);
                                CMD_Array[7] = Convert.ToByte(AddZero(time.Hours)[1]);
                                CMD_Array[8] = Convert.ToByte(AddZero(time.Minutes)[0]);
                                CMD_Array[9] = Convert.ToByte(AddZero(time.Minutes)[1]);
                                CMD_Array[10] = Convert.ToByte(AddZero(time.Seconds)[0]);
                                CMD_Array[11] = Convert.ToByte(AddZero(time.Seconds)[1]);
                                device.HidStream.Write(CMD_Array, 0, CMD_Array.Length);

                                ThreadStart_Method_Get_EPPROM_ECO_Start = delegate
                                {
                                    try
                                    {
                                        do //check for command code
                                            ReceivedUSBArray = Read(device, (byte)CMD);
                                        while (ReceivedUSBArray[2] != (byte)CMD);
                                    }
                                    catch { }
                                    if (EPPROMDataReceived != null) EPPROMDataReceived(device, CMD, EPPROM, message);
                                };

                                th = new Thread(ThreadStart_Method_Get_EPPROM_ECO_Start);
                                th.Start();
                                #endregion
                                break;
                            case USBEPPROM.EPPROM_ECO_Stop:
                                #region
                                CMD_Array = new byte[12];
                                //Write Operation
                                CMD_Array[0] = 0x00;//ReportID - not important
                                CMD_Array[1] = 0x01;//Transfer length
                                CMD_Array[2] = (byte)CMD; //Command code - Set EPPROM
                                CMD_Array[3] = 0x0b;
                                CMD_Array[4] = 0x06;
                                CMD_Array[5] = 6;
                                CMD_Array[6] = Convert.ToByte(AddZero(time.Hours)[0]);
                                CMD_Array[7] = Convert.ToByte(AddZero(time.Hours)[1]);
                                CMD_Array[8] = Convert.ToByte(AddZero(time.Minutes)[0]);
                                CMD_Array[9] = Convert.ToByte(AddZero(time.Minutes)[1]);
                                CMD_Array[10] = Convert.ToByte(AddZero(time.Seconds)[0]);
                                CMD_Array[11] = Convert.ToByte(AddZero(time.Seconds)[1]);
                                device.HidStream.Write(CMD_Array, 0, CMD_Array.Length);

                                ThreadStart_Method_Get_EPPROM_ECO_Stop = delegate
                                {
                                    try
                                    {
                                        do //check for command code
                                            ReceivedUSBArray = Read(device, (byte)CMD);
                                        while (ReceivedUSBArray[2] != (byte)CMD);
                                    }
                                    catch { }
                                    if (EPPROMDataReceived != null) EPPROMDataReceived(device, CMD, EPPROM, message);
                                };

                                th = new Thread(ThreadStart_Method_Get_EPPROM_ECO_Stop);
                                th.Start();
                                #endregion 
                                break;
                        }
                        break;
                }
            }
        }
        catch
        {
            Disconnect(device);
        }
    }

    /// <summary>
    /// True only when the device object exists, its stream is open and the structure filled by the
    /// last Scanning reports the device attached. Any exception is logged and reported as false.
    /// </summary>
    public static bool IsConnect(USBDevice device)
    {
        try
        {
            return device != null && device.HidStream != null && deviceInformationStructure.IsDeviceAttached;
        }
        catch (Exception ex)
        {
            Log.PendingError(ex);
            return false;
        }
    }

    /// <summary>
    /// Looks up HID devices with the given vendor and product IDs. It reports the result through
    /// ScanningComplete: a new device object when one is found and none is connected, the existing
    /// one when already connected, or null when nothing matches.
    /// </summary>
    public static void Scanning(int vid, int pid)
    {
        try
        {
          #region Scanning
          HidDeviceLoader hidDeviceLoader = new HidDeviceLoader();
          List<HidDevice> devices = hidDeviceLoader.GetDevices().ToList();

          // Walks backwards so RemoveAt does not shift entries that have not been checked yet.
          for (int i = devices.Count - 1; i >= 0; i--)
          {
            if (devices[i].VendorID != vid || devices[i].ProductID != pid)
              devices.RemoveAt(i);
          }

          // Only when no stream is open is Device replaced. A scan while connected keeps the
          // current object and its stream.
          if (devices.Count > 0 && (Device == null || Device.HidStream == null))
          {
            deviceInformationStructure = new DeviceInformationStructure();
            deviceInformationStructure.TargetVendorId = (ushort)vid;
            deviceInformationStructure.TargetProductId = (ushort)pid;

            // Filled by reference. IsConnect later reads its attached flag.
            DeviceDiscovery.FindTargetDevice(ref deviceInformationStructure);

            // Removing before adding keeps repeated scans from stacking the same handlers on the
            // notifier.
            DeviceChangeNotifier.DeviceAttached -= DeviceChangeNotifier_DeviceAttached;
            DeviceChangeNotifier.DeviceDetached -= DeviceChangeNotifier_DeviceDetached;
            DeviceChangeNotifier.DeviceAttached += DeviceChangeNotifier_DeviceAttached;
            DeviceChangeNotifier.DeviceDetached += DeviceChangeNotifier_DeviceDetached;
            // The new object starts with an empty Replies list and no stream, so Connect must be
            // called before any SendCommand. The first matching device is used.
            Device = new USBDevice();
            Device.HidDevice = devices[0];
            Device.HidStream = null;

              if (ScanningComplete != null)
              {
                  ScanningComplete(Device);
              }
          }
          else if (devices.Count > 0 && Device != null && Device.HidStream != null)//already connected
          {
              // Already connected: the existing Device, stream unchanged, is reported again.
              if (ScanningComplete != null)
              {
                  ScanningComplete(Device);
              }
          }
          else//еще не подключены или не найдены
          {
              // No matching device. Handlers get null, while the static Device keeps its previous
              // value.
              if (ScanningComplete != null) ScanningComplete(null);
          }

          #endregion
        }
        catch (Exception ex)
        {
            Log.PendingError(ex);
        }
    }

    /// <summary>
    /// Opens the device's stream and sends the open feature report. It raises Connected on success
    /// and ConnectionFail when opening fails or no device is given.
    /// </summary>
    public static void Connect(USBDevice device)
    {
        try
        {
            // Only a device with a HidDevice and no open stream is opened. Calling this on a
            // connected device does nothing and raises no event.
            if (device != null && device.HidDevice != null && device.HidStream == null)
            {
                try
                {
                    // Either Open or the open report can throw. Both lead to the cleanup below and
                    // to ConnectionFail.
                    device.HidStream = device.HidDevice.Open();
                    device.HidStream.SetFeature(openBufferComunication, 0, openBufferComunication.Length);
                    if (Connected != null) Connected(device);
                }
                catch
                {
                    // When Open worked but the open report failed, the close report and Close are
                    // tried, any error there is ignored, and the stream is cleared so a later
                    // Connect can retry.
                    if (device.HidStream != null)
                    {
                        try
                        {
                          device.HidStream.SetFeature(closeBufferComunication, 0, closeBufferComunication.Length);
                          device.HidStream.Close();
                        }
                        catch { }
                        device.HidStream = null;
                    }

                    if (ConnectionFail != null) ConnectionFail(device);
                }
            }
            else
            {
                // ConnectionFail here means the device or its HidDevice was missing. The argument
                // passed to handlers may be null.
                if ((device == null || device.HidDevice == null) && ConnectionFail != null)
                  ConnectionFail(device);
            }
        }
        catch (Exception ex) { Log.PendingError(ex); }
    }
    
    /// <summary>
    /// Closes the device's stream and raises Disconnected. A device without an open stream is left
    /// alone and raises nothing.
    /// </summary>
    public static void Disconnect(USBDevice device)
    {
        try
        {
            if (device != null && device.HidDevice != null && device.HidStream != null)
            {
                try
                {
                  // The close report is sent before Close, the same order the detach handler uses.
                  device.HidStream.SetFeature(closeBufferComunication, 0, closeBufferComunication.Length);
                  device.HidStream.Close();
                  device.HidStream = null;
                }
                catch
                {
                    // If this Close throws, the outer handler logs it, HidStream stays set and
                    // Disconnected is not raised.
                    device.HidStream.Close();
                    device.HidStream = null;
                }

                // Raised on the caller's thread. When called from a SendCommand catch, that is the
                // thread that tried to send.
                if (Disconnected != null) Disconnected(device);
            }
        }
        catch (Exception ex)
        {
            Log.PendingError(ex);
        }
    }

    /// <summary>
    /// Opens the stream if needed, without raising Connected or ConnectionFail. It then reads the
    /// friendly name synchronously on the calling thread, closes the stream and returns the name,
    /// or "" on any failure. The stream is closed even if it was open before the call.
    /// </summary>
    public static string RapidConnection(USBDevice device)
    {
        try
        {
            // A null device skips this block and then throws on the next check. The outer catch
            // logs that and returns "".
            if (device != null && device.HidDevice != null && device.HidStream == null)
            {
                try
                {
                    device.HidStream = device.HidDevice.Open();
                    device.HidStream.SetFeature(openBufferComunication, 0, openBufferComunication.Length);
                }
                catch
                {
                    if (device.HidStream != null)
                    {
                        try
                        {
                          device.HidStream.SetFeature(closeBufferComunication, 0, closeBufferComunication.Length);
                          device.HidStream.Close();
                        }
                        catch { }
                        device.HidStream = null;
                    }
                }
            }

            
            // A failed open left HidStream null, so the method returns "" without sending
            // anything.
            if (device.HidStream != null)
            {
                try
                {
                    // Same request bytes as the Get_EPPROM Friendly_Name case of SendCommand.
                    byte[] CMD_Array = new byte[6];
                    CMD_Array[0] = 0x00;//ReportID - not important
                    CMD_Array[1] = 0x01;//Transfer length
                    CMD_Array[2] = (byte)USBCommands.Cmd_Get_EPPROM; //Command code - Get EPPROM
                    CMD_Array[3] = 0x01;
                    CMD_Array[4] = 0x0;
                    CMD_Array[5] = 11; //Max Len
                    device.HidStream.Write(CMD_Array, 0, CMD_Array.Length);

                    // Stays null if Read throws, which yields an empty name.
                    byte[] ReceivedUSBArray = null;
                    try
                    {
                        do //check for command code
                            ReceivedUSBArray = Read(device, (byte)USBCommands.Cmd_Get_EPPROM);
                        while (ReceivedUSBArray[2] != (byte)USBCommands.Cmd_Get_EPPROM);
                    }
                    catch { }

                    string message = "";
                    // Neither the status byte nor the length is checked here. A reply shorter than
                    // fifteen bytes throws, and the catch below closes the stream and returns "".
                    if (ReceivedUSBArray != null)
                    {
                        for (int i = 0; i < 11; i++)
                        {
                            if (ReceivedUSBArray[4 + i] == '^')
                                break;
                            message = message + Convert.ToChar(ReceivedUSBArray[4 + i]);
                        }
                    }

                    // The close report is sent and the stream closed without raising Disconnected.
                    // A failure still clears HidStream.
                    if (device != null && device.HidDevice != null && device.HidStream != null)
                    {
                        try
                        {
                          device.HidStream.SetFeature(closeBufferComunication, 0, closeBufferComunication.Length);
                          device.HidStream.Close();
                          device.HidStream = null;
                        }
                        catch 
                        {
                          device.HidStream = null;
                        }
                    }

                    // Name up to the '^' marker or eleven characters, for example "ABC" from
                    // "ABC^".
                    return message;
                }
                catch
                {
                  // A failed request still closes the stream, as above.
                  try
                  {
                    device.HidStream.SetFeature(closeBufferComunication, 0, closeBufferComunication.Length);
                    device.HidStream.Close();
                  }
                  catch { }
                  device.HidStream = null;
                  return "";
                }
            }
          return "";
        }
        catch (Exception ex) 
        {
          Log.PendingError(ex);
          return "";
        }
    }


    /// <summary>
    /// Same friendly-name read as RapidConnection, but on a stream that is already open, which it
    /// leaves open. It returns "" when no stream is open or anything fails.
    /// </summary>
    public static string RapidRequest(USBDevice device)
    {
      try
      {
        // A null device throws here, and the outer catch logs it and returns "".
        if (device.HidStream != null)
        {
          try
          {
            byte[] CMD_Array = new byte[6];
            CMD_Array[0] = 0x00;//ReportID - not important
            CMD_Array[1] = 0x01;//Transfer length
            CMD_Array[2] = (byte)USBCommands.Cmd_Get_EPPROM; //Command code - Get EPPROM
            CMD_Array[3] = 0x01;
            CMD_Array[4] = 0x0;
            CMD_Array[5] = 11; //Max Len
            device.HidStream.Write(CMD_Array, 0, CMD_Array.Length);

            byte[] ReceivedUSBArray = null;
            try
            {
              do //check for command code
                ReceivedUSBArray = Read(device, (byte)USBCommands.Cmd_Get_EPPROM);
              while (ReceivedUSBArray[2] != (byte)USBCommands.Cmd_Get_EPPROM);
            }
            catch { }

            string message = "";
            // As in RapidConnection, the status byte is not checked, and a short reply throws into
            // the catch that returns "".
            if (ReceivedUSBArray != null)
            {
              for (int i = 0; i < 11; i++)
              {
                if (ReceivedUSBArray[4 + i] == '^')
                  break;
                message = message + Convert.ToChar(ReceivedUSBArray[4 + i]);
              }
            }
            return message;
          }
          catch
          {
            return "";
          }
        }
        return "";
      }
      catch (Exception ex)
      {
        Log.PendingError(ex);
        return "";
      }
    }

    #endregion Methods
}
