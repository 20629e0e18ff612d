/*
 * A modal window that lists Bluetooth and USB HID devices and keeps each row's connected state and
 * colour in step with events from BluetoothService and USB. The constructor subscribes to both
 * services' static events and starts Bluetooth discovery. When discovery completes, the Bluetooth
 * rows are rebuilt and a USB scan is started; its completion appends a USB row. Closing
 * unsubscribes every handler and enables the main window's ConfigureRegistration control only if a
 * listed row is still connected. Rows start at index 1 of Devices, so child 0 is never removed or
 * visited by the indexed loops. Friendly-name edits made in a row are sent to the device, by a
 * Bluetooth command or by a USB EPPROM write.
 */
using System;
using System.IO.Ports;
using System.Windows;
using System.Windows.Media;
using RALNERIA.App_Code.service;
using System.Windows.Controls;
using System.Collections.Generic;
using RALNERIA.UserControls.Controls;
using Path = System.IO.Path;
using System.Windows.Threading;
using Microsoft.Win32;
using UsbHid;
using RALNERIA.User_Code;

namespace RALNERIA.UserControls.Tools
{
    public partial class ConnectionDisconnection : Window
    {
        /// <summary>
        /// Owner window; the Closing handler writes its ConfigureRegistration enabled state.
        /// </summary>
        private MainWindow win;

        //Costruttore
        public ConnectionDisconnection(MainWindow window)
        {

            InitializeComponent();

            win = window;

            // Runs before the FindResource call below so the title key can be found in the
            // language dictionary that it merges.
            SetLanguage();
            Title = FindResource("ConnessioneDisconnessione").ToString();

            ShowActivated = true;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Normal;
            Owner = window;
            // The handler runs once the native window handle exists, which is why it is attached
            // to SourceInitialized rather than called here.
            IconRemover ir = new IconRemover(true, true, true, true, false);
            SourceInitialized += ir.OnSourceInitialized;

            // BluetoothService and USB expose static events, so unsubscribing here stops them from
            // calling back into this window after it has closed.
            Closing +=
                delegate
                {
                    RALNERIA.App_Code.service.BluetoothService.OnDiscoveryComplete -= BluetoothService_onScanning;
                    RALNERIA.App_Code.service.BluetoothService.OnConnect -= BluetoothService_onConnesione;
                    RALNERIA.App_Code.service.BluetoothService.OnConnectFail -= BluetoothService_onConnectionFail;
                    RALNERIA.App_Code.service.BluetoothService.OnDisconnect -= BluetoothService_onDisconnesione;

                    USB.ScanningComplete -= USB_ScanningComplete;
                    USB.Connected -= USB_Connected;
                    USB.ConnectionFail -= USB_ConnectionFail;
                    USB.Disconnected -= USB_Disconnected;
                    USB.Attached -= USB_Attached;
                    USB.Detached -= USB_Detached;
                    USB.EPPROMDataReceived -= USB_EPPROMDataReceived;

                    // Only DeviceLine children are gathered; any other child, such as the one kept
                    // at index 0, is ignored.
                    List<DeviceLine> dls = new List<DeviceLine>();
                    foreach (var child in Devices.Children)
                    {
                        if (child is DeviceLine)
                            dls.Add((DeviceLine)child);
                    }

                    // Becomes true at the first connected row and stays false when there are no
                    // rows. For example, with one disconnected USB row and one connected Bluetooth
                    // row, the loop breaks on the second row and registration is enabled.
                    bool enable = false;
                    foreach (DeviceLine dl in dls)
                    {
                        // A Port of "USB" routes the check to USB.IsConnect with UsbDevice; any
                        // other port uses BluetoothService.IsConnect with Device.
                        if (dl.Port == "USB" && USB.IsConnect(dl.UsbDevice))
                        {
                            enable = true;
                            break;
                        }
                        else if (dl.Port != "USB" && App_Code.service.BluetoothService.IsConnect(dl.Device))
                        {
                            enable = true;
                            break;
                        }
                    }
                    win.ConfigureRegistration.IsEnabled = enable;
                };

            // Subscriptions are made before Discovery is called so the completion event cannot
            // fire without a handler attached.
            RALNERIA.App_Code.service.BluetoothService.OnDiscoveryComplete += BluetoothService_onScanning;
            RALNERIA.App_Code.service.BluetoothService.OnConnect += BluetoothService_onConnesione;
            RALNERIA.App_Code.service.BluetoothService.OnConnectFail += BluetoothService_onConnectionFail;
            RALNERIA.App_Code.service.BluetoothService.OnDisconnect += BluetoothService_onDisconnesione;

            USB.ScanningComplete += USB_ScanningComplete;
            USB.Connected += USB_Connected;
            USB.ConnectionFail += USB_ConnectionFail;
            USB.Disconnected += USB_Disconnected;
            USB.Attached += USB_Attached;
            USB.Detached += USB_Detached;
            USB.EPPROMDataReceived += USB_EPPROMDataReceived;

            // Starts the chain OnDiscoveryComplete → BluetoothService_onScanning → USB.Scanning →
            // USB_ScanningComplete.
            App_Code.service.BluetoothService.Discovery();
            // ShowDialog blocks inside the constructor until the window closes, so constructing
            // this object returns only after the Closing handler has run.
            ShowDialog();
        }

