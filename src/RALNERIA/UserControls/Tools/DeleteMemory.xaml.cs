/*
 * Shows a dialog that lists the .CO2 files stored on a connected instrument, reached over
 * Bluetooth or USB, and deletes the files the user checks. The constructor builds the device list
 * and, if the list has entries, blocks in ShowDialog. Selecting a device starts a request chain,
 * and the replies arrive through static service events. For USB, the PRec and MRec states are read
 * first, and the file list is requested only if both pass; for Bluetooth, the list is requested at
 * once. Deletion sends one file at a time: each delete reply advances fileIndex through checks and
 * sends the next file, and passing the last one triggers a fresh listing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Threading;
using RALNERIA.App_Code.service;
using RALNERIA.User_Code;

namespace RALNERIA.UserControls.Tools
{
    public partial class DeleteMemory : Window
    {
        /// <summary>
        /// The main window is both this dialog's Owner and the holder of ConfigureRegistration,
        /// which is disabled when no device is left.
        /// </summary>
        private MainWindow win = (MainWindow)Application.Current.MainWindow;
        /// <summary>
        /// Position in checks of the file whose delete is in flight. Execute_Click and both
        /// delete-reply handlers share it, and each new run or finished chain sets it back to 0.
        /// </summary>
        private int fileIndex = 0;
        /// <summary>
        /// Snapshot of the check boxes that were ticked when Execute was pressed; the reply
        /// handlers walk it by fileIndex.
        /// </summary>
        private List<CheckBox> checks = new List<CheckBox>();

        public DeleteMemory()
        {
            this.InitializeComponent();
            // This must run before OpenWindow, because OpenWindow reads the title through
            // FindResource from the dictionaries merged here.
            this.SetLanguage();
            this.OpenWindow();
        }

        #region Metodi Utility

        private void SetLanguage()
        {
            var dict = new ResourceDictionary();

            if (Environment.OSVersion.Platform == PlatformID.Win32NT) {
			    if (Environment.OSVersion.Version.Major == 6) {
				    // Vista & 7
				    Uri uri = new System.Uri("PresentationFramework.Aero;V3.0.0.0;31bf3856ad364e35;component\\themes/aero.normalcolor.xaml", UriKind.Relative);
				    // The Aero theme is merged before the language dictionary, so if both define a
				    // key, the later language entry wins.
				    var d = Application.LoadComponent(uri) as ResourceDictionary;
				    Resources.MergedDictionaries.Add(d);
			    }
            }
            
            string language = LanguageManager.GetLanguage();

            // Any code other than the five listed, including an empty one, falls back to the same
            // English file as "en".
            switch (language)
            {
                case "en":
                    dict.Source = new Uri(@"..\Resources\inglese.xaml", UriKind.Relative);
                    break;
                case "fr":
                    dict.Source = new Uri(@"..\Resources\francese.xaml", UriKind.Relative);
                    break;
                case "it":
                    dict.Source = new Uri(@"..\Resources\italiano.xaml", UriKind.Relative);
                    break;
                case "de":
                    dict.Source = new Uri(@"..\Resources\tedesco.xaml", UriKind.Relative);
                    break;
                case "es":
                    dict.Source = new Uri(@"..\Resources\spagnolo.xaml", UriKind.Relative);
                    break;
                default:
                    dict.Source = new Uri(@"..\Resources\inglese.xaml", UriKind.Relative);
                    break;
            }

            this.Resources.MergedDictionaries.Add(dict);
        }

        /// <summary>
        /// Metodo per la gestione dell'apertura della finestra
        /// </summary>
        private void OpenWindow()
        {
            // Setting the title this way needs the language dictionary to be merged already; an
            // unknown key makes FindResource throw.
            this.Title = this.FindResource("CancellaMemoria").ToString();

            this.ShowActivated = true;
            this.ShowInTaskbar = false;
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
			this.WindowStyle = WindowStyle.SingleBorderWindow;
			this.ResizeMode = ResizeMode.NoResize;
            this.WindowState = WindowState.Normal;
            this.Owner = win;

			IconRemover remover = new IconRemover(true, true, true, false, false);
			// The handler is attached before ShowDialog so that it runs when the window handle is
			// created.
			this.SourceInitialized += remover.OnSourceInitialized;

            // The service events are static, so without this unsubscribe a closed dialog would
            // stay referenced and keep reacting to device traffic.
            this.Closed += (sender, e) => {
                App_Code.service.BluetoothService.OnData -= BluetoothService_onRicezioneDati;
                App_Code.service.BluetoothService.OnDisconnect -= BluetoothService_OnDisconnect;
                USB.Detached -= USB_Detached;
				USB.DataReceived -= USB_DataReceived;
				USB.EPPROMDataReceived -= USB_EPPROMDataReceived;
            };

            App_Code.service.BluetoothService.OnData += BluetoothService_onRicezioneDati;
            App_Code.service.BluetoothService.OnDisconnect += BluetoothService_OnDisconnect;
            USB.DataReceived += USB_DataReceived;
            USB.EPPROMDataReceived += USB_EPPROMDataReceived;
            USB.Detached += USB_Detached;

            App_Code.model.ApplicationState state = App_Code.model.ApplicationState.GetInstance();
            List<Instrument> cb_item = new List<Instrument>();

            foreach (Device d in App_Code.service.BluetoothService.CurrentDeviceList)
            {
                if (App_Code.service.BluetoothService.IsConnect(d))
                {
                    Instrument disp = new Instrument();
                    disp.FriendlyName = d.FriendlyName;
                    disp.Address = d.BTHDevice.Address;

                    cb_item.Add(disp);
                }
            }

            // The USB entry is marked with Address "USB", the text that SelectionChanged and
            // Execute_Click test for; only this entry carries a Device, which USB_Detached matches
            // on.
            if (USB.Device != null && USB.IsConnect(USB.Device))
            {
                Instrument disp = new Instrument();

                disp.FriendlyName = USB.RapidRequest(USB.Device);
                disp.Address = "USB";
                disp.Device = USB.Device;

                cb_item.Add(disp);
            }

            this.cbDevice.ItemsSource = cb_item;
            // The handler is attached before SelectedIndex is set, so selecting entry 0 already
            // sends the first request to that device.
            this.cbDevice.SelectionChanged += cbDispositivo_SelectionChanged;

            if (this.cbDevice.Items.Count > 0)
            {
                this.cbDevice.SelectedIndex = 0;

                // ShowDialog blocks here, so constructing this window returns only after the
                // dialog has closed.
                if (this.cbDevice.Items.Count > 0)
                    this.ShowDialog();
            }
            else
            {
                // With no connected device, the window is closed without ever being shown.
                win.ConfigureRegistration.IsEnabled = false;
                this.Close();
            }
        }
        
        #endregion

        #region Event Handler
		
		#region USBService

		private void BluetoothService_OnDisconnect(Device device)
        {
            // Any Bluetooth disconnect closes the dialog, whichever device it was.
            this.Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    MessageBox.Show(this.FindResource("NessunDispositivoConnesso").ToString());
                    this.Close();
                }
                catch (Exception ec)
                {
                    Log.PendingError(ec);
                    this.Close();
                }
            }));
        }

        private void USB_DataReceived(USB.USBDevice device, USB.USBCommands command, String message)
        {
            try {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    // File-list reply, sent after both EPPROM checks have passed or after a delete
                    // chain ends.
                    if (command == USB.USBCommands.Cmd_Get_FileList)
                    {
                        string[] file_list = message.Split('\n');

                        // Only names ending in .CO2 in any letter case are kept, sorted by the
                        // default string comparer; for example, "B.CO2\na.co2\nlog.txt" leaves
                        // a.co2 and B.CO2.
                        file_list = file_list
                            .Where(file => file.ToUpper().EndsWith(".CO2"))
                            .OrderBy(file => file)
                            .ToArray();

                        this.spFileList.Children.Clear();

                        for (int i = 0; i < file_list.Length; i++)
						{
							CheckBox ch = new CheckBox();
							// Every box except the last gets a 5-unit bottom gap.
							if (i < file_list.Length - 1) ch.Margin = new Thickness(0, 0, 0, 5);
                            ch.Content = file_list[i];

                            this.spFileList.Children.Add(ch);
                        }
                    }
                    else if (command == USB.USBCommands.Cmd_Delete_File)
                    {
                        // Each delete reply sends the next checked file. Incrementing past the
                        // last one makes the List indexer throw, and this catch then ends the
                        // chain; a failing SendCommand ends it the same way.
                        try {
                            if (USB.IsConnect(device))
                                USB.SendCommand(device, USB.USBCommands.Cmd_Delete_File, checks[++fileIndex].Content.ToString());
                        }
                        catch
                        {
                            // The chain is over, so the index goes back to 0, where
                            // Execute_Click also starts.
                            fileIndex = 0;
                            if (USB.IsConnect(device))
                                USB.SendCommand(device, USB.USBCommands.Cmd_Get_FileList);
                        }
                    }
                }));
            }
            catch (Exception ec)
            {
                Log.PendingError(ec);
                this.Dispatcher.Invoke(new Action(() => this.Close()));
            }
        }

		private void USB_EPPROMDataReceived(USB.USBDevice device, USB.USBCommands command, USB.USBEPPROM epprom, String message) {
			try {
                this.Dispatcher.Invoke(new Action(() =>
                {
	                switch (command)
	                {
		                case USB.USBCommands.Cmd_Get_EPPROM:
			                switch (epprom)
			                {
				                case USB.USBEPPROM.EPPROM_PRec_State:
                                    // The PRec state is checked first and the MRec state after it.
                                    // The file list is requested only when both read 0 or 48, so
                                    // nothing can be listed or deleted while either reports
                                    // another value. A non-numeric reply makes Convert.ToInt32
                                    // throw; Dispatcher.Invoke rethrows that into the outer catch,
                                    // which closes the window on its own thread.
                                    if (Convert.ToInt32(message) != 0 && Convert.ToInt32(message) != 48)
					                {
                                        MessageBox.Show(this.FindResource("ImpossibileCancellareInReg").ToString());
                                        this.Close();
                                    }
                                    else
                                    {
                                        // Recupero del MerRec
                                        USB.SendCommand(device, USB.USBCommands.Cmd_Get_EPPROM, USB.USBEPPROM.EPPROM_MRec_State);
                                    }
					                break;
				                case USB.USBEPPROM.EPPROM_MRec_State:
                                    // The same rule as for PRec: only 0 or 48 lets the chain go
                                    // on.
                                    if (Convert.ToInt32(message) != 0 && Convert.ToInt32(message) != 48)
                                    {
                                        MessageBox.Show(this.FindResource("ImpossibileCancellareInReg").ToString());
                                        this.Close();
                                    }
                                    else
                                    {
                                        // Both states passed, so the file list can now be loaded.
                                        USB.SendCommand(device, USB.USBCommands.Cmd_Get_FileList);
                                    }
					                break;
			                }
			                break;
	                }
                }));
            }
            catch (Exception ec)
            {
                Log.PendingError(ec);
                this.Dispatcher.Invoke(new Action(() => this.Close()));
            }
		}

        private void USB_Detached(USB.USBDevice device)
        {
            try {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    // Carico la lista di USB
                    ObservableCollection<Instrument> c_tmp = new ObservableCollection<Instrument>();

                    // The items are copied from last to first, so the surviving entries end up in
                    // reverse order each time a device detaches.
                    for (int i = cbDevice.Items.Count - 1; i >= 0; i--)
                    {
                        Instrument disp = (Instrument)cbDevice.Items[i];
                        c_tmp.Add(disp);
                    }

                    // Entries are matched by reference to the detached device; Bluetooth entries
                    // never get Device set in this class.
                    c_tmp = new ObservableCollection<Instrument>(c_tmp.Where(disp => !ReferenceEquals(disp.Device, device)));

                    // The handler is unhooked while the source is swapped so that the reset does
                    // not send requests; any change caused by setting SelectedIndex later still
                    // goes through it.
                    cbDevice.SelectionChanged -= cbDispositivo_SelectionChanged;
                    cbDevice.ItemsSource = c_tmp;
                    cbDevice.SelectionChanged += cbDispositivo_SelectionChanged;

                    if (cbDevice.Items.Count == 0)
                    {
                        MessageBox.Show(this.FindResource("NessunDispositivoConnesso").ToString());
                        win.ConfigureRegistration.IsEnabled = false;
                        this.Close();
                    }
                    else
                        cbDevice.SelectedIndex = 0;
                }));
            }
            catch (Exception ec)
            {
                Log.PendingError(ec);
                this.Dispatcher.Invoke(new Action(() => this.Close()));
            }
        }

        #endregion

		private void cbDispositivo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The selected value is compared as text: if it contains "USB", the USB path is used;
            // otherwise it is matched against Bluetooth addresses.
            if (cbDevice.SelectedValue.ToString().Contains("USB"))
            {
                Instrument disp = cbDevice.SelectedItem as Instrument;

                if (USB.IsConnect(disp.Device))
                {
                    // Recupero del PRec
                    USB.SendCommand(disp.Device, USB.USBCommands.Cmd_Get_EPPROM, USB.USBEPPROM.EPPROM_PRec_State);
                }
            }
            else
            {
                // Only a connected device with an equal address gets the list request; if none
                // matches, nothing is sent.
                foreach (Device d in App_Code.service.BluetoothService.CurrentDeviceList)
                {
                    if (App_Code.service.BluetoothService.IsConnect(d) && d.BTHDevice.Address.Equals(this.cbDevice.SelectedValue.ToString()))
                    {
                        App_Code.service.BluetoothService.SendCommandFileList(d);
                        break;
                    }
                }
            }
        }

        private void BluetoothService_onRicezioneDati(Device d, string message)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    // A message ending in this token is treated as a file list. For example,
                    // "X.CO2065060Y.CO2065060065060EOF" is cut to "X.CO2065060Y.CO2065060" and
                    // then split into X.CO2 and Y.CO2.
                    if (message.EndsWith("065060EOF"))
                    {
                        message = message.Remove(message.IndexOf("065060EOF"));
                        List<String> items = message.Split(new string[] { "065060" }, StringSplitOptions.RemoveEmptyEntries).ToList();

                        Dictionary<int, DateTime> file_dates = new Dictionary<int, DateTime>();

                        for (int i = items.Count - 1; i >= 0; i--)
                        {
                            // This filter is case-sensitive, unlike the USB path, which
                            // upper-cases the names first.
                            if (!items[i].EndsWith(".CO2"))
                                items.RemoveAt(i);
                        }

						string[] values_tmp = new string[items.Count];
						for (int i = 0; i < items.Count; i++) {
							// The dictionary keys are the items' positions, so sorting the entries
							// by date yields the new order as indexes.
							file_dates.Add(i, Utility.RetriveDate(items[i]));
							values_tmp[i] = items[i];
						}
						
						int[] file_sort = new int[items.Count];
						// OrderBy is stable, so equal dates keep the order they were received in.
						// For example, dates t2, t1, t3 (t1 earliest) give file_sort 1, 0, 2. The
						// array allocated on the previous line is replaced here.
						file_sort = file_dates.OrderBy(data => data.Value).Select(data => data.Key).ToArray();
						
						for (int i = 0; i < items.Count; i++)
							items[i] = values_tmp[file_sort[i]];

                        this.spFileList.Children.Clear();

                        for (int i = 0; i < items.Count; i++)
						{
							CheckBox ch = new CheckBox();
							if (i < items.Count - 1) ch.Margin = new Thickness(0, 0, 0, 5);
                            ch.Content = items[i];

                            this.spFileList.Children.Add(ch);
                        }
                    }
                    else if (message.Equals("065064")) {
                        try {
                            // Going past the last checked box throws; the catch resets fileIndex
                            // and reloads the list, which ends the chain.
                            App_Code.service.BluetoothService.SendCommandDeleteFile(d, checks[++fileIndex].Content.ToString());
                            // This runs inside Dispatcher.Invoke, so the UI thread is blocked for
                            // 150 ms after each send.
                            System.Threading.Thread.Sleep(150);
                        }
                        catch {
                            fileIndex = 0;
                            App_Code.service.BluetoothService.SendCommandFileList(d);
                        }
                    }
                }
                catch (Exception ec)
                {
                    Log.PendingError(ec);
                    this.Close();
				}
			}));
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            // After a list has loaded, the panel holds only the check boxes added by the list
            // handlers; ticking boxes sends nothing until Execute is pressed.
            foreach (CheckBox ch in this.spFileList.Children)
                ch.IsChecked = true;
        }

        private void UnselectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (CheckBox ch in this.spFileList.Children)
                ch.IsChecked = false;
        }

        private void Execute_Click(object sender, RoutedEventArgs e)
        {
            // Any earlier selection is dropped and the walk restarts at the first checked box.
            checks.Clear();
            fileIndex = 0;

            if (cbDevice.SelectedValue.ToString().Contains("USB"))
            {
                Instrument disp = cbDevice.SelectedItem as Instrument;

                if (USB.IsConnect(disp.Device))
                {
                    // Boxes are collected in panel order, which is the order the files are deleted
                    // in.
                    foreach (CheckBox ch in this.spFileList.Children)
                    {
                        if (ch.IsChecked.Value)
                            checks.Add(ch);
                    }

                    // Deletion starts at checks[fileIndex], which was set back to 0 above, even
                    // while an earlier chain is still running.
                    if (checks.Count > 0)
                        USB.SendCommand(disp.Device, USB.USBCommands.Cmd_Delete_File, checks[fileIndex].Content.ToString());
                }
            }
            else
            {
                Device device = null;

                foreach (Device d in App_Code.service.BluetoothService.CurrentDeviceList)
                {
                    if (App_Code.service.BluetoothService.IsConnect(d) && d.BTHDevice.Address.Equals(this.cbDevice.SelectedValue.ToString()))
                    {
                        device = d;
                        break;
                    }
                }

                // If the selected address no longer matches a connected device, nothing is
                // deleted.
                if (device != null)
                {
                    foreach (CheckBox ch in this.spFileList.Children)
                    {
                        if (ch.IsChecked.Value)
                            checks.Add(ch);
                    }

                    if (checks.Count > 0)
                    {
                        // Only the first delete is sent from here; each following one is sent by
                        // BluetoothService_onRicezioneDati when the device replies.
                        App_Code.service.BluetoothService.SendCommandDeleteFile(device, checks[fileIndex].Content.ToString());
                        System.Threading.Thread.Sleep(150);
                    }
                }
            }
        }
		
		private void Close_Click(object sender, RoutedEventArgs e)
		{
			// Closing raises Closed, which unsubscribes every service handler.
			this.Close();
		}

        #endregion

    }
}
