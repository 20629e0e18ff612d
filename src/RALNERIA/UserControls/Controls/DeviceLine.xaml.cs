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

        private string door;

        public string Address { get; set; }
        public Device Device { get; set; }
        public USB.USBDevice UsbDevice { get; set; }
        public ProgressBar Progress { get; set; }

        public string Door
        {
            get { return door; }
            set { door = value; DoorName.Text = value; }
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
                if (Door == "USB")
                {
                    USB.Connect(UsbDevice);
                    if (USB.IsConnect(UsbDevice))
                    {
                        Background = Brushes.LightGreen;
                        AssociatedName.IsEnabled = true;
                    }
                    else
                        Disconnect.IsChecked = true;
                    if (Progress != null) Progress.Visibility = Visibility.Hidden;
                }
                else if (Door == "COM")
                {
                    // Solo Connect(Device, porta) assegna una porta a uno strumento senza porta nota
                    int port;
                    if (int.TryParse(Microsoft.VisualBasic.Interaction.InputBox(FindResource("NumeroPorta").ToString(), FriendlyName, ""), out port))
                        BluetoothService.Connect(Device, port);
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
                Log.PendingError(ex);
            }
        }

        private void Disconnect_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Door == "USB")
                {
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
            if (e.Key != Key.Enter)
                return;
            if (Door == "USB")
            {
                if (UsbSetFriendlyName != null) UsbSetFriendlyName(UsbDevice, AssociatedName.Text);
            }
            else if (SetFriendlyName != null)
                SetFriendlyName(Device, AssociatedName.Text);
        }
    }
}