        //Metodo che gestisce il fallimento della Connessione del Device
        public void BluetoothService_onConnectionFail(Device d)
        {
            // Failure and success are handled the same way: the rows are refreshed from the
            // service state, and the progress indicator gives way to the list.
            FixDevicesConnectionWindow(d);
            Progress.Visibility = Visibility.Hidden;
            Devices.Visibility = Visibility.Visible;
        }

        //Metodo che gestisce la connessione del Device
        public void BluetoothService_onConnesione(Device d)
        {
            FixDevicesConnectionWindow(d);
            Progress.Visibility = Visibility.Hidden;
            Devices.Visibility = Visibility.Visible;
        }

        //Metodo che gestisce la disconnessione del Device
        public void BluetoothService_onDisconnesione(Device d)
        {
            // No visibility change here; FixDevicesConnectionWindow itself hides Progress at the
            // end of its UI work.
            FixDevicesConnectionWindow(d);
        }

        //Metodo che gestisce la corretta visualizzazione dei colori delle DeviceLine nella finestra
        private void FixDevicesConnectionWindow(Device dLauncher)
        {
            // Exceptions are logged through Log.PendingError and the window stays open.
            try
            {
                // Runs the refresh on the window's UI thread and waits for it to finish before
                // returning.
                this.Dispatcher.Invoke(new Action(delegate
                {
                    // For each known Bluetooth device, every row from index 1 on is cast to
                    // DeviceLine, so a child of any other type there throws and is logged by the
                    // catch. A row with a matching address takes that device's state. Rows with an
                    // empty Address and a UsbDevice are the USB rows, and they are re-evaluated
                    // once per Bluetooth device, so with an empty CurrentDeviceList no row is
                    // touched.
                    foreach (Device d in App_Code.service.BluetoothService.CurrentDeviceList)
                    {
                        for (int i = 1; i < Devices.Children.Count; i++)
                        {
                            if (d.BTHDevice.Address.Equals(((DeviceLine)Devices.Children[i]).Address))
                            {
                                if (App_Code.service.BluetoothService.IsConnect(d))
                                {
                                    ((DeviceLine)Devices.Children[i]).Connect.IsChecked = true;
                                    ((DeviceLine)Devices.Children[i]).Background = Brushes.LightGreen;
                                    ((DeviceLine)Devices.Children[i]).AssociatedName.IsEnabled = true;
                                }
                                else
                                {
                                    // Only the row of the device that raised the event gets its
                                    // Disconnect option checked. For example, if A is disconnected
                                    // and B fires a failure, B's row switches to Disconnect, while
                                    // A's row only loses its colour and name editing.
                                    if(dLauncher.BTHDevice.Address == d.BTHDevice.Address)
                                    {
                                        ((DeviceLine)Devices.Children[i]).Background = Brushes.Transparent;
                                        ((DeviceLine)Devices.Children[i]).Disconnect.IsChecked = true;
                                        ((DeviceLine)Devices.Children[i]).AssociatedName.IsEnabled = false;
                                    }
                                    else
                                    {
                                        ((DeviceLine)Devices.Children[i]).Background = Brushes.Transparent;
                                        ((DeviceLine)Devices.Children[i]).AssociatedName.IsEnabled = false;
                                    }
                                }
                            }
                            else if (((DeviceLine)Devices.Children[i]).Address == "" && ((DeviceLine)Devices.Children[i]).UsbDevice != null && !USB.IsConnect(((DeviceLine)Devices.Children[i]).UsbDevice))
                            {
                                ((DeviceLine)Devices.Children[i]).Background = Brushes.Transparent;
                            }
                            else if (((DeviceLine)Devices.Children[i]).Address == "" && ((DeviceLine)Devices.Children[i]).UsbDevice != null && USB.IsConnect(((DeviceLine)Devices.Children[i]).UsbDevice))
                            {
                                ((DeviceLine)Devices.Children[i]).Connect.IsChecked = true;
                            }
                        }
                    }

                    Progress.Visibility = Visibility.Hidden;
                    Devices.Visibility = Visibility.Visible;
                }));
            }
            catch (Exception ex) { Log.PendingError(ex); }
        }

