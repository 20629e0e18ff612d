/*
 * One row of the connection window for one instrument, with Port choosing how it connects: "USB"
 * uses the USB helpers with UsbDevice, "COM" asks the user for a port number and passes it to
 * BluetoothService, and any other value calls BluetoothService.Connect with the Device alone.
 * Exceptions from connecting or disconnecting go to Log.PendingError rather than out of the
 * handlers. A rename is sent only when Enter is pressed, as UsbSetFriendlyName or SetFriendlyName,
 * and subscribers decide what to do with the new name.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RALNERIA.App_Code.service;
using RALNERIA.User_Code;

namespace RALNERIA.UserControls.Controls
{
    /// <summary>
    /// Riga di uno strumento nella finestra di connessione: nome modificabile, porta, connetti e disconnetti
    /// </summary>
    public partial class DeviceLine : UserControl
    {
        public delegate void FriendlyNameChanged(Device device, String name);
        public delegate void UsbFriendlyNameChanged(USB.USBDevice device, String name);

        public event FriendlyNameChanged SetFriendlyName;
        public event UsbFriendlyNameChanged UsbSetFriendlyName;

        private string port;

        public string Address { get; set; }
        public Device Device { get; set; }
        public USB.USBDevice UsbDevice { get; set; }
        public ProgressBar Progress { get; set; }

        /// <summary>
        /// Set this property rather than the field, because the setter also writes PortName.Text,
        /// which keeps the label and the value the handlers compare in step.
        /// </summary>
        public string Port
        {
            get { return port; }
            set { port = value; PortName.Text = value; }
        }

        public string FriendlyName
        {
            get { return AssociatedName.Text; }
            set { AssociatedName.Text = value; }
        }

        public DeviceLine()
        {
            InitializeComponent();
        }

        private void Connect_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Progress != null) Progress.Visibility = Visibility.Visible;
                // The comparisons are exact and case-sensitive, so "usb" or "Com" falls through to
                // the plain Bluetooth connect.
                if (Port == "USB")
                {
                    USB.Connect(UsbDevice);
                    // Success is checked after Connect. Only a connected device turns the row
                    // green and enables the name box. Otherwise the Disconnect toggle is checked
                    // again, so the row shows as not connected.
                    if (USB.IsConnect(UsbDevice))
                    {
                        Background = Brushes.LightGreen;
                        AssociatedName.IsEnabled = true;
                    }
                    else
                        Disconnect.IsChecked = true;
                    if (Progress != null) Progress.Visibility = Visibility.Hidden;
                }
                else if (Port == "COM")
                {
                    // Solo Connect(Device, porta) assegna una porta a uno strumento senza porta nota
                    int portNumber;
                    // When the dialog is cancelled, InputBox returns an empty string, and TryParse
                    // fails on that just as on "COM7". Only digits such as "7" lead to
                    // Connect(Device, 7).
                    if (int.TryParse(Microsoft.VisualBasic.Interaction.InputBox(FindResource("NumeroPorta").ToString(), FriendlyName, ""), out portNumber))
                        BluetoothService.Connect(Device, portNumber);
                    else
                    {
                        Disconnect.IsChecked = true;
                        if (Progress != null) Progress.Visibility = Visibility.Hidden;
                    }
                }
                else
                    BluetoothService.Connect(Device);
            }
            catch (Exception ex)
            {
                // Logging here keeps a failure in a device call from escaping the click handler.
                Log.PendingError(ex);
            }
        }

        private void Disconnect_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Port == "USB")
                {
                    // This undoes what a successful USB connect did: the background is cleared and
                    // renaming is disabled.
                    USB.Disconnect(UsbDevice);
                    Background = Brushes.Transparent;
                    AssociatedName.IsEnabled = false;
                }
                else
                    BluetoothService.Disconnect(Device);
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
            }
        }

        private void AssociatedName_KeyDown(object sender, KeyEventArgs e)
        {
            // Other keys only edit the text, so no event is raised while typing. For example,
            // "Aula" followed by Enter raises the event once with "Aula".
            if (e.Key != Key.Enter)
                return;
            if (Port == "USB")
            {
                // The null checks let the row work with no subscriber attached.
                if (UsbSetFriendlyName != null) UsbSetFriendlyName(UsbDevice, AssociatedName.Text);
            }
            else if (SetFriendlyName != null)
                SetFriendlyName(Device, AssociatedName.Text);
        }
    }
}
