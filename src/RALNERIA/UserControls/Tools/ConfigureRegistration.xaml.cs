/*
 * Runs a modal dialog that sets up a timed recording campaign on an instrument connected over USB
 * or Bluetooth. The constructor subscribes to the USB and Bluetooth event sources, and the Closed
 * handler unsubscribes them and stops both timers. Choosing a device starts a chain of requests in
 * which each reply handler sends the next request, filling in clock, memory and recording-state
 * fields. Configure starts a second chain that writes the settings and period bounds and then
 * starts recording. Period rows in Periods are reached by fixed child indexes through the visual
 * tree, so the Get* helpers depend on that exact nesting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RALNERIA.UserControls.Controls;
using RALNERIA.App_Code.service;
using RALNERIA.App_Code.model;
using System.Windows.Controls.Primitives;
using System.Threading;
using System.Windows.Threading;
using System.Windows.Input;
using CalendarButton = RALNERIA.UserControls.Controls.CalendarButton;
using RALNERIA.User_Code;

namespace RALNERIA.UserControls.Tools
{
    /// <summary>
    /// Interaction logic for ConfigureRegistration.xaml
    /// </summary>
    public partial class ConfigureRegistration : Window
    {
        /// <summary>
        /// Owner window. Its ConfigureRegistration control is disabled when no device is left, and
        /// after a recording is configured or stopped.
        /// </summary>
        private MainWindow win;
        /// <summary>
        /// timer is the start-immediately timer created in CbCheckedChange. hourTimer is the
        /// one-second clock timer, replaced on each clock reply. The Closed handler stops both.
        /// </summary>
        private DispatcherTimer timer, hourTimer;
        /// <summary>
        /// freeSpace and totalSpace are in KB and come from the space reply. totalSpace starts at
        /// 1, so CheckMemory divides by a non-zero value before any reply arrives. eppromprecindex
        /// is the page counter for the USB erase loop, which runs from 3 to 10.
        /// </summary>
        int freeSpace = 0, totalSpace = 1, eppromprecindex = 3;
        /// <summary>
        /// firstTime tells apart the two Cmd_Append_PRec replies on USB: start date sent, then end
        /// date sent. enabled records whether the device's recording states allow configuring, and
        /// CheckMemory restores btConfigure from it.
        /// </summary>
        bool firstTime = true, enabled = true;
        /// <summary>
        /// Bluetooth period cursor. indexP is the row in Periods and partP picks that row's text
        /// box: 0 for start, 1 for end.
        /// </summary>
        int indexP = 0, partP = 0;

        /// <summary>
        /// Handlers are subscribed before OpenWindow because OpenWindow selects a device, which
        /// sends the first request. OpenWindow then blocks in ShowDialog, so this constructor
        /// returns only after the dialog has closed.
        /// </summary>
        public ConfigureRegistration(MainWindow windows)
        {
            InitializeComponent();
            this.win = windows;
            // Runs when the window handle is created during ShowDialog. SetLanguage has already
            // merged the language dictionary by then, so the key resolves. The label keeps all but
            // the last character of the resource text; a five-character value becomes its first
            // four.
            this.SourceInitialized += (sender, e) =>
            {
                tbkCampaignName.Text = FindResource("NomeCampagna").ToString();
                tbkCampaignName.Text = tbkCampaignName.Text.Substring(0, tbkCampaignName.Text.Length-1);
            };
            // Each removal builds a new delegate over the same method and instance, which compares
            // equal to the one added, so the subscription is removed. Without this, the closed
            // window's handlers would still run on later device events.
            this.Closed += (sender, e) =>
            {
                if (timer != null) timer.Stop();
                if (hourTimer != null) hourTimer.Stop();
                BluetoothService.OnData -= new BluetoothService.BluetoothDataReceived(BluetoothService_onRicezioneDati);
                BluetoothService.OnDisconnect -= new BluetoothService.BluetoothConnection(BluetoothService_OnDisconnect);

                USB.DataReceived -= new USB.USBDataReceived(USB_DataReceived);
                USB.EPPROMDataReceived -= new USB.USBEPPROMDataReceived(USB_EPPROMDataReceived);
                USB.Detached -= new USB.USBDetached(USB_Detached);
            };
            BluetoothService.OnData += new BluetoothService.BluetoothDataReceived(BluetoothService_onRicezioneDati);
            BluetoothService.OnDisconnect += new BluetoothService.BluetoothConnection(BluetoothService_OnDisconnect);

            USB.DataReceived += new USB.USBDataReceived(USB_DataReceived);
            USB.EPPROMDataReceived += new USB.USBEPPROMDataReceived(USB_EPPROMDataReceived);
            USB.Detached += new USB.USBDetached(USB_Detached);

            SetLanguage();
            OpenWindow();
        }

        /// <summary>
        /// Dispatcher.Invoke runs the body on the window's thread so it can touch controls. Only
        /// the start-immediately timer is stopped here; hourTimer is stopped by the Closed handler
        /// once Close runs. The window closes even if showing the message throws.
        /// </summary>
        private void BluetoothService_OnDisconnect(Device device)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    if (timer != null && timer.IsEnabled) { timer.Stop(); }
                    MessageBox.Show(this.FindResource("NessunDispositivoConnesso").ToString());
                    this.Close();
                }
                catch (Exception ex)
                {
                    Log.PendingError(ex);
                    this.Close();
                }
            }));
        }

        /// <summary>
        /// On Windows NT with major version 6, the Aero theme dictionary is merged first. The
        /// language dictionary is added after it, so it takes precedence for any duplicate key.
        /// Unknown language codes fall back to the English file. This has to run before any
        /// FindResource call, which is why the constructor calls it before OpenWindow.
        /// </summary>
        void SetLanguage()
        {
            System.Windows.ResourceDictionary dict = new System.Windows.ResourceDictionary();
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                if (Environment.OSVersion.Version.Major == 6) // Vista o 7
                {
                    Uri ResourceDictionaryUri = new Uri("PresentationFramework.Aero;V3.0.0.0;31bf3856ad364e35;component\\themes/aero.normalcolor.xaml", UriKind.Relative); //.NET 4
                    this.Resources.MergedDictionaries.Add(Application.LoadComponent(ResourceDictionaryUri) as ResourceDictionary);
                }
            }

            switch (LanguageManager.GetLanguage())
            {
                case "en": dict.Source = new Uri(@"..\Resources\inglese.xaml", UriKind.Relative); break;
                case "fr": dict.Source = new Uri(@"..\Resources\francese.xaml", UriKind.Relative); break;
                case "it": dict.Source = new Uri(@"..\Resources\italiano.xaml", UriKind.Relative); break;
                case "de": dict.Source = new Uri(@"..\Resources\tedesco.xaml", UriKind.Relative); break;
                case "es": dict.Source = new Uri(@"..\Resources\spagnolo.xaml", UriKind.Relative); break;
                default: dict.Source = new Uri(@"..\Resources\inglese.xaml", UriKind.Relative); break;
            }
            this.Resources.MergedDictionaries.Add(dict);
        }

        /// <summary>
        /// Sets the window chrome and owner, builds the device list, fills the sampling choices and
        /// calendar limits, then either shows the dialog modally or closes it when no device is
        /// connected.
        /// </summary>
        private void OpenWindow()
        {
            this.Title = this.FindResource("ConfigurareRegistrazione").ToString();
            this.ShowActivated = true;
            this.ShowInTaskbar = false;
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            this.WindowStyle = WindowStyle.SingleBorderWindow;
            this.ResizeMode = ResizeMode.NoResize;
            this.WindowState = WindowState.Normal;
            this.Owner = win;

            IconRemover iconRemover = new IconRemover(true, true, true, false, false);
            // The handler is attached here and runs when the handle is created, alongside the
            // lambda added in the constructor.
            SourceInitialized += new EventHandler(iconRemover.OnSourceInitialized);

            ApplicationState state = ApplicationState.GetInstance();

            // Adds one entry for each connected Bluetooth device, keyed by its Bluetooth address,
            // plus one USB entry whose Address is the literal USB and which carries the device
            // object. The handlers later tell the kinds apart by whether the selected value's text
            // contains USB.
            List<Instrument> disps = new List<Instrument>();
            foreach (Device disp in BluetoothService.CurrentDeviceList)
            {
                if (BluetoothService.IsConnect(disp))
                {
                    Instrument itemAdd = new Instrument();
                    itemAdd.FriendlyName = disp.FriendlyName;
                    itemAdd.Address = disp.BTHDevice.Address;
                    disps.Add(itemAdd);
                }
            }
            if (USB.Device != null && USB.IsConnect(USB.Device))
            {
                Instrument itemAdd = new Instrument();
                itemAdd.FriendlyName = USB.RapidRequest(USB.Device);
                itemAdd.Address = "USB";
                itemAdd.Device = USB.Device;
                disps.Add(itemAdd);
            }
            this.cbDevice.ItemsSource = disps;
            // Choosing a device asks for its clock, which starts the reply chain: clock, space,
            // then the two recording states. Stop is only enabled for the USB entry. Configure
            // (unless the memory is full) and Synchronize start enabled for each device until its
            // states say otherwise.
            this.cbDevice.SelectionChanged += (sender, e) => {
                if (cbDevice.SelectedValue != null)
                {
                    // enabled is reset for each newly selected device; the recording-state replies
                    // may clear it again.
                    btSynchronize.IsEnabled = enabled = true;
                    btConfigure.IsEnabled = MemoryFull.Visibility != Visibility.Visible;
                    if (cbDevice.SelectedValue.ToString().Contains("USB"))
                    {
                        btStop.IsEnabled = true;
                        Instrument temp = cbDevice.SelectedItem as Instrument;
                        // The clock request is sent only while the device is still connected; the
                        // reply arrives in USB_DataReceived.
                        if (USB.IsConnect(temp.Device))
                        {
                            USB.SendCommand(temp.Device, USB.USBCommands.Cmd_Get_RTC);
                        }
                    }
                    else
                    {
                        btStop.IsEnabled = false;
                        state = ApplicationState.GetInstance();
                        foreach (Device d in BluetoothService.CurrentDeviceList)
                        {
                            // The matching device gets the clock request, and its reply comes back
                            // through BluetoothService_onRicezioneDati.
                            if (d.BTHDevice.Address.Equals(this.cbDevice.SelectedValue.ToString()))
                            {
                                BluetoothService.SendCommandGetDeviceHour(d);
                            }
                        }
                    }
                }
            };
            // Setting the index raises SelectionChanged, so the first clock request goes out here,
            // before the sampling list below is filled.
            if (disps.Count > 0) cbDevice.SelectedIndex = 0;

            // Six choices in the order 1, 5, 10 and 30 minutes, then 1 and 2 hours. Configure, the
            // USB erase loop and CheckMemory all map SelectedIndex through their own switches, so
            // this order must stay in step with them. The first item starts selected.
            ComboBoxItem item = new ComboBoxItem();
            item.Content = "1 " + this.FindResource("Minuto").ToString();
            cbxSampling.Items.Add(item);
            item.IsSelected = true;
            item = new ComboBoxItem();
            item.Content = "5 " + this.FindResource("Minuti").ToString();
            cbxSampling.Items.Add(item);
            item = new ComboBoxItem();
            item.Content = "10 " + this.FindResource("Minuti").ToString();
            cbxSampling.Items.Add(item);
            item = new ComboBoxItem();
            item.Content = "30 " + this.FindResource("Minuti").ToString();
            cbxSampling.Items.Add(item);
            item = new ComboBoxItem();
            item.Content = "1 " + this.FindResource("Ora").ToString();
            cbxSampling.Items.Add(item);
            item = new ComboBoxItem();
            item.Content = "2 " + this.FindResource("Ore").ToString();
            cbxSampling.Items.Add(item);

            // Days before today are blacked out on both calendars, and DateTo shares DateFrom's
            // range object. SetPeriod expects index 0 to be a range starting at MinValue.
            this.DateFrom.BlackoutDates.Add(new CalendarDateRange(DateTime.MinValue, DateTime.Today.AddDays(-1)));
            this.DateTo.BlackoutDates.Add(DateFrom.BlackoutDates[0]);

            if (cbDevice.Items.Count > 0)
            {
                cbDevice.SelectedIndex = 0;
                // ShowDialog blocks here until the dialog closes.
                if (cbDevice.Items.Count > 0) this.ShowDialog();
            }
            else
            {
                // With no device, the dialog closes without being shown and the main window's
                // entry point is disabled.
                win.ConfigureRegistration.IsEnabled = false;
                this.Close();
            }
        }

        /// <summary>
        /// Rebuilds the list without the detached device. Bluetooth entries, which have no Device,
        /// stay. The list is collected in reverse order.
        /// </summary>
        private void USB_Detached(USB.USBDevice device)
        {
            // Any exception, including one from Invoke, is logged and the dialog is closed on the
            // UI thread.
            try
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    List<Instrument> disps = new List<Instrument>();
                    for (int i = this.cbDevice.Items.Count - 1; i >= 0; i--)
                    {
                        Instrument d = (Instrument)this.cbDevice.Items[i];
                        disps.Add(d);
                    }
                    // Entries are compared by reference to the detached device object, so only
                    // that USB entry is dropped.
                    disps = disps.Where(disp => (disp.Device != device)).ToList();
                    this.cbDevice.ItemsSource = disps;
                    // An empty list ends the dialog. Otherwise the first entry is selected; if it
                    // was not already selected, this starts its clock request.
                    if (this.cbDevice.Items.Count == 0)
                    {
                        MessageBox.Show(this.FindResource("NessunDispositivoConnesso").ToString());
                        win.ConfigureRegistration.IsEnabled = false;
                        this.Close();
                    }
                    else this.cbDevice.SelectedIndex = 0;
                }));
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
                this.Dispatcher.Invoke(new Action(() => this.Close()));
            }
        }

        /// <summary>
        /// Handles each USB reply by command and usually sends the next command, so both protocols
        /// run as chains. Selection chain: Get_RTC, then Get_SSD_Info, then the two state reads in
        /// USB_EPPROMDataReceived. Configure chain: Clear_PRec, erase pages 3 to 10, set sampling,
        /// then name, unit and start date in the EPPROM handler, end date and lock here and there,
        /// then Start_PRec. Any parse failure is logged and closes the dialog.
        /// </summary>
        private void USB_DataReceived(USB.USBDevice device, USB.USBCommands command, string message)
        {
            try
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    if (command == USB.USBCommands.Cmd_Get_RTC)
                    {
                        // The reply is read as colon-separated fields in the order year, month,
                        // day, hour, minute, second. Fewer than six fields, or values outside a
                        // valid date, throw and end in the catch.
                        string[] part = message.Split(':');
                        int second = Convert.ToInt32(part[5]);
                        int minute = Convert.ToInt32(part[4]);
                        int hour = Convert.ToInt32(part[3]);
                        int day = Convert.ToInt32(part[2]);
                        int month = Convert.ToInt32(part[1]);
                        int year = Convert.ToInt32(part[0]);
                        DateTime dt = new DateTime(year, month, day, hour, minute, second);
                        // This display format is parsed back with Convert.ToDateTime by the tick
                        // handler and by CbCheckedChange, so every writer keeps the same pattern.
                        this.DeviceHour.Text = dt.ToString("yyyy/MM/dd HH:mm:ss");
                        this.SystemHour.Text = String.Format("{0:yyyy/MM/dd HH:mm:ss}", DateTime.Now);
                        // This local shadows the field. The start-immediately timer is kept in the
                        // field, and it is the one the disconnect handler stops. The clock timer
                        // is kept in hourTimer, so a later clock reply replaces it and closing
                        // stops it. The shown device time is moved on one second per tick from its
                        // own text, not read again from the device.
                        if (hourTimer != null) hourTimer.Stop();
                        DispatcherTimer timer = hourTimer = new DispatcherTimer();
                        timer.Interval = new TimeSpan(0, 0, 1);
                        timer.Tick += new EventHandler((c, d) =>
                        {
                            DeviceHour.Text = String.Format("{0:yyyy/MM/dd HH:mm:ss}", Convert.ToDateTime(DeviceHour.Text).AddSeconds(1));
                            SystemHour.Text = String.Format("{0:yyyy/MM/dd HH:mm:ss}", DateTime.Now);
                        });
                        timer.Start();
                        // Next step of the selection chain.
                        USB.SendCommand(device, USB.USBCommands.Cmd_Get_SSD_Info);
                    }
                    else if (command == USB.USBCommands.Cmd_Get_SSD_Info)
                    {
                        // The USB reply is free KB and total KB around a ':'. For "512:2048" the
                        // used bar is 200 * 1536 / 2048 = 150 pixels. A total of 0 throws, and the
                        // catch closes the dialog.
                        freeSpace = Convert.ToInt32(message.Split(':')[0]);
                        totalSpace = Convert.ToInt32(message.Split(':')[1]);
                        GridSpace.ToolTip = "Free space - " + freeSpace + "KB\r\nTotal space - " + totalSpace + "KB\r\nCampaign required space - 0KB";
                        OccupedSpace.Width = 200 * (totalSpace - freeSpace) / totalSpace;
                        // Asks for the first recording state; the answer arrives in
                        // USB_EPPROMDataReceived.
                        USB.SendCommand(device, USB.USBCommands.Cmd_Get_EPPROM, USB.USBEPPROM.EPPROM_PRec_State);
                    }
                    else if(command == USB.USBCommands.Cmd_Clear_PRec)
                    {
                        // The clear reply starts the erase loop at page 3, whatever value a
                        // previous run left behind.
                        eppromprecindex = 3;
                        USB.SendCommand(device, USB.USBCommands.Cmd_Erase_EPPROM_Page, eppromprecindex.ToString());
                    }
                    else if (command == USB.USBCommands.Cmd_Erase_EPPROM_Page)
                    {
                        // Each erase reply moves to the next page. The reply for page 10 raises
                        // the counter to 11 and ends the loop, so pages 3 through 10 are erased,
                        // eight in all, before sampling is written.
                        eppromprecindex++;
                        if (eppromprecindex < 11)
                        {
                            USB.SendCommand(device, USB.USBCommands.Cmd_Erase_EPPROM_Page, eppromprecindex.ToString());
                        }
                        else
                        {
                            string tmp = "";
                            // The same index-to-code table as in Configure. The code is sent as
                            // written.
                            switch (cbxSampling.SelectedIndex)
                            {
                                case 0: tmp = "006"; break;
                                case 1: tmp = "030"; break;
                                case 2: tmp = "060"; break;
                                case 3: tmp = "180"; break;
                                case 4: tmp = "360"; break;
                                case 5: tmp = "720"; break;
                                default: tmp = "006"; break;
                            }
                            USB.SendCommand(device, USB.USBCommands.Cmd_Set_EPPROM, USB.USBEPPROM.EPPROM_Sampling_Time, tmp);
                        }
                    }
                    else if (command == USB.USBCommands.Cmd_Append_PRec)
                    {
                        // Only the first period row is sent on this path. The reply to the start
                        // date sends that row's end date. The reply to the end date resets
                        // firstTime for the next run and writes the lock flag.
                        if (firstTime)
                        {
                            firstTime = false;
                            USB.SendCommand(device, USB.USBCommands.Cmd_Append_PRec, Convert.ToDateTime(GetTextBox(Periods.Children[0] as StackPanel, 1).Text));
                        }
                        else
                        {
                            firstTime = true;
                            USB.SendCommand(device, USB.USBCommands.Cmd_Set_EPPROM, USB.USBEPPROM.EPPROM_Lock, cbLock.IsChecked.Value.ToString());
                        }
                    }
                    else if (command == USB.USBCommands.Cmd_Start_PRec)
                    {
                        // Recording has started, so the device is disconnected and the dialog
                        // closes, with the main window's entry disabled.
                        USB.Disconnect(device);
                        InProgress.Visibility = Visibility.Hidden;
                        MessageBox.Show(this.FindResource("RegistrazioneConfigurata").ToString() + "\n" + this.FindResource("Disconnesso").ToString(), "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        win.ConfigureRegistration.IsEnabled = false;
                        this.Close();
                    }
                    else if (command == USB.USBCommands.Cmd_Stop_PRec)
                    {
                        MessageBox.Show(this.FindResource("RegistrazioneArrestata").ToString() + "\n" + this.FindResource("Disconnesso").ToString(), "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        win.ConfigureRegistration.IsEnabled = false;
                        this.Close();
                    }
                    else if (command == USB.USBCommands.Cmd_Set_RTC)
                    {
                        // Once the device confirms the clock was set, the shown device time is
                        // copied from the system time instead of being read back.
                        this.DeviceHour.Text = this.SystemHour.Text;
                        MessageBox.Show(this.FindResource("DispositivoSincronizzato").ToString());
                    }
                }));
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
                this.Dispatcher.Invoke(new Action(() => this.Close()));
            }
        }

        private void USB_EPPROMDataReceived(USB.USBDevice device, USB.USBCommands command, USB.USBEPPROM epprom, string message)
        {
            try
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    // Replies to reads. The two state reads finish the selection chain, and a
                    // non-zero state locks out Configure and Synchronize.
                    if (command == USB.USBCommands.Cmd_Get_EPPROM)
                    {
                        if (epprom == USB.USBEPPROM.EPPROM_PRec_State)
                        {
                            // Any value other than the two accepted ones disables both buttons and
                            // clears enabled, which keeps CheckMemory from enabling Configure
                            // again. Non-numeric text throws and closes the dialog.
                            if (Convert.ToInt32(message) != 0 && Convert.ToInt32(message) != 48) { btConfigure.IsEnabled = btSynchronize.IsEnabled = false; enabled = false; }
                            USB.SendCommand(device, USB.USBCommands.Cmd_Get_EPPROM, USB.USBEPPROM.EPPROM_MRec_State);
                        }
                        else if (epprom == USB.USBEPPROM.EPPROM_MRec_State)
                        {
                            // Last step of the selection chain; no further command is sent.
                            if (Convert.ToInt32(message) != 0 && Convert.ToInt32(message) != 48) { btConfigure.IsEnabled = btSynchronize.IsEnabled = false; enabled = false; }
                        }
                        else if (epprom == USB.USBEPPROM.EPPROM_Campaign_Name)
                        {
                            // Setting Text runs tbCampaignName_TextChanged, so the shown name is
                            // filtered before the space request goes out.
                            this.tbCampaignName.Text = message;
                            USB.SendCommand(device, USB.USBCommands.Cmd_Get_SSD_Info);
                        }
                    }
                    else if (command == USB.USBCommands.Cmd_Set_EPPROM)
                    {
                        // Replies to writes drive the configure chain: sampling, then campaign
                        // name, then unit, then the first row's start date. The lock write is
                        // acknowledged last and starts recording.
                        if (epprom == USB.USBEPPROM.EPPROM_Sampling_Time)
                        {
                            USB.SendCommand(device, USB.USBCommands.Cmd_Set_EPPROM, USB.USBEPPROM.EPPROM_Campaign_Name, tbCampaignName.Text);
                        }
                        else if (epprom == USB.USBEPPROM.EPPROM_Campaign_Name)
                        {
                            USB.SendCommand(device, USB.USBCommands.Cmd_Set_EPPROM, USB.USBEPPROM.EPPROM_PRec_Unit, cbxUniMis.SelectedIndex.ToString());
                        }
                        else if (epprom == USB.USBEPPROM.EPPROM_PRec_Unit)
                        {
                            USB.SendCommand(device, USB.USBCommands.Cmd_Append_PRec, Convert.ToDateTime(GetTextBox(Periods.Children[0] as StackPanel, 0).Text));
                        }
                        else if (epprom == USB.USBEPPROM.EPPROM_Lock)
                        {
                            USB.SendCommand(device, USB.USBCommands.Cmd_Start_PRec);
                        }
                    }
                }));
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
                this.Dispatcher.Invoke(new Action(() => this.Close()));
            }
        }

        /// <summary>
        /// Handles the start-immediately checkbox. While it is checked, the first two children of
        /// its panel are disabled and dimmed. A one-second timer keeps the From date, both From
        /// sliders and tbDateFrom at the shown device time plus 15 seconds. Example: a device time
        /// of 10:59:50 becomes 11:00:05, which gives hour 11 and minute 0.
        /// </summary>
        private void CbCheckedChange(Object sender, RoutedEventArgs e)
        {
            CheckBox cb = (CheckBox)sender;
            StackPanel sp = (StackPanel)cb.Parent;
            if (cb.IsChecked.Value)
            {
                sp.Children[0].IsEnabled = false;
                sp.Children[0].Opacity = 0.5;
                sp.Children[1].IsEnabled = false;
                sp.Children[1].Opacity = 0.5;

                // A new timer is made for each check and stored in the field, which the else
                // branch and the disconnect handler stop.
                timer = new DispatcherTimer();
                timer.Interval = new TimeSpan(0, 0, 1);
                timer.Tick += new EventHandler((s, ev) =>
                {
                    DateFrom.SelectedDate = Convert.ToDateTime(DeviceHour.Text).Date;
                    SliderMFrom.Value = Convert.ToDateTime(DeviceHour.Text).AddSeconds(15).Minute;
                    SliderHFrom.Value = Convert.ToDateTime(DeviceHour.Text).AddSeconds(15).Hour;
                    tbDateFrom.Text = Convert.ToDateTime(DeviceHour.Text).AddSeconds(15).ToString("yyyy/MM/dd HH:mm:ss");
                    
                });
                timer.Start();

            }
            else
            {
                sp.Children[0].IsEnabled = true;
                sp.Children[0].Opacity = 1;
                sp.Children[1].IsEnabled = true;
                sp.Children[1].Opacity = 1;

                // Reset reaches this branch by raising Click after setting IsChecked to false.
                timer.Stop();
            }
        }

        /// <summary>
        /// Runs when a date popup closes. It climbs from the popup to its row panel and re-enables
        /// every child whose exact type is CalendarButton, undoing the disabling done when the
        /// popup opened.
        /// </summary>
        private void ClosePeriod(Object sender, EventArgs e)
        {
            StackPanel sp = (StackPanel)((StackPanel)((Popup)sender).Parent).Parent;
            foreach (Object o in sp.Children)
                if (o.GetType() == typeof(CalendarButton))
                    ((CalendarButton)o).IsEnabled = true;
        }

        /// <summary>
        /// The sender is either the CalendarButton or a Button inside it. From the CalendarButton's
        /// parent panel, it takes the first inner StackPanel, opens every Popup in it, then
        /// disables the CalendarButton until ClosePeriod re-enables it.
        /// </summary>
        private void SelectPeriodFrom(Object sender, RoutedEventArgs e)
        {
            StackPanel sp;
            if (sender.GetType() == typeof(Button))
                sp = (StackPanel)((CalendarButton)((Button)sender).Parent).Parent;
            else
                sp = (StackPanel)((CalendarButton)sender).Parent;

            foreach (Object o in sp.Children)
                if (o.GetType() == typeof(StackPanel))
                {
                    sp = (StackPanel)o;
                    break;
                }

            foreach (Object o in sp.Children)
                if (o.GetType() == typeof(Popup))
                {
                    Popup popup = (Popup)o;
                    popup.IsOpen = true;
                }
            if(sender.GetType() == typeof(Button))
                ((CalendarButton)((Button)sender).Parent).IsEnabled = false;
            else
                ((CalendarButton)sender).IsEnabled = false;
        }

        private void SelectPeriodTo(Object sender, RoutedEventArgs e)
        {
            StackPanel sp;
            if (sender.GetType() == typeof(Button))
                sp = (StackPanel)((CalendarButton)((Button)sender).Parent).Parent;
            else
                sp = (StackPanel)((CalendarButton)sender).Parent;

            // With no break, this keeps the last inner StackPanel found, whereas SelectPeriodFrom
            // stops at the first.
            foreach (Object o in sp.Children)
                if (o.GetType() == typeof(StackPanel))
                    sp = (StackPanel)o;

            foreach (Object o in sp.Children)
                if (o.GetType() == typeof(Popup))
                {
                    Popup popup = (Popup)o;
                    popup.IsOpen = true;
                }
            if (sender.GetType() == typeof(Button))
                ((CalendarButton)((Button)sender).Parent).IsEnabled = false;
            else
                ((CalendarButton)sender).IsEnabled = false;
        }
       
        /// <summary>
        /// Merges the picked day with the hour slider (panel child 2) and the minute slider (child
        /// 3), with seconds at 0, and writes the result to the popup's text box. Example: an hour
        /// of 14 and a minute of 30 give a text ending in 14:30:00. A cleared selection returns
        /// without changes.
        /// </summary>
        private void SetHour(Object sender, SelectionChangedEventArgs e)
        {
            Calendar cal = (Calendar)sender;
            Slider h = ((StackPanel)((Viewbox)cal.Parent).Parent).Children[2] as Slider;
            Slider m = ((StackPanel)((Viewbox)cal.Parent).Parent).Children[3] as Slider;
            TextBox tb = GetTextBox(cal);
            if (cal.SelectedDate.HasValue)
            {
                DateTime data = cal.SelectedDate.Value;
                data = new DateTime(data.Year, data.Month, data.Day, Convert.ToInt32(h.Value), Convert.ToInt32(m.Value), 0);
                tb.Text = data.ToString("yyyy/MM/dd HH:mm:ss");
            }
            else
                return;
            // Frees the mouse capture that the Calendar keeps after a date click, so the next
            // click reaches other controls.
            Mouse.Capture(null);
        }

        /// <summary>
        /// Does the same text update as SetHour, then keeps neighbouring calendars consistent
        /// through their blackout ranges, and finally recomputes the memory estimate.
        /// </summary>
        private void SetPeriod(Object sender, SelectionChangedEventArgs e)
        {
            Calendar cal = (Calendar)sender;
            StackPanel currentsp = GetFather(cal);
            Calendar calPrev = GetCalToPrev(currentsp);
            Calendar calNext = GetCalFromNext(currentsp);
            Calendar calFrom = GetCalFrom(cal);
            Calendar calTo = GetCalTo(cal);
            Slider h = ((StackPanel)((Viewbox)cal.Parent).Parent).Children[2] as Slider;
            Slider m = ((StackPanel)((Viewbox)cal.Parent).Parent).Children[3] as Slider;
            TextBox tb = GetTextBox(cal);
            if (cal.SelectedDate.HasValue)
            {
                DateTime data = cal.SelectedDate.Value;
                data = new DateTime(data.Year, data.Month, data.Day, Convert.ToInt32(h.Value), Convert.ToInt32(m.Value), 0);
                tb.Text = data.ToString("yyyy/MM/dd HH:mm:ss");
            }
            else
                return;
           
            Mouse.Capture(null);            

            // Picking From day X replaces the To calendar's leading range with MinValue to X-1, so
            // the end cannot come before the start. The previous row's To calendar then blacks out
            // X+1 onward, so the previous period cannot end after this one starts.
            if (cal == calFrom)
            {
                if (calTo.BlackoutDates.Count > 0 && calTo.BlackoutDates[0].Start == DateTime.MinValue)
                    calTo.BlackoutDates.RemoveAt(0);
                calTo.BlackoutDates.Insert(0, new CalendarDateRange(DateTime.MinValue, calFrom.SelectedDate.Value.AddDays(-1)));
                if (calPrev != null)
                    if (calPrev.BlackoutDates.Count > 1)
                        calPrev.BlackoutDates[1].Start = calFrom.SelectedDate.Value.AddDays(1);
                    else
                        calPrev.BlackoutDates.Add(new CalendarDateRange(calFrom.SelectedDate.Value.AddDays(1), DateTime.MaxValue));
            }
            else
            {
                // Picking To day Y first drops the From calendar's open-ended range, at index 0 or
                // 1, then adds Y+1 to MaxValue. The next row's From calendar has the end of its
                // first range moved to Y-1.
                if (calFrom.BlackoutDates.Count > 0 && calFrom.BlackoutDates[0].End == DateTime.MaxValue)
                    calFrom.BlackoutDates.RemoveAt(0);
                else if (calFrom.BlackoutDates.Count > 1 && calFrom.BlackoutDates[1].End == DateTime.MaxValue)
                    calFrom.BlackoutDates.RemoveAt(1);

                calFrom.BlackoutDates.Add(new CalendarDateRange(calTo.SelectedDate.Value.AddDays(1), DateTime.MaxValue));
                if (calNext != null) calNext.BlackoutDates[0].End = calTo.SelectedDate.Value.AddDays(-1);
            }
            CheckMemory();
        }

        /// <summary>
        /// Sets the Minimum of the hour and minute sliders under calDateFrom from the previous
        /// row's end time, or from the current time when the date is today, and otherwise resets
        /// them to 0.
        /// </summary>
        private void FixSliders(Calendar calDateFrom, Calendar calDateTo, Calendar calDateToPrev)
        {
            if (calDateFrom.SelectedDate.HasValue && calDateTo.SelectedDate.HasValue)
            {
                Slider sliderH = GetSlider(calDateFrom, 0);
                Slider sliderM = GetSlider(calDateFrom, 1);

                if (calDateToPrev != null)
                {
                    if (calDateFrom.SelectedDate.Value == calDateToPrev.SelectedDate.Value)
                    {
                        sliderM.Minimum = calDateToPrev.SelectedDate.Value.Minute;
                        sliderH.Minimum = calDateToPrev.SelectedDate.Value.Hour;
                    }
                    else { sliderM.Minimum = 0; sliderH.Minimum = 0; }
                }
                else
                {
                    if (calDateFrom.SelectedDate.Value == DateTime.Today)
                    {
                        sliderM.Minimum = DateTime.Now.Minute;
                        sliderH.Minimum = DateTime.Now.Hour;
                    }
                    else { sliderM.Minimum = 0; sliderH.Minimum = 0; }
                }
                if (calDateToPrev != null)
                {
                    if (calDateTo.SelectedDate.Value == calDateToPrev.SelectedDate.Value)
                    {
                        sliderM.Minimum = calDateToPrev.SelectedDate.Value.Minute;
                        sliderH.Minimum = calDateToPrev.SelectedDate.Value.Hour;
                    }
                    else { sliderM.Minimum = 0; sliderH.Minimum = 0; }
                }
                else
                {
                    if (calDateTo.SelectedDate.Value == DateTime.Today)
                    {
                        sliderM.Minimum = DateTime.Now.Minute;
                        sliderH.Minimum = DateTime.Now.Hour;
                    }
                    else { sliderM.Minimum = 0; sliderH.Minimum = 0; }
                }
            }
            else if (calDateFrom.SelectedDate.HasValue)
            {
                Slider sliderH = GetSlider(calDateFrom, 0);
                Slider sliderM = GetSlider(calDateFrom, 1);

                if (calDateToPrev != null)
                {
                    if (calDateFrom.SelectedDate.Value == calDateToPrev.SelectedDate.Value)
                    {
                        sliderM.Minimum = calDateToPrev.SelectedDate.Value.Minute;
                        sliderH.Minimum = calDateToPrev.SelectedDate.Value.Hour;
                    }
                    else { sliderM.Minimum = 0; sliderH.Minimum = 0; }
                }
                else
                {
                    if (calDateFrom.SelectedDate.Value == DateTime.Today)
                    {
                        sliderM.Minimum = DateTime.Now.Minute;
                        sliderH.Minimum = DateTime.Now.Hour;
                    }
                    else { sliderM.Minimum = 0; sliderH.Minimum = 0; }
                }
            }
            else if (calDateTo.SelectedDate.HasValue)
            {
                Slider sliderH = GetSlider(calDateFrom, 0);
                Slider sliderM = GetSlider(calDateFrom, 1);

                if (calDateToPrev != null)
                {
                    if (calDateTo.SelectedDate.Value == calDateToPrev.SelectedDate.Value)
                    {
                        sliderM.Minimum = calDateToPrev.SelectedDate.Value.Minute;
                        sliderH.Minimum = calDateToPrev.SelectedDate.Value.Hour;
                    }
                    else { sliderM.Minimum = 0; sliderH.Minimum = 0; }
                }
                else
                {
                    if (calDateTo.SelectedDate.Value == DateTime.Today)
                    {
                        sliderM.Minimum = DateTime.Now.Minute;
                        sliderH.Minimum = DateTime.Now.Hour;
                    }
                    else { sliderM.Minimum = 0; sliderH.Minimum = 0; }
                }
            }
        }

        /// <summary>
        /// A slider whose Maximum is 23 is treated as the hour slider, and any other as the minute
        /// slider. The panel's Label shows both values through Utility.FormatHour. A non-empty date
        /// text has its time rebuilt with seconds at 0. Example: 08:15:00 with the hour moved to 9
        /// becomes 09:15:00. An empty text stays empty.
        /// </summary>
        private void SliderValueChanged(Object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Slider sl = (Slider)sender;
            Calendar cal = GetCal(sl);
            TextBox tb = GetTextBox(cal);
            Label l = ((StackPanel)sl.Parent).Children[1] as Label;
            DateTime data = tb.Text != ""?Convert.ToDateTime(tb.Text):DateTime.MinValue;
            if (sl.Maximum == 23)
            {
                l.Content = Utility.FormatHour(sl.Value, GetSlider(cal, 1).Value);
                if (data != DateTime.MinValue)
                    data = new DateTime(data.Year, data.Month, data.Day, Convert.ToInt32(sl.Value), Convert.ToInt32(GetSlider(cal, 1).Value), 0);
            }
            else
            {
                l.Content = Utility.FormatHour(GetSlider(cal, 0).Value, sl.Value);
                if (data != DateTime.MinValue)
                    data = new DateTime(data.Year, data.Month, data.Day, Convert.ToInt32(GetSlider(cal, 0).Value), Convert.ToInt32(sl.Value), 0);
            }
            if(data != DateTime.MinValue)
                tb.Text = data.ToString("yyyy/MM/dd HH:mm:ss");
            CheckMemory();
        }

        /// <summary>
        /// Clears the form for the next device after a Bluetooth campaign is set. Both calendars
        /// get their own before-today range again, period rows are removed from the last down to
        /// index 1 so only the first remains, and sampling and lock go back to their defaults.
        /// </summary>
        void Reset()
        {
            tbCampaignName.Text = "";
            this.DateFrom.BlackoutDates.Clear();
            this.DateFrom.BlackoutDates.Add(new CalendarDateRange(DateTime.MinValue, DateTime.Today.AddDays(-1)));
            this.DateFrom.SelectedDate = null;
            tbDateFrom.Text = "";
            this.DateTo.BlackoutDates.Clear();
            this.DateTo.BlackoutDates.Add(new CalendarDateRange(DateTime.MinValue, DateTime.Today.AddDays(-1)));
            this.DateTo.SelectedDate = null;
            tbDateTo.Text = "";
            for (int i = Periods.Children.Count - 1; i > 0; i--)
                Periods.Children.RemoveAt(i);
            if (cbStartImmediately.IsChecked.Value)
            {
                cbStartImmediately.IsChecked = false;
                cbStartImmediately.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
            cbxSampling.SelectedIndex = 0;
            cbLock.IsChecked = false;
        }

        /// <summary>
        /// The button's panel holds the calendar in a Viewbox at child 0. Closing with no date
        /// picked selects today, which raises the calendar's selection handler and fills the text
        /// box.
        /// </summary>
        private void ClosePopup_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            Popup popup = ((Border)((StackPanel)btn.Parent).Parent).Parent as Popup;
            Calendar cal = ((Viewbox)((StackPanel)btn.Parent).Children[0]).Child as Calendar;
            try
            {
                // WPF throws when the date falls in a blackout range; the empty catch then leaves
                // the calendar without a selection.
                if (!cal.SelectedDate.HasValue) cal.SelectedDate = DateTime.Today;
            }
            catch { }
            popup.IsOpen = false;
        }

        /// <summary>
        /// Collects rows in order while each parses, has start before end and starts after the
        /// previous end; the first failing row stops the scan. It then estimates the campaign size
        /// and updates the bar, the tooltip and btConfigure.
        /// </summary>
        private void CheckMemory()
        {
            DateTime start, end;
            DateTime? spanDateCross = null;
            List<DateTime[]> dates = new List<DateTime[]>();
            foreach (StackPanel sp in Periods.Children)
            {
                try
                {
                    start = Convert.ToDateTime(GetTextBox(sp, 0).Text);
                    end = Convert.ToDateTime(GetTextBox(sp, 1).Text);
                    if (spanDateCross.HasValue && spanDateCross.Value >= start) break;
                    if (start >= end) break;
                    spanDateCross = Convert.ToDateTime(GetTextBox(sp, 1).Text);
                    dates.Add(new DateTime[] { start, end });
                }
                catch
                { break; }
            }
            // Places the campaign bar one pixel to the right of the used-space bar.
            CampaignDimension.Margin = new Thickness(OccupedSpace.Width + 1, 0, 0, 0);
            int total = 16;
            int sampleInterval = 0;
            // Seconds per sample for each sampling index, in the same order as the combo items.
            switch (cbxSampling.SelectedIndex)
            {
                case 0: sampleInterval = 60; break;
                case 1: sampleInterval = 300; break;
                case 2: sampleInterval = 600; break;
                case 3: sampleInterval = 1800; break;
                case 4: sampleInterval = 3600; break;
                case 5: sampleInterval = 7200; break;
                default: sampleInterval = 60; break;
            }
            // Each period counts as duration over interval samples, rounded by Convert.ToInt32, at
            // 6 bytes each, on top of 16 bytes. Example: one 24-hour period at 1 minute gives 1440
            // samples, 16 + 8640 = 8656 bytes, and integer division by 1024 gives 8 KB.
            foreach (DateTime[] coppia in dates)
            {
                TimeSpan diff = coppia[1] - coppia[0];
                int number = Convert.ToInt32(diff.TotalSeconds/sampleInterval);
                total += 6 * number;
            }
            total = total / 1024;
            GridSpace.ToolTip = "Free space - " + freeSpace + "KB\r\nTotal space - " + totalSpace + "KB\r\nCampaign required space - " + total + "KB";
            // Too large: the warning shows and Configure is disabled. Otherwise the bar is scaled
            // to 200 pixels of total space, and Configure follows enabled, so a device in a
            // blocked recording state stays disabled.
            if (total > freeSpace)
            {
                MemoryFull.Visibility = Visibility.Visible; 
                btConfigure.IsEnabled = false;
            }
            else 
            { 
                MemoryFull.Visibility = Visibility.Hidden; 
                CampaignDimension.Width = 200 * total / totalSpace;
                btConfigure.IsEnabled = enabled;
            }        
        }

        /// <summary>
        /// Climbs seven parents from the calendar: Viewbox, StackPanel, Border, Popup, then three
        /// StackPanels. The result is what GetCalToPrev and GetCalFromNext compare against the rows
        /// of Periods.
        /// </summary>
        StackPanel GetFather(Calendar cal)
        {
            Viewbox vb = ((Viewbox)cal.Parent);
            StackPanel sp1 = ((StackPanel)vb.Parent);
            Border bd = ((Border)sp1.Parent);
            Popup popup = ((Popup)bd.Parent);
            StackPanel sp2 = ((StackPanel)popup.Parent);
            StackPanel sp3 = ((StackPanel)sp2.Parent);
            StackPanel sp4 = ((StackPanel)sp3.Parent);
            return sp4;
        }

        /// <summary>
        /// i is 0 for the start box and 1 for the end box. The first layout tried is the row's
        /// child i, then its first child twice. On any exception, it tries one more level of
        /// nesting through the row's first child. A failure there is thrown to the caller, which
        /// Configure and CheckMemory treat as an incomplete period.
        /// </summary>
        TextBox GetTextBox(StackPanel sp, int i)
        {
            try
            {
                return (((TextBox)((StackPanel)((StackPanel)sp.Children[i]).Children[0]).Children[0]));
            }
            catch { return (((TextBox)((StackPanel)((StackPanel)((StackPanel)sp.Children[0]).Children[i]).Children[0]).Children[0])); }
        }

        /// <summary>
        /// The date text box is the first child of the panel that holds the calendar's popup.
        /// </summary>
        TextBox GetTextBox(Calendar cal)
        {
            Viewbox vb = ((Viewbox)cal.Parent);
            StackPanel sp1 = ((StackPanel)vb.Parent);
            Border bd = ((Border)sp1.Parent);
            Popup popup = ((Popup)bd.Parent);
            StackPanel sp2 = ((StackPanel)popup.Parent);
            TextBox tb = (TextBox)sp2.Children[0];
            return tb;
        }

        /// <summary>
        /// Climbs to the row panel as GetFather does, then descends into row child 0, which is the
        /// From half. From there it goes to the Popup at index 1, its Border, StackPanel and
        /// Viewbox. GetCalTo follows the same path through child 1.
        /// </summary>
        Calendar GetCalFrom(Calendar cal)
        {
            Viewbox vb = ((Viewbox)cal.Parent);
            StackPanel sp1 = ((StackPanel)vb.Parent);
            Border bd = ((Border)sp1.Parent);
            Popup popup = ((Popup)bd.Parent);
            StackPanel sp2 = ((StackPanel)popup.Parent);
            StackPanel sp3 = ((StackPanel)sp2.Parent);
            StackPanel sp4 = ((StackPanel)sp3.Parent);
            StackPanel sp5 = (StackPanel)sp4.Children[0];
            StackPanel sp6 = (StackPanel)sp5.Children[0];
            Popup pup = (Popup)sp6.Children[1];
            Border bd1 = (Border)pup.Child;
            StackPanel sp7 = (StackPanel)bd1.Child;
            Viewbox vb1 = (Viewbox)sp7.Children[0];
            Calendar calendar = (Calendar)vb1.Child;
            return calendar;
        }

        /// <summary>
        /// Scans Periods in order. Once the row equal to sp or to sp's parent is passed, the next
        /// row's From calendar is returned, trying the nested layout first and the flat one second.
        /// Returns null when sp is the last row.
        /// </summary>
        Calendar GetCalFromNext(StackPanel sp)
        {
            Calendar calendar = null;
            bool next = true;
            foreach (StackPanel sp1 in Periods.Children)
            {
                if (sp1 == sp || sp1 == (StackPanel)sp.Parent)
                    next = false;
                else if (next == false)
                {
                    try
                    {
                        calendar = (Calendar)((Viewbox)((StackPanel)((Border)((Popup)((StackPanel)((StackPanel)((StackPanel)sp1.Children[0]).Children[0]).Children[0]).Children[1]).Child).Child).Children[0]).Child;
                    }
                    catch
                    {
                        calendar = (Calendar)((Viewbox)((StackPanel)((Border)((Popup)((StackPanel)((StackPanel)sp1.Children[0]).Children[0]).Children[1]).Child).Child).Children[0]).Child;
                    }
                    break;
                }
            }
            return calendar;
        }

        Calendar GetCalTo(Calendar cal)
        {
            Viewbox vb = ((Viewbox)cal.Parent);
            StackPanel sp1 = ((StackPanel)vb.Parent);
            Border bd = ((Border)sp1.Parent);
            Popup popup = ((Popup)bd.Parent);
            StackPanel sp2 = ((StackPanel)popup.Parent);
            StackPanel sp3 = ((StackPanel)sp2.Parent);
            StackPanel sp4 = ((StackPanel)sp3.Parent);
            StackPanel sp5 = (StackPanel)sp4.Children[1];
            StackPanel sp6 = (StackPanel)sp5.Children[0];
            Popup pup = (Popup)sp6.Children[1];
            Border bd1 = (Border)pup.Child;
            StackPanel sp7 = (StackPanel)bd1.Child;
            Viewbox vb1 = (Viewbox)sp7.Children[0];
            Calendar calendar = (Calendar)vb1.Child;
            return calendar;
        }

        /// <summary>
        /// Returns the To calendar of the row just before sp. Each earlier row overwrites the
        /// result, and the scan stops at the match. Returns null for the first row.
        /// </summary>
        Calendar GetCalToPrev(StackPanel sp)
        {
            Calendar calendar = null;
            bool prev = true;
            foreach (StackPanel sp1 in Periods.Children)
            {
                if (sp1 == sp || sp1 == (StackPanel)sp.Parent)
                    prev = false;
                else if (prev == true)
                {
                    try
                    {
                        calendar = (Calendar)((Viewbox)((StackPanel)((Border)((Popup)((StackPanel)((StackPanel)((StackPanel)sp1.Children[0]).Children[1]).Children[0]).Children[1]).Child).Child).Children[0]).Child;
                    }
                    catch
                    {
                        calendar = (Calendar)((Viewbox)((StackPanel)((Border)((Popup)((StackPanel)((StackPanel)sp1.Children[1]).Children[0]).Children[1]).Child).Child).Children[0]).Child;
                    }
                }
                else
                {
                    break;
                }
            }
            return calendar;
        }

        /// <summary>
        /// The slider's panel holds the Viewbox with the calendar at 0, the label at 1, the hour
        /// slider at 2 and the minute slider at 3.
        /// </summary>
        Calendar GetCal(Slider sl)
        {
            StackPanel sp = (StackPanel)sl.Parent;
            Viewbox vb = (Viewbox)sp.Children[0];
            Calendar c = (Calendar)vb.Child;
            return c;
        }

        /// <summary>
        /// i is 0 for the hour slider and 1 for the minute slider, offset by the Viewbox and label
        /// at the front.
        /// </summary>
        Slider GetSlider(Calendar cal, int i)
        {
            Viewbox vb = (Viewbox)cal.Parent;
            StackPanel sp = (StackPanel)vb.Parent;
            Slider sl = (Slider)sp.Children[i + 2];
            return sl;
        }
        
        /// <summary>
        /// Marks Paste as handled, which cancels it in the campaign name box.
        /// </summary>
        private void tbCampaignName_PreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Command == ApplicationCommands.Paste)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Removes each listed character, including spaces, from the campaign name. Every
        /// assignment raises TextChanged again, but the nested call finds nothing left to remove.
        /// The caret moves back by the number of characters removed: typing @ into ab|cd with the
        /// caret at 3 leaves it at 2. A negative index throws and the caret goes to the end.
        /// </summary>
        private void tbCampaignName_TextChanged(object sender, TextChangedEventArgs e)
        {
            int i = tbCampaignName.CaretIndex;
            int oldLength = tbCampaignName.Text.Length;
            tbCampaignName.Text = tbCampaignName.Text.Replace("{", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace("}", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace("@", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace("!", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace("\"", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace("£", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace("%", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace("&", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace("/", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace("=", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace("?", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace("^", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace("°", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace("ç", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace("§", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace(" ", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace("<", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace(">", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace("\\", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace(":", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace(";", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace(".", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace(",", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace("+", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace("*", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace("$", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace("|", "");
            tbCampaignName.Text = tbCampaignName.Text.Replace("'", "");
            try
            {
                tbCampaignName.CaretIndex = (i - (oldLength - tbCampaignName.Text.Length));
            }
            catch
            {
                tbCampaignName.CaretIndex = tbCampaignName.Text.Length;
            }
        }

        /// <summary>
        /// Checks that the name is not blank and that the periods parse, have start before end and
        /// follow one another. The first problem found stops the scan. Messages are joined with
        /// CRLF, and the trailing pair is cut off before showing.
        /// </summary>
        private void Configure(object sender, RoutedEventArgs e)
        {
            DateTime start, end;
            DateTime? spanDateCross = null;
            string errors = "";
            if (tbCampaignName.Text.Trim().Length == 0) errors += this.FindResource("NomeCampagnaAssente").ToString() + "\r\n";
            foreach (Object o in Periods.Children)
            {
                StackPanel sp = (StackPanel)o;
                try
                {
                    start = Convert.ToDateTime(GetTextBox(sp, 0).Text);
                    end = Convert.ToDateTime(GetTextBox(sp, 1).Text);
                    if (spanDateCross.HasValue && spanDateCross.Value >= start) 
                    {
                        errors += this.FindResource("ErrorePeriodi").ToString() + "\r\n";
                        break;
                    }
                    if (start >= end) 
                    {
                        errors += this.FindResource("ErrorePeriodi").ToString() + "\r\n";
                        break;
                    }
                    spanDateCross = Convert.ToDateTime(GetTextBox(sp, 1).Text);
                }
                catch
                { 
                    errors += this.FindResource("PeriodoIncompleto").ToString() + "\r\n"; 
                    break; 
                }
            }
            string tmp = "";
            switch (cbxSampling.SelectedIndex)
            {
                case 0: tmp = "006"; break;
                case 1: tmp = "030"; break;
                case 2: tmp = "060"; break;
                case 3: tmp = "180"; break;
                case 4: tmp = "360"; break;
                case 5: tmp = "720"; break;
                default: tmp = "006"; break;
            }
            if (errors.Length > 0)
            {
                MessageBox.Show(errors.Substring(0, errors.Length-2), "", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            else
            {
                // On USB only the clear command is sent here; the rest of the chain runs in the
                // two USB reply handlers.
                if (cbDevice.SelectedValue.ToString().Contains("USB"))
                {
                    Instrument temp = cbDevice.SelectedItem as Instrument;
                    USB.SendCommand(temp.Device, USB.USBCommands.Cmd_Clear_PRec);
                }
                else
                {
                    Device disp = null;
                    foreach (Device d in BluetoothService.CurrentDeviceList)
                    {
                        if (d.BTHDevice.Address.Equals(this.cbDevice.SelectedValue.ToString()))
                        {
                            disp = d;
                            break;
                        }
                    }
                    if (disp != null && BluetoothService.IsConnect(disp))
                    {
                        InProgress.Visibility = Visibility.Visible;
                        // Resets the Bluetooth cursor. The start of row 0 is sent below with partP
                        // moving to 1, and each later reply in BluetoothService_onRicezioneDati
                        // advances the cursor.
                        indexP = 0; partP = 0;
                        StackPanel sp = (StackPanel)Periods.Children[indexP];
                        BluetoothService.SendCommandClearPRec(disp);
                        // Each setting is sent after a 500 ms pause on the UI thread, in this
                        // order: clear, trimmed name, sampling code, unit index, lock flag, then
                        // the first start date.
                        Thread.Sleep(500);
                        BluetoothService.SendCommandCampaignName(disp, this.tbCampaignName.Text.Trim());
                        Thread.Sleep(500);
                        BluetoothService.SendCommandSamplingTime(disp, tmp);
                        Thread.Sleep(500);
                        BluetoothService.SendCommandUnits(disp, cbxUniMis.SelectedIndex.ToString());
                        Thread.Sleep(500);
                        BluetoothService.SendCommandLockUnlock(disp, cbLock.IsChecked.Value);
                        Thread.Sleep(500);
                        BluetoothService.SendCommandAppendPRec(disp, Convert.ToDateTime(GetTextBox(sp, partP++).Text));
                    }                    
                    else
                    {
                        MessageBox.Show(this.FindResource("NessunDispositivoConnesso").ToString());
                    }
                }
            }            
        }

        private void StopRegistration_Click(object sender, RoutedEventArgs e)
        {
            // Only the USB entry is acted on here, and the button is enabled only for it at
            // selection.
            if (cbDevice.SelectedValue.ToString().Contains("USB"))
            {
                Instrument temp = cbDevice.SelectedItem as Instrument;
                if (USB.IsConnect(temp.Device))
                {
                    USB.SendCommand(temp.Device, USB.USBCommands.Cmd_Stop_PRec);
                }
            }
        }

        /// <summary>
        /// Handles each Bluetooth reply by its prefix, on the UI thread. Append replies walk the
        /// period rows, one prefix ends the campaign, and the rest carry the selection chain:
        /// clock, space, then the two recording states. Any exception is logged and closes the
        /// dialog.
        /// </summary>
        private void BluetoothService_onRicezioneDati(Device d, String message)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    if (message.StartsWith("065051"))
                    {
                        // Each row takes two replies. With partP at 1, indexP moves on and the
                        // row's end date is sent, with partP going back to 0. With partP at 0, the
                        // next row's start date is sent. Example with one row: Configure sends the
                        // start, the first reply sends the end, and the second reply finds indexP
                        // equal to Count and starts recording.
                        if (indexP < Periods.Children.Count)
                        {
                            StackPanel sp = (StackPanel)Periods.Children[indexP];
                            if (partP == 0)
                                BluetoothService.SendCommandAppendPRec(d, Convert.ToDateTime(GetTextBox(sp, partP++).Text));
                            else
                            {
                                indexP++;
                                BluetoothService.SendCommandAppendPRec(d, Convert.ToDateTime(GetTextBox(sp, partP--).Text));
                            }
                        }
                        else
                        {
                            BluetoothService.SendCommandStartPRecProcess(d);
                        }
                    }
                    else if (message.StartsWith("065052"))
                    {
                        // With a single device the dialog closes. Otherwise the form is reset and
                        // the device list is rebuilt, and selecting the first entry again starts
                        // its clock request.
                        InProgress.Visibility = Visibility.Hidden;
                        MessageBox.Show(this.FindResource("RegistrazioneConfigurata").ToString() + "\n" + this.FindResource("Disconnesso").ToString(), "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        if (cbDevice.Items.Count == 1)
                        {
                            win.ConfigureRegistration.IsEnabled = false;
                            this.Close();
                        }
                        else
                        {
                            Reset();
                            List<Instrument> disps = new List<Instrument>();
                            foreach (Device disp in BluetoothService.CurrentDeviceList)
                            {
                                if (BluetoothService.IsConnect(disp))
                                {
                                    Instrument itemAdd = new Instrument();
                                    itemAdd.FriendlyName = disp.FriendlyName;
                                    itemAdd.Address = disp.BTHDevice.Address;
                                    disps.Add(itemAdd);
                                }
                            }
                            if (USB.Device != null && USB.IsConnect(USB.Device))
                            {
                                Instrument itemAdd = new Instrument();
                                itemAdd.FriendlyName = "CA1510";
                                itemAdd.Address = "USB";
                                itemAdd.Device = USB.Device;
                                disps.Add(itemAdd);
                            }
                            this.cbDevice.ItemsSource = disps;
                            if (disps.Count > 0) cbDevice.SelectedIndex = 0;
                        } 
                    }    
                    else if (message.StartsWith("065012"))
                    {
                        // After the prefix, the text is read as 3-character fields: one skipped,
                        // then second, minute and hour, another skipped, then day, month and a
                        // two-digit year offset added to 2000. Text that is too short throws and
                        // closes the dialog.
                        message = message.Replace("065012", "");

                        message = message.Substring(3);
                        int second = Convert.ToInt32(message.Substring(0, 3));
                        message = message.Substring(3);

                        int minute = Convert.ToInt32(message.Substring(0, 3));
                        message = message.Substring(3);

                        int hour = Convert.ToInt32(message.Substring(0, 3));
                        message = message.Substring(3);
                        message = message.Substring(3);

                        int day = Convert.ToInt32(message.Substring(0, 3));
                        message = message.Substring(3);

                        int month = Convert.ToInt32(message.Substring(0, 3));
                        message = message.Substring(3);

                        int year = 2000 + Convert.ToInt32(message.Substring(0, 3));
                        message = message.Substring(3);

                        DateTime date = new DateTime(year, month, day, hour, minute, second);
                        this.DeviceHour.Text = date.ToString("yyyy/MM/dd HH:mm:ss");
                        this.SystemHour.Text = String.Format("{0:yyyy/MM/dd HH:mm:ss}", DateTime.Now);
                        // Same pattern as the USB clock reply, kept in hourTimer and separate from
                        // the timer field.
                        if (hourTimer != null) hourTimer.Stop();
                        DispatcherTimer timer = hourTimer = new DispatcherTimer();
                        timer.Interval = new TimeSpan(0, 0, 1);
                        timer.Tick += new EventHandler((c, e) =>
                        {
                            DeviceHour.Text = String.Format("{0:yyyy/MM/dd HH:mm:ss}", Convert.ToDateTime(DeviceHour.Text).AddSeconds(1));
                            SystemHour.Text = String.Format("{0:yyyy/MM/dd HH:mm:ss}", DateTime.Now);
                        });
                        timer.Start();
                        // Waits 150 ms before the space request, on the UI thread.
                        Thread.Sleep(150);
                        BluetoothService.SendCommandGetSpace(d);
                    }
                    else if (message.StartsWith("065020"))
                    {
                        message = message.Replace("065020", "");

                        // After the prefix and 3 skipped characters come two 4-digit fields in KB.
                        // For 0512 and 2048 the used bar is 200 * 1536 / 2048 = 150 pixels.
                        message = message.Substring(3);
                        freeSpace = Convert.ToInt32(message.Substring(0, 4));
                        totalSpace = Convert.ToInt32(message.Substring(4, 4));
                        GridSpace.ToolTip = "Free space - " + freeSpace + "KB\r\nTotal space - " + totalSpace + "KB\r\nCampaign required space - 0KB";
                        OccupedSpace.Width = 200 * (totalSpace - freeSpace) / totalSpace;

                        BluetoothService.SendCommandGetPRecState(d);
                    }
                    else if (message.StartsWith("065059002000001"))
                    {
                        // The last character of this reply is the state. Any non-zero value
                        // disables Configure and Synchronize, and clears enabled as on USB.
                        message = message.Substring(message.Length - 1);
                        if (Convert.ToInt32(message) != 0) { btConfigure.IsEnabled = btSynchronize.IsEnabled = false; enabled = false; }
                        BluetoothService.SendCommandGetMRecState(d);
                    }
                    else if (message.StartsWith("065059002010001"))
                    {
                        // Last step of the Bluetooth selection chain, with the same state rule as
                        // the previous read.
                        message = message.Substring(message.Length - 1);
                        if (Convert.ToInt32(message) != 0) { btConfigure.IsEnabled = btSynchronize.IsEnabled = false; enabled = false; }
                    }
                }
                catch (Exception ex)
                {
                    Log.PendingError(ex);
                    this.Close();
                }
            }));
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Closing runs the Closed handler, which unsubscribes from the events and stops the
            // timers.
            this.Close();
        }

        private void Synchronize_Click(object sender, RoutedEventArgs e)
        {
            // On USB the current time is sent, and the shown device time is updated when the
            // Cmd_Set_RTC reply arrives.
            if (cbDevice.SelectedValue.ToString().Contains("USB"))
            {
                Instrument temp = cbDevice.SelectedItem as Instrument;
                USB.SendCommand(temp.Device, USB.USBCommands.Cmd_Set_RTC, DateTime.Now);
            }
            else
            {
                Device disp = null;
                foreach (Device d in BluetoothService.CurrentDeviceList)
                {
                    if (d.BTHDevice.Address.Equals(this.cbDevice.SelectedValue.ToString()))
                    {
                        disp = d;
                        break;
                    }
                }
                if (disp != null && BluetoothService.IsConnect(disp))
                {
                    // The current time is sent truncated to whole seconds. After a 500 ms pause
                    // the shown device time is copied from the system time, without waiting for a
                    // reply, and hourTimer keeps advancing it from there.
                    BluetoothService.SendCommandSetDeviceHour(disp, new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second));
                    Thread.Sleep(500);
                    this.DeviceHour.Text = SystemHour.Text;
                    MessageBox.Show(this.FindResource("DispositivoSincronizzato").ToString());
                }
                else
                {
                    MessageBox.Show(this.FindResource("NessunDispositivoConnesso").ToString());
                }
            }
        }

        private void btInfo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The help resource is split at the literal characters backslash n backslash r,
                // empty pieces are dropped, and the rest is shown joined by newlines.
                MessageBox.Show(string.Join("\n", this.FindResource("BloccoHelp").ToString().Split(new string[] { "\\n\\r" }, StringSplitOptions.RemoveEmptyEntries)));
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
                this.Close();
            }
        }
    }
}