        //Metodo che gestisce le scan e ritora la lista dei dispositivi disponibili di cui si attendeva la scan
        public void BluetoothService_onScanning(List<Device> devices)
        {
            // On any error the exception is logged and the window closes; the visibility lines
            // after the catch still run.
            try
            {
                // Removes from the end down to index 1 so that child 0 stays and the remaining
                // indices do not shift during removal.
                for (int i = Devices.Children.Count - 1; i > 0; i--)
                {
                    Devices.Children.RemoveAt(i);
                }

                // Rows come from CurrentDeviceList, but a row is added only when the same address
                // also appears in the scan result passed in; otherwise the new line is styled but
                // never shown.
                foreach (Device device in App_Code.service.BluetoothService.CurrentDeviceList)
                {
                    var l = new DeviceLine();
                    foreach (Device d in devices)
                    {
                        if (d.BTHDevice.Address.Equals(device.BTHDevice.Address))
                        {
                            l.Address = d.BTHDevice.Address;
                            l.Port = d.BTHDevice.Port;
                            // Strips the prefix for display. For example, "CA1510_Lab" shows as
                            // "Lab", and DeviceLine_SetFriendlyName adds the prefix back to the
                            // stored name.
                            l.FriendlyName = d.FriendlyName.Replace("CA1510_", "");
                            l.Device = device;
                            l.SetFriendlyName += DeviceLine_SetFriendlyName;
                            // The row shares the window's Progress element so it can show the
                            // indicator itself.
                            l.Progress = Progress;
                            Devices.Children.Add(l);
                        }
                    }
                    // A device that is already connected starts green with Connect checked and its
                    // name editable.
                    if (App_Code.service.BluetoothService.IsConnect(device))
                    {
                        l.Background = Brushes.LightGreen;
                        l.Connect.IsEnabled = true;
                        l.Connect.IsChecked = true;
                        l.AssociatedName.IsEnabled = true;
                    }
                }

                //hid sk
                USB.Scanning(Configuration.VID, Configuration.PID);

            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
                this.Close();
            }
            Progress.Visibility = Visibility.Hidden;
            Devices.Visibility = Visibility.Visible;
        }

        //Metodo che gestisce le scan e ritorna il dispositivo usb disponibile di cui si attendeva la scan
        private void USB_ScanningComplete(USB.USBDevice device)
        {
            try
            {
                // A null device adds no row, but the progress indicator is still hidden.
                if (device != null)
                {
                    var l = new DeviceLine();

                    // An empty Address marks a USB line for FixDevicesConnectionWindow. The Port
                    // "USB" is what Closing, USB_Attached and USB_Detached test.
                    l.Address = "";
                    // Closing, USB_Attached and USB_Detached all test this Port value.
                    l.Port = "USB";

                    // The name is read with RapidRequest when the device is already connected, and
                    // with RapidConnection otherwise.
                    if (USB.IsConnect(device))
                    {
                        l.FriendlyName = USB.RapidRequest(device);
                        l.Background = Brushes.LightGreen;
                        l.Connect.IsChecked = true;
                        l.AssociatedName.IsEnabled = true;
                    }
                    else
                    {
                        l.FriendlyName = USB.RapidConnection(device);
                    }

                    l.UsbDevice = device;
                    l.UsbSetFriendlyName += DeviceLine_UsbSetFriendlyName;

                    // A null or empty name drops the device from the list entirely.
                    if (!String.IsNullOrEmpty(l.FriendlyName))
                        Devices.Children.Add(l);
                }

                Progress.Visibility = Visibility.Hidden;
                Devices.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
                this.Close();
            }
        }

        private void USB_Connected(USB.USBDevice device)
        {

        }

        private void USB_ConnectionFail(USB.USBDevice device)
        {

        }

        private void USB_Disconnected(USB.USBDevice device)
        {

        }

        /// <summary>
        /// Enables Connect on every row whose Port is "USB", not only on the row for the device
        /// passed in.
        /// </summary>
        private void USB_Attached(USB.USBDevice device)
        {
            try
            {
                this.Dispatcher.Invoke(new Action(delegate
                {
                    foreach (var child in Devices.Children)
                    {
                        // An exact type comparison, so instances of a class derived from
                        // DeviceLine are skipped.
                        if (child.GetType() == typeof(DeviceLine))
                        {
                            if (((DeviceLine)child).Port == "USB")
                            {
                                ((DeviceLine)child).Connect.IsEnabled = true;
                            }
                        }
                    }
                }));
            }
            catch (Exception ex) { Log.PendingError(ex); }
        }

