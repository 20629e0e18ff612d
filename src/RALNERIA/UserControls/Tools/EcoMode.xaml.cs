/*
 * Shows a modal window that reads and writes a start and end time of day, labelled ECO mode, on an
 * instrument connected by Bluetooth or USB, shows the instrument's clock next to the PC clock, and
 * can set the instrument's clock to the PC time. Choosing an instrument in the combo box starts a
 * chain of requests. The clock reply starts a one-second timer and asks for the start time. Each
 * later reply asks for the next value (start, end, then two recording states), and a state that is
 * not idle disables Save and Synchronize. All device traffic arrives through static Bluetooth and
 * USB events. These are subscribed when the window opens and unsubscribed when it closes, and
 * every handler moves onto the UI thread before touching controls. Saving over USB is also a chain
 * in which each write confirmation triggers the next write. Over Bluetooth, Save sends all three
 * commands in a row from the click handler.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Controls.Primitives;
using System.Security.Cryptography;
using RALNERIA.App_Code.service;
using RALNERIA.User_Code;

namespace RALNERIA.UserControls.Tools
{
    /// <summary>
    /// Logica di interazione per EcoMode.xaml
    /// </summary>
    public partial class EcoMode : Window
    {
        /// <summary>
        /// The application's main window, used as this window's owner and to disable its
        /// ConfigureRegistration control when no instrument is available; the cast throws if the
        /// main window is not a MainWindow.
        /// </summary>
        MainWindow win = (MainWindow)Application.Current.MainWindow;
        /// <summary>
        /// Clock timer shared by the USB and Bluetooth clock replies. Each reply stops the previous
        /// timer and replaces it, so only one ticks at a time, and the Closed handler and the
        /// Bluetooth disconnect handler stop it.
        /// </summary>
        System.Windows.Threading.DispatcherTimer timer;

        /// <summary>
        /// Because OpenWindow ends in ShowDialog, constructing this window blocks the caller until
        /// the window closes. When no instrument is connected, the window closes without ever being
        /// shown.
        /// </summary>
        public EcoMode()
        {
            InitializeComponent();
            SetLanguage();
            OpenWindow();
        }

        private void SetLanguage()
        {
            // Language dictionary. It is merged after the optional theme dictionary, and WPF
            // searches merged dictionaries from last to first, so its keys take precedence over
            // the theme's.
            ResourceDictionary rd = new ResourceDictionary();

            //Theme=Aero.Normalcolor         
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                if (Environment.OSVersion.Version.Major == 6)
                {
                    // The theme is loaded only on Windows NT with major version 6; on other
                    // systems the default theme stays.
                    Uri uri = new Uri("PresentationFramework.Aero;V3.0.0.0;31bf3856ad364e35;component\\themes/aero.normalcolor.xaml", UriKind.Relative);
                    this.Resources.MergedDictionaries.Add(Application.LoadComponent(uri) as ResourceDictionary);
                }

            //Language
            string lingua = LanguageManager.GetLanguage();

            // Picks the string resources used by every FindResource call below; any code other
            // than the five listed falls back to the same English file as "en".
            switch (lingua)
            {
                case "en":
                    rd.Source = new Uri("..\\Resources\\inglese.xaml", UriKind.Relative);
                    break;
                case "fr":
                    rd.Source = new Uri("..\\Resources\\francese.xaml", UriKind.Relative);
                    break;
                case "it":
                    rd.Source = new Uri("..\\Resources\\italiano.xaml", UriKind.Relative);
                    break;
                case "de":
                    rd.Source = new Uri("..\\Resources\\tedesco.xaml", UriKind.Relative);
                    break;
                case "es":
                    rd.Source = new Uri("..\\Resources\\spagnolo.xaml", UriKind.Relative);
                    break;
                default:
                    rd.Source = new Uri("..\\Resources\\inglese.xaml", UriKind.Relative);
                    break;
            }
            this.Resources.MergedDictionaries.Add(rd);
        }

        /// <summary>
        /// funzione che permette di impostare i parametri della finestra da avviare
        /// e attiva gli eventi
        /// </summary>
        private void OpenWindow()
        {
            // Configurazione visuale della finestra
            ShowActivated = true;
            // Owner is set before ShowDialog, so the window stays above the main window and opens
            // centred on the screen rather than on the owner.
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Normal;
            Owner = win;
            // The helper's handler is attached to SourceInitialized because that event fires once
            // the native window handle exists, before the window is first shown.
            IconRemover help = new IconRemover(true, true, true, false, false);
            SourceInitialized += help.OnSourceInitialized;

            // Undoes every subscription made just below. The events are static, so without this a
            // closed window would keep receiving replies and touching its controls. Removing with
            // a new delegate instance works because delegate equality compares target and method.
            Closed += (c, d) =>
            {
                if (timer != null) timer.Stop();
                // Evento di ricezione dati dal device Bluetooth
                BluetoothService.OnData -= BluetoothService_onReceivingData;

                // Evento di disconnessione del dispositivo dal bluetooth
                BluetoothService.OnDisconnect -= BluetoothService_OnDisconnect;

                // Eventi USB
                USB.DataReceived -= new USB.USBDataReceived(USB_DataReceived);
                // Each removal here has to match an addition at the subscription block; a
                // subscription added without a matching removal would outlive the window.
                USB.EPPROMDataReceived -= new USB.USBEPPROMDataReceived(USB_EPPROMDataReceived);
                USB.Detached -= new USB.USBDetached(USB_Detached);
            };

            // Evento di ricezione dati dal device Bluetooth
            BluetoothService.OnData += new BluetoothService.BluetoothDataReceived(BluetoothService_onReceivingData);

            // Evento di disconnessione del dispositivo dal bluetooth
            BluetoothService.OnDisconnect += new BluetoothService.BluetoothConnection(BluetoothService_OnDisconnect);

            // Eventi USB
            USB.DataReceived += new USB.USBDataReceived(USB_DataReceived);
            // The EEPROM event carries the replies for the ECO times and recording states, which
            // USB_EPPROMDataReceived chains together.
            USB.EPPROMDataReceived += new USB.USBEPPROMDataReceived(USB_EPPROMDataReceived);
            USB.Detached += new USB.USBDetached(USB_Detached);

            // Carico i device collegati
            List<Instrument> instruments = new List<Instrument>();
            // Only Bluetooth devices that report as connected become entries, keyed by their
            // Bluetooth address.
            Instrument inst;

            //Scorro i device bluetooth
            foreach (Device disp in BluetoothService.CurrentDeviceList)
            {
                // Disconnected devices in the service's list are skipped, so they never appear in
                // the combo box.
                if (BluetoothService.IsConnect(disp))
                {
                    inst = new Instrument();
                    inst.FriendlyName = disp.FriendlyName;
                    // Bluetooth entries leave Device unset; later code finds the Bluetooth device
                    // again by comparing this address with the selected value.
                    inst.Address = disp.BTHDevice.Address;

                    instruments.Add(inst);
                }
            }

            //Se è attivo il device usb lo aggiungo
            if (USB.Device != null && USB.IsConnect(USB.Device))
            {
                // The USB entry gets the literal address "USB", which the selection, Save and
                // Synchronize handlers test to choose the USB path. It also keeps the USB device
                // object in Device for sending commands.
                inst = new Instrument();
                // The display name is obtained by a request to the device itself while the window
                // is being built.
                inst.FriendlyName = USB.RapidRequest(USB.Device);
                inst.Address = "USB";
                inst.Device = USB.Device;

                instruments.Add(inst);
            }

            //Popolo la combo
            cbDevice.ItemsSource = instruments;

            // Aggiungo un evento generico per ogni qual volta la selezione della combo dovesse cambiare
            cbDevice.SelectionChanged += (c, d) =>
            {
                // The handler is attached before SelectedIndex is set to 0 below, so selecting the
                // first entry triggers the first clock request. Attaching it later would leave the
                // fields empty until the user changed the selection.
                if (cbDevice.SelectedValue != null)
                {
                    // Save and Synchronize start enabled for each device until its recording
                    // states say otherwise.
                    btSave.IsEnabled = btSynchronize.IsEnabled = true;
                    // Re-enables both buttons for the new device and then starts the read chain by
                    // asking for its clock. The replies may disable the buttons again.
                    if (cbDevice.SelectedValue.ToString().Contains("USB"))
                    {
                        Instrument instUSB = cbDevice.SelectedItem as Instrument;
                        // If the USB device is no longer connected, nothing is requested and the
                        // fields keep the previous device's values.
                        if (USB.IsConnect(instUSB.Device))
                        {
                            USB.SendCommand(instUSB.Device, USB.USBCommands.Cmd_Get_RTC);
                        }
                    }
                    else
                    {
                        foreach (Device disp in BluetoothService.CurrentDeviceList)
                        {
                            // Every connected device in the list whose address matches receives
                            // the clock request; the reply is handled in
                            // BluetoothService_onReceivingData.
                            if (disp.BTHDevice.Address.Equals(cbDevice.SelectedValue.ToString()))
                            {
                                // Richiedo l'ora del device via bluetooth
                                BluetoothService.SendCommandGetDeviceHour(disp);
                            }
                        }
                    }
                }
            };

            //Seleziono il primo strumento e apro la finestra
            if (cbDevice.Items.Count > 0)
            {
                // Setting the index fires SelectionChanged, which sends the first request before
                // the modal loop starts.
                cbDevice.SelectedIndex = 0;
                if (cbDevice.Items.Count > 0)
                    ShowDialog();
            }
            else
            {
                // With no instrument at all, the main window's ConfigureRegistration control is
                // disabled and the window is closed before it is shown.
                win.ConfigureRegistration.IsEnabled = false;
                Close();
            }
        }

        /// <summary>
        /// Funzione evento di disconnessione del dispositivo, mi chiude la finestra corrente
        /// </summary>
        private void BluetoothService_OnDisconnect(Device device)
        {
            // Invoke runs the body synchronously on the window's dispatcher thread, which the
            // controls and the message box need. The window closes whichever Bluetooth device
            // disconnected, since the device argument is not used.
            this.Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    // The timer is stopped before the message box opens, because while the box is
                    // shown the dispatcher would keep running Tick.
                    if (timer != null && timer.IsEnabled)
                    {
                        timer.Stop();
                    }

                    // If the resource lookup throws, the catch below still logs the error and
                    // closes the window.
                    MessageBox.Show(FindResource("NessunDispositivoConnesso").ToString());
                    Close();
                }
                catch (Exception ex)
                {
                    Log.PendingError(ex);
                    Close();
                }
            }), null);
        }

        #region Funzioni Evento USB
        //Funzione evento disconnessione
        private void USB_Detached(USB.USBDevice device)
        {
            // If the dispatcher call itself throws, the error is logged and the window is closed
            // through a second Invoke.
            try
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    //filtro i device USB attaccati   
                    List<Instrument> instruments = new List<Instrument>();

                    // Copies the current entries from last to first, so the entries that remain
                    // are shown in reverse order after the update.
                    for (int i = cbDevice.Items.Count - 1; i >= 0; i--)
                    {
                        Instrument instDevice = (Instrument)cbDevice.Items[i];
                        instruments.Add(instDevice);
                    }

                    // Drops only the entries whose Device is the detached device object; Bluetooth
                    // entries, which leave Device unset, are kept unless that value equals the
                    // detached one.
                    instruments = instruments.Where(disp => disp.Device != device).ToList();
                    cbDevice.ItemsSource = instruments;

                    // When nothing is left, the main window's ConfigureRegistration control is
                    // disabled and the window closes. Otherwise, selecting index 0 runs the
                    // selection handler again and starts a new read chain for the first entry.
                    if (cbDevice.Items.Count == 0)
                    {
                        MessageBox.Show(FindResource("NessunDispositivoConnesso").ToString());
                        win.ConfigureRegistration.IsEnabled = false;
                        Close();
                    }
                    else
                        cbDevice.SelectedIndex = 0;
                }));
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
                this.Dispatcher.Invoke(new Action(() => Close()));
            }
        }

        //Funzione evento data received
        private void USB_DataReceived(USB.USBDevice device, USB.USBCommands command, string message)
        {
            try
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    // Three replies are handled here: the clock read, which also starts the EEPROM
                    // chain; the clock write confirmation; and the ECO update confirmation at the
                    // end of a USB save.
                    if (command == USB.USBCommands.Cmd_Get_RTC)
                    {
                        // The clock arrives as colon-separated fields with the year first. For
                        // example, "2024:06:15:14:30:05" gives index 0 = 2024, 1 = 6, 2 = 15, 3 =
                        // 14, 4 = 30 and 5 = 5, which is 2024/06/15 14:30:05. Fewer than six
                        // fields or an invalid date throws, and the catch then closes the window.
                        string[] orario = message.Split(':');

                        int sec = System.Convert.ToInt32(orario[5]);
                        int min = System.Convert.ToInt32(orario[4]);
                        int hh = System.Convert.ToInt32(orario[3]);
                        int dd = System.Convert.ToInt32(orario[2]);
                        int MM = System.Convert.ToInt32(orario[1]);
                        int yyyy = System.Convert.ToInt32(orario[0]);

                        DateTime dtDevice = new DateTime(yyyy, MM, dd, hh, min, sec);

                        DeviceHour.Text = dtDevice.ToString("yyyy/MM/dd HH:mm:ss");
                        SystemHour.Text = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                        // Each tick parses the shown device time back from the text and adds one
                        // second, and it reads the PC clock again. The two fields therefore
                        // advance together from the moment of the reply.
                        if (timer != null)
                            timer.Stop();
                        timer = new System.Windows.Threading.DispatcherTimer();
                        timer.Interval = new TimeSpan(0, 0, 1);
                        timer.Tick += (c, d) =>
                        {
                            DeviceHour.Text = Convert.ToDateTime(DeviceHour.Text).AddSeconds(1).ToString("yyyy/MM/dd HH:mm:ss");
                            SystemHour.Text = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                        };
                        timer.Start();
                        // First link of the read chain: ECO start, then ECO stop, then the two
                        // recording states, each requested from the previous reply's handler.
                        USB.SendCommand(device, USB.USBCommands.Cmd_Get_EPPROM, USB.USBEPPROM.EPPROM_ECO_Start); // Avvio la sequenza di chiamate del EPPROM per ricalcolare le date
                    }
                    else if (command == USB.USBCommands.Cmd_Set_RTC)
                    {
                        // Sent by btSynchronize_Click; the device time is treated as equal to the
                        // PC time shown at the moment the confirmation arrives.
                        DeviceHour.Text = SystemHour.Text;
                        MessageBox.Show(FindResource("DispositivoSincronizzato").ToString());
                    }
                    else if (command == USB.USBCommands.Cmd_Update_ECO)
                    {
                        MessageBox.Show(FindResource("ModalitaECOConfigurata").ToString(), "", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }));
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
                this.Dispatcher.Invoke(new Action(() => Close()));
            }
        }

        //Funzione evento data received EEPROM
        private void USB_EPPROMDataReceived(USB.USBDevice device, USB.USBCommands command, USB.USBEPPROM epprom, string message)
        {
            try
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    if (command == USB.USBCommands.Cmd_Get_EPPROM)
                    {
                        // Recording state replies come last in the chain, so they can disable the
                        // buttons that the selection handler enabled.
                        if (epprom == USB.USBEPPROM.EPPROM_PRec_State) // Se il risultato della query EPPROM è EPPROM_PRec_State allora va a fare la query sulla seconda variabile dell'EPPROM
                        {
                            // Any state other than 0 or 48 disables Save and Synchronize until
                            // another device is chosen.
                            if (Convert.ToInt32(message) != 0 && Convert.ToInt32(message) != 48)
                            {
                                // For USB, the values 0 and 48 both count as not recording; a
                                // non-numeric message throws, and the catch then closes the
                                // window.
                                btSave.IsEnabled = btSynchronize.IsEnabled = false;
                            }
                            // Last request of the chain; the reply for the second state requests
                            // nothing further.
                            USB.SendCommand(device, USB.USBCommands.Cmd_Get_EPPROM, USB.USBEPPROM.EPPROM_MRec_State);
                        }
                        else if (epprom == USB.USBEPPROM.EPPROM_MRec_State)
                        {
                            if (Convert.ToInt32(message) != 0 && Convert.ToInt32(message) != 48)
                            {
                                btSave.IsEnabled = btSynchronize.IsEnabled = false;
                            }
                        }
                        else if (epprom == USB.USBEPPROM.EPPROM_ECO_Start)
                        {
                            // The time comes as six digits, two each for hour, minute and second.
                            // For example, "073000" gives 7, 30 and 0. A message shorter than six
                            // characters throws.
                            HStart.Value = Convert.ToInt32(message.Substring(0, 2));
                            MStart.Value = Convert.ToInt32(message.Substring(2, 2));
                            SStart.Value = Convert.ToInt32(message.Substring(4, 2));

                            // The end time is requested only after the start time has arrived,
                            // keeping a single request outstanding.
                            USB.SendCommand(device, USB.USBCommands.Cmd_Get_EPPROM, USB.USBEPPROM.EPPROM_ECO_Stop);
                        }
                        else if (epprom == USB.USBEPPROM.EPPROM_ECO_Stop)
                        {
                            HEnd.Value = Convert.ToInt32(message.Substring(0, 2));
                            MEnd.Value = Convert.ToInt32(message.Substring(2, 2));
                            SEnd.Value = Convert.ToInt32(message.Substring(4, 2));

                            // Una volta terminato passo alla query sulla seconda variabile in memoria EEPROM

                            USB.SendCommand(device, USB.USBCommands.Cmd_Get_EPPROM, USB.USBEPPROM.EPPROM_PRec_State);

                        }
                    }
                    else if (command == USB.USBCommands.Cmd_Set_EPPROM)
                    {
                        // Write chain started by btSave_Click: the confirmation of the start write
                        // sends the end time, and the confirmation of the end write sends the
                        // update command.
                        if (epprom == USB.USBEPPROM.EPPROM_ECO_Start)
                        {
                            // The end time is read from the spinners when the confirmation
                            // arrives, not when Save was clicked, so editing in between changes
                            // what is written.
                            TimeSpan ore = new TimeSpan(HEnd.Value, MEnd.Value, SEnd.Value);
                            //Set sul tempo di fine su EEPROM

                            USB.SendCommand(device, USB.USBCommands.Cmd_Set_EPPROM, USB.USBEPPROM.EPPROM_ECO_Stop, ore);
                        }
                        // This is a separate if, not an else-if, but only one of the two branches
                        // can match for a single reply.
                        if (epprom == USB.USBEPPROM.EPPROM_ECO_Stop)
                        {
                            // The reply to this command is handled in USB_DataReceived, which
                            // shows the configured message.
                            USB.SendCommand(device, USB.USBCommands.Cmd_Update_ECO);
                        }
                    }
                }));
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
                this.Dispatcher.Invoke(new Action(() => Close()));
            }
        }
        #endregion

        #region Funzioni Evento Bluetooth
        /// <summary>
        /// Funzione evento di ricezione del dato che si trova sul dispositivo
        /// </summary>
        private void BluetoothService_onReceivingData(Device d, string message)
        {
            // The try is inside the dispatched action here, so parse errors are logged and close
            // the window on the UI thread.
            this.Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    // The leading "0650" is removed before the prefix tests; the digits after it
                    // are left as they are.
                    if (message.StartsWith("0650")) message = message.Substring(4);
                    // Each prefix selects one reply in the read chain: the start time, the end
                    // time, the clock, and the two recording states. Each branch sends the next
                    // request, as the USB chain does.
                    if (message.StartsWith("59011000006"))
                    {
                        //Ora di inizio
                        message = message.Replace("59011000006", "");
                        // The six characters after the prefix are read as HHMMSS, in the same way
                        // as the USB EEPROM reply.
                        HStart.Value = Convert.ToInt32(message.Substring(0, 2));
                        MStart.Value = Convert.ToInt32(message.Substring(2, 2));
                        SStart.Value = Convert.ToInt32(message.Substring(4, 2));
                        BluetoothService.SendCommandGetStopTimeEcoMode(d);
                    }
                    else if (message.StartsWith("59011006006"))
                    {
                        // Ora di FIne
                        message = message.Replace("59011006006", "");
                        HEnd.Value = Convert.ToInt32(message.Substring(0, 2));
                        MEnd.Value = Convert.ToInt32(message.Substring(2, 2));
                        SEnd.Value = Convert.ToInt32(message.Substring(4, 2));

                        // The end time is followed by the first recording state request, as in the
                        // USB chain.
                        BluetoothService.SendCommandGetPRecState(d);
                    }
                    else if (message.StartsWith("12"))//ora del device
                    {
                        #region ora del device
                        // After the first five characters, the clock comes in three-digit fields
                        // in this order: second, minute, hour, an ignored field, day, month, and
                        // year minus 2000. For example, "005030014002015006024" gives 5, 30, 14,
                        // skipped, 15, 6 and 2024, which is 2024/06/15 14:30:05.
                        message = message.Substring(5);
                        int sec = System.Convert.ToInt32(message.Substring(0, 3));
                        message = message.Substring(3);
                        int min = System.Convert.ToInt32(message.Substring(0, 3));
                        message = message.Substring(3);
                        int hh = System.Convert.ToInt32(message.Substring(0, 3));
                        message = message.Substring(3);
                        // Skips the field between the hour and the day without reading it.
                        message = message.Substring(3);
                        int dd = System.Convert.ToInt32(message.Substring(0, 3));
                        message = message.Substring(3);
                        int MM = System.Convert.ToInt32(message.Substring(0, 3));
                        message = message.Substring(3);
                        // Only the last two digits of the year are sent, so years are mapped into
                        // 2000 to 2999.
                        int yyyy = 2000 + System.Convert.ToInt32(message.Substring(0, 3));
                        message = message.Substring(3);
                        #endregion
                        DateTime dtDevice = new DateTime(yyyy, MM, dd, hh, min, sec);

                        DeviceHour.Text = dtDevice.ToString("yyyy/MM/dd HH:mm:ss");
                        SystemHour.Text = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                        if (timer != null)
                            timer.Stop();
                        // Same timer handling as the USB clock reply: the previous timer is
                        // stopped and replaced, so only one ticks.
                        timer = new System.Windows.Threading.DispatcherTimer();
                        timer.Interval = new TimeSpan(0, 0, 1);
                        timer.Tick += (c, e) =>
                        {
                            DeviceHour.Text = Convert.ToDateTime(DeviceHour.Text).AddSeconds(1).ToString("yyyy/MM/dd HH:mm:ss");
                            SystemHour.Text = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                        };
                        timer.Start();

                        BluetoothService.SendCommandGetStartTimeEcoMode(d);// Avvio la sequenza di chiamate del bluetoth per ricalcolare le date
                    }
                    else if (message.StartsWith("59002000001")) //  Pre Rec State 
                    {
                        // Only the last character is read, so a state of more than one digit would
                        // be read from its final digit alone.
                        message = message.Substring(message.Length - 1);// L'ultimo carattere è lo stato

                        // A state other than 0 disables Save and Synchronize until another
                        // device is chosen.
                        if (Convert.ToInt32(message) != 0)
                        {
                            btSave.IsEnabled = btSynchronize.IsEnabled = false;
                        }
                        // Requests the second state; its reply ends the chain.
                        BluetoothService.SendCommandGetMRecState(d);
                    }
                    else if (message.StartsWith("59002010001")) //M Rec State bluetooth
                    {

                        message = message.Substring(message.Length - 1);// L'ultimo carattere è lo stato
                        if (Convert.ToInt32(message) != 0)
                        {
                            btSave.IsEnabled = btSynchronize.IsEnabled = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.PendingError(ex);
                    Close();
                }
            }), null);
        }
        #endregion

        private void btCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btSave_Click(object sender, RoutedEventArgs e)
        {
            // The hour, minute and second spinners form the start and end times. A TimeSpan built
            // this way also accepts values outside the usual range without throwing, for example
            // 25 hours.
            TimeSpan startTime = new TimeSpan(HStart.Value, MStart.Value, SStart.Value);// Ora di inizio
            TimeSpan endTime = new TimeSpan(HEnd.Value, MEnd.Value, SEnd.Value);// Ora di fine

            // Over USB, only the start time is written here. The end time and the update follow
            // from the confirmations in USB_EPPROMDataReceived, and the confirmation message comes
            // from USB_DataReceived.
            if (cbDevice.SelectedValue.ToString().Contains("USB"))
            {

                Instrument instUSB = cbDevice.SelectedItem as Instrument;
                // A disconnected USB device makes Save do nothing, with no message.
                if (USB.IsConnect(instUSB.Device))
                {
                    USB.SendCommand(instUSB.Device, USB.USBCommands.Cmd_Set_EPPROM, USB.USBEPPROM.EPPROM_ECO_Start, startTime);
                }
            }
            else
            {
                foreach (Device disp in BluetoothService.CurrentDeviceList)
                {
                    // Compares the address with the selected value as an object, and only the
                    // first matching connected device is written, because of the break.
                    if (disp.BTHDevice.Address.Equals(cbDevice.SelectedValue) && BluetoothService.IsConnect(disp))
                    {
                        BluetoothService.SendCommandSetStartTimeEcoMode(disp, startTime);
                        // The 500 ms pauses space the three commands apart, and they block the UI
                        // thread for 1.5 seconds in total.
                        System.Threading.Thread.Sleep(500);

                        BluetoothService.SendCommandSetStopTimeEcoMode(disp, endTime);
                        System.Threading.Thread.Sleep(500);

                        BluetoothService.SendCommandUpdateECO(disp);
                        System.Threading.Thread.Sleep(500);
                        // This message does not depend on any reply from the device, only on
                        // the commands having been sent.
                        MessageBox.Show(FindResource("ModalitaECOConfigurata").ToString(), "", MessageBoxButton.OK, MessageBoxImage.Information);
                        break;
                    }
                }
            }
        }

        private void btSynchronize_Click(object sender, RoutedEventArgs e)
        {
            // Over USB, the write only sends the PC time; the displayed device time is updated
            // when the Cmd_Set_RTC confirmation arrives.
            if (cbDevice.SelectedValue.ToString().Contains("USB"))
            {
                Instrument instUSB = (Instrument)cbDevice.SelectedItem;
                USB.SendCommand(instUSB.Device, USB.USBCommands.Cmd_Set_RTC, DateTime.Now);
            }
            else
            {
                foreach (Device disp in BluetoothService.CurrentDeviceList)
                {
                    if (disp.BTHDevice.Address.Equals(cbDevice.SelectedValue) && BluetoothService.IsConnect(disp))
                    {
                        // The time is rebuilt from the clock's date and time parts, so fractions
                        // of a second are dropped.
                        BluetoothService.SendCommandSetDeviceHour(disp, new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second));
                        System.Threading.Thread.Sleep(500);
                        // Over Bluetooth, the device time is set equal to the PC time shown after
                        // the 500 ms pause, and no reply is awaited.
                        DeviceHour.Text = SystemHour.Text;
                        MessageBox.Show(FindResource("DispositivoSincronizzato").ToString());
                        break;
                    }
                }
            }
        }

        private void btInfo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // FindResource throws when the key is missing from every dictionary searched; the
                // catch logs the error and closes the window.
                MessageBox.Show(FindResource("ECOModeHelp").ToString());
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
                Close();
            }
        }

        private void IconRemover_OnHelpClick()
        {
            // Shows the same help text as btInfo_Click, but without a catch, so a missing key
            // throws to the caller.
            MessageBox.Show(FindResource("ECOModeHelp").ToString());
            return;
        }
    }
}