        /// <summary>
        /// Resets every USB row to the disconnected look. Unlike USB_Attached, an error here also
        /// closes the window.
        /// </summary>
        private void USB_Detached(USB.USBDevice device)
        {
            try
            {
                this.Dispatcher.Invoke(new Action(delegate
                {
                    foreach (var child in Devices.Children)
                    {
                        if (child.GetType() == typeof(DeviceLine) && ((DeviceLine)child).Port == "USB")
                        {
                            ((DeviceLine)child).Background = Brushes.Transparent;
                            ((DeviceLine)child).Disconnect.IsChecked = true;
                            ((DeviceLine)child).Connect.IsEnabled = false;
                            ((DeviceLine)child).AssociatedName.IsEnabled = false;
                        }
                    }
                }));
            }
            catch (Exception ex) { Log.PendingError(ex); this.Close(); }
        }

        /// <summary>
        /// Reacts only to a friendly-name EPPROM write; every other command or field combination is
        /// ignored. The handler is marshalled to the UI thread before the message box is shown.
        /// </summary>
        private void USB_EPPROMDataReceived(USB.USBDevice device, USB.USBCommands command, USB.USBEPPROM epprom, String message)
        {
            try
            {
                this.Dispatcher.Invoke(new Action(delegate {

                    if (USB.USBCommands.Cmd_Set_EPPROM == command && USB.USBEPPROM.EPPROM_Friendly_Name == epprom)
                    {
                        MessageBox.Show(this.FindResource("FriendlyNameSalvato").ToString());
                    }
                }));
            }
            catch (Exception e) { Log.PendingError(e); }
        }

        //Metodo che setta la lingua voluta
        private void SetLanguage()
        {
            // The Aero theme is merged first, and only on NT version 6, so the language dictionary
            // added last wins for any duplicate key.
            ResourceDictionary dictionary = new ResourceDictionary();
            if (System.Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                if (System.Environment.OSVersion.Version.Major == 6)
                {
                    Uri generic;
                    generic = new Uri("PresentationFramework.Aero;V3.0.0.0;31bf3856ad364e35;component\\themes/aero.normalcolor.xaml", UriKind.Relative);
                    this.Resources.MergedDictionaries.Add(Application.LoadComponent(generic) as ResourceDictionary);
                }
            }
            switch (LanguageManager.GetLanguage())
            {
                case "en": dictionary.Source = new Uri("..\\Resources\\inglese.xaml", UriKind.Relative); break;
                case "fr": dictionary.Source = new Uri("..\\Resources\\francese.xaml", UriKind.Relative); break;
                case "it": dictionary.Source = new Uri("..\\Resources\\italiano.xaml", UriKind.Relative); break;
                case "de": dictionary.Source = new Uri("..\\Resources\\tedesco.xaml", UriKind.Relative); break;
                case "es": dictionary.Source = new Uri("..\\Resources\\spagnolo.xaml", UriKind.Relative); break;
                // An unknown or missing language code falls back to the same English file as "en".
                default: dictionary.Source = new Uri("..\\Resources\\inglese.xaml", UriKind.Relative); break;
            }
            this.Resources.MergedDictionaries.Add(dictionary);
        }

        //Metodo che gestisvce il tasto di chiusura della finestra
        private void Close(object sender, RoutedEventArgs e)
        {
            // The button handler is told apart from Window.Close by its signature and simply
            // closes the window.
            this.Close();
        }

        /// <summary>
        /// Sends each row's current FriendlyName to its Bluetooth device; rows whose device is not
        /// connected are skipped.
        /// </summary>
        private void SetFriendlyNames(List<DeviceLine> dls)
        {
            foreach (DeviceLine dl in dls)
            {
                if (App_Code.service.BluetoothService.IsConnect(dl.Device))
                    App_Code.service.BluetoothService.SendCommandFriendlyName(dl.Device, dl.FriendlyName);
            }
        }

        /// <summary>
        /// A null or disconnected device does nothing and shows no message. Otherwise the prefixed
        /// name is stored locally and only the bare string is sent; for example, "Lab" is stored as
        /// "CA1510_Lab" and "Lab" is sent. The confirmation appears right after sending, not on a
        /// reply from the device.
        /// </summary>
        private void DeviceLine_SetFriendlyName(Device d, String str)
        {
            if (d != null && App_Code.service.BluetoothService.IsConnect(d))
            {
                d.FriendlyName = "CA1510_" + str;
                App_Code.service.BluetoothService.SendCommandFriendlyName(d, str);

                MessageBox.Show(this.FindResource("FriendlyNameSalvato").ToString());
            }
        }

        /// <summary>
        /// Sends only the write; the confirmation comes later, when EPPROMDataReceived reports
        /// Cmd_Set_EPPROM for EPPROM_Friendly_Name. A disconnected device gets nothing and shows no
        /// message.
        /// </summary>
        private void DeviceLine_UsbSetFriendlyName(USB.USBDevice device, String str)
        {
            if (USB.IsConnect(device))
            {
                USB.SendCommand(device, USB.USBCommands.Cmd_Set_EPPROM, USB.USBEPPROM.EPPROM_Friendly_Name, str);
            }
        }
    }
}
