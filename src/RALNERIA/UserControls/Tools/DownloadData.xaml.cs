/*
 * Lets the user pick a connected instrument, list its .CO2 campaign files and download one into
 * the measurements folder, then optionally copy it elsewhere and show it in the main window. The
 * constructor gathers connected Bluetooth and USB instruments, subscribes to the static
 * BluetoothService and USB events and opens itself modally. Selecting a device starts a request
 * chain: USB checks two recording states before asking for the file list, Bluetooth asks for the
 * list directly. The list reply fills the campaign combo box via CreateComboBoxList, and the
 * download button requests the chosen file, whose bytes reach AddMeasurements from either
 * transport. Device handlers marshal onto the window's dispatcher and close the window when they
 * fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;
using RALNERIA.App_Code;
using RALNERIA.App_Code.service;
using System.IO;
using RALNERIA.User_Code;
using RALNERIA.App_Code.data;

namespace RALNERIA.UserControls.Tools
{
    /// <summary>
    /// Logica di interazione per DownloadData.xaml
    /// </summary>
    public partial class DownloadData : Window
    {
        /// <summary>
        /// Owner window whose menu items and content area this dialog updates after a download or
        /// when no instrument is available.
        /// </summary>
        private MainWindow win;
        /// <summary>
        /// Filtered, sorted campaign names currently bound to cbCampaigns.
        /// </summary>
        private List<string> files;
        /// <summary>
        /// Blocks of the last Bluetooth file reply, one per six-byte record.
        /// </summary>
        private List<string> measBlock;
        /// <summary>
        /// Files finished in the current run; reset by btDownload_Click and shown against a fixed
        /// total of 1.
        /// </summary>
        private int index;
        private List<UsbRegistration> registrations = new List<UsbRegistration>();
        public DownloadData(MainWindow windows)
        {
            
            this.InitializeComponent();
            this.win = windows;
            this.SetLanguage();
            Title = FindResource("ScaricareDati").ToString();
            this.ShowActivated = true;
            this.ShowInTaskbar = false;
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            this.WindowStyle = WindowStyle.SingleBorderWindow;
            this.ResizeMode = System.Windows.ResizeMode.NoResize;
            this.WindowState = WindowState.Normal;
            this.Owner = this.win;
            // Icon, minimize, maximize and close are all removed and no help button is added.
            IconRemover iconRemover = new IconRemover(true, true, true, true);
            SourceInitialized += iconRemover.OnSourceInitialized;
            // The device events are static, so without these removals a closed dialog would keep
            // receiving callbacks and touching its controls.
            Closed +=
                delegate
                {
                    BluetoothService.OnData -= this.BluetoothService_onReceivingData;
                    BluetoothService.OnDisconnect -= this.BluetoothService_OnDisconnect;
                    USB.DataReceived -= this.USB_DataReceived;
                    USB.EPPROMDataReceived -= this.USB_EPPROMDataReceived;
                    USB.RawDataReceived -= this.USB_RawDataReceived;
                    USB.Detached -= this.USB_Detached;
                };

            BluetoothService.OnData += this.BluetoothService_onReceivingData;
            BluetoothService.OnDisconnect += this.BluetoothService_OnDisconnect;
            USB.DataReceived += this.USB_DataReceived;
            USB.EPPROMDataReceived += this.USB_EPPROMDataReceived;
            USB.RawDataReceived += this.USB_RawDataReceived;
            USB.Detached += this.USB_Detached;

            // Only instruments reported as connected are offered; Bluetooth entries carry their
            // address, the USB entry the fixed address USB plus its device object.
            List<Instrument> d = new List<Instrument>();

            foreach (Device dev in BluetoothService.CurrentDeviceList)
            {
                if (BluetoothService.IsConnect(dev))
                {
                    Instrument i = new Instrument();
                    i.FriendlyName = dev.FriendlyName;
                    i.Address = dev.BTHDevice.Address;
                    d.Add(i);
                }
            }

            if (USB.Device != null)
            {
                if (USB.IsConnect(USB.Device))
                {
                    Instrument i = new Instrument();
                    // The USB entry's display name comes from a query sent to the device.
                    i.FriendlyName = USB.RapidRequest(USB.Device);
                    i.Address = "USB";
                    i.Device = USB.Device;
                    d.Add(i);
                }
            }

            cbDevice.ItemsSource = d;
            // Attached before SelectedIndex is set below, so selecting the first entry at once
            // starts that device's file-list request.
            cbDevice.SelectionChanged += cbDevice_SelectionChanged;
            if (this.cbDevice.Items.Count > 0)
            {
                this.cbDevice.SelectedIndex = 0;
                this.cbCampaigns.SelectionChanged += this.cbCampaigns_SelectionChanged;
                // ShowDialog blocks the constructor until the dialog closes, so the caller gets
                // back a closed window.
                if (this.cbDevice.Items.Count > 0)
                    ShowDialog();
            }
            else
            {
                // With no connected instrument the dialog closes without being shown and the main
                // window's registration menu item is disabled.
                this.win.ConfigureRegistration.IsEnabled = false;
                Close();
            }
        }

        private void BluetoothService_OnDisconnect(Device device)
        {
            // Any Bluetooth disconnect closes the dialog, whichever device it concerns; if showing
            // the message fails, the error is logged and the close still happens.
            this.Dispatcher.Invoke(
                new Action(() =>
                {
                    try
                    {
                        MessageBox.Show(FindResource("NessunDispositivoConnesso").ToString());
                        this.Close();
                    }
                    catch (Exception ex)
                    {
                        Log.PendingError(ex);
                        this.Close();
                    }
                })
                );
        }


        /// <summary>
        /// Second and third steps of the USB chain begun in cbDevice_SelectionChanged: the first
        /// recording state is checked, then the second, and only when both report one of the two
        /// accepted values is the file list requested. Any other value tells the user that
        /// downloading is not possible during a recording and closes the dialog.
        /// </summary>
        private void USB_EPPROMDataReceived(USB.USBDevice device, USB.USBCommands command, USB.USBEPPROM epprom, string message)
        {
            try
            {
                this.Dispatcher.Invoke(
                    new Action(() =>
                    {
                        switch (command)
                        {
                            case USB.USBCommands.Cmd_Get_EPPROM:
                                switch (epprom)
                                {
                                    case USB.USBEPPROM.EPPROM_PRec_State:
                                        // Exceptions inside the delegate, such as Convert.ToInt32
                                        // on non-numeric text, propagate out of Dispatcher.Invoke
                                        // to the catch below, which logs and closes.
                                        if ((Convert.ToInt32(message).Equals(0) || Convert.ToInt32(message).Equals(48)))
                                        {
                                            USB.SendCommand(device, USB.USBCommands.Cmd_Get_EPPROM, USB.USBEPPROM.EPPROM_MRec_State);
                                        }
                                        else
                                        {
                                            MessageBox.Show(this.FindResource("ImpossibileScaricareInReg").ToString());
                                            Close();
                                        }
                                        break;
                                    case USB.USBEPPROM.EPPROM_MRec_State:
                                        if ((Convert.ToInt32(message).Equals(0) || Convert.ToInt32(message).Equals(48)))
                                        {
                                            USB.SendCommand(device, USB.USBCommands.Cmd_Get_FileList);
                                        }
                                        else
                                        {
                                            MessageBox.Show(this.FindResource("ImpossibileScaricareInReg").ToString());
                                            Close();
                                        }
                                        break;
                                }
                                break;
                        }
                    })
                    );
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
                this.Dispatcher.Invoke(new Action(() => this.Close()));
            }
        }
        /// <summary>
        /// Handles the USB file-list reply: the message is split on line feeds and the names pass
        /// through the same filter as the Bluetooth list.
        /// </summary>
        private void USB_DataReceived(USB.USBDevice device, USB.USBCommands command, string message)
        {
            try
            {
                this.Dispatcher.Invoke(
                    new Action(() =>
                    {
                        switch (command)
                        {
                            
                            case USB.USBCommands.Cmd_Get_FileList:
                                List<string> campaignsNames = message.Split('\n').ToList<string>();
                                this.CreateComboBoxList(campaignsNames);
                                break;
                        }
                    })
                    );
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
                this.Dispatcher.Invoke(new Action(() => this.Close()));
            }
        }

        /// <summary>
        /// The raw bytes of a requested file are handed to AddMeasurements as they are; other raw
        /// commands are ignored.
        /// </summary>
        private void USB_RawDataReceived(USB.USBDevice device, USB.USBCommands command, byte[] message)
        {
            try
            {
                this.Dispatcher.Invoke(
                    new Action(() =>
                    {
                        switch (command)
                        {
                            
                            case USB.USBCommands.Cmd_Get_File:
                                this.AddMeasurements(message);
                                break;
                        }
                    })
                    );
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
                this.Dispatcher.Invoke(new Action(() => this.Close()));
            }
        }

        /// <summary>
        /// Rebuilds the device list without the detached USB device; the copy loop runs from the
        /// last item, so the rebuilt list is in reverse order and index 0 then picks what was the
        /// last remaining entry.
        /// </summary>
        private void USB_Detached(USB.USBDevice device)
        {
            try
            {
                this.Dispatcher.Invoke(
                    new Action(() =>
                    {
                        List<Instrument> d = new List<Instrument>();
                        for (int i = this.cbDevice.Items.Count - 1; i >= 0; i--)
                        {
                            Instrument serial = (Instrument)this.cbDevice.Items[i];
                            d.Add(serial);
                        }
                        // Bluetooth entries have no Device set, so this filter keeps them and the
                        // USB entries other than the detached one.
                        d = d.Where(disp => disp.Device != device).ToList();
                        // The handler is detached while the source is swapped because replacing
                        // ItemsSource clears the selection, and the handler calls ToString on
                        // SelectedValue.
                        this.cbDevice.SelectionChanged -= cbDevice_SelectionChanged;
                        this.cbDevice.ItemsSource = d;
                        this.cbDevice.SelectionChanged += cbDevice_SelectionChanged;
                        // When the detached device was the only entry the dialog closes; otherwise
                        // selecting index 0 re-runs the file-list request for that entry.
                        if (this.cbDevice.Items.Count == 0)
                        {
                            System.Windows.MessageBox.Show(this.FindResource("NessunDispositivoConnesso").ToString());
                            this.win.ConfigureRegistration.IsEnabled = false;
                            this.Close();
                        }
                        else
                            this.cbDevice.SelectedIndex = 0;
                    })
                    );
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
                this.Dispatcher.Invoke(new Action(() => this.Close()));
            }
        }

        /// <summary>
        /// Starts the file-list request for the selected instrument. Values containing USB go the
        /// USB route, which first checks the recording state; others are matched by address against
        /// connected Bluetooth devices, and only the first match is asked.
        /// </summary>
        void cbDevice_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbDevice.SelectedValue.ToString().Contains("USB"))
            {
                Instrument inst = cbDevice.SelectedItem as Instrument;
                if (USB.IsConnect(inst.Device))
                {
                    USB.SendCommand(inst.Device, USB.USBCommands.Cmd_Get_EPPROM, USB.USBEPPROM.EPPROM_PRec_State);
                }
            }
            else
            {
                foreach (Device dev in BluetoothService.CurrentDeviceList)
                {
                    if (BluetoothService.IsConnect(dev))
                    {
                        if (dev.BTHDevice.Address.Equals(cbDevice.SelectedValue.ToString()))
                        {
                            BluetoothService.SendCommandFileList(dev);
                            break;
                        }
                    }
                }
            }
        }

        void cbCampaigns_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Merges the Aero theme when the OS major version is 6, then the string dictionary for the
        /// current language; unknown codes fall back to the same file as en. The constructor calls
        /// this before reading the title with FindResource, which needs these keys.
        /// </summary>
        private void SetLanguage()
        {
            ResourceDictionary dict = new ResourceDictionary();
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                if (Environment.OSVersion.Version.Major == 6)
                {
                    Uri resourceLocater = new Uri("PresentationFramework.Aero;V3.0.0.0;31bf3856ad364e35;component\\themes/aero.normalcolor.xaml", System.UriKind.Relative);
                    this.Resources.MergedDictionaries.Add(Application.LoadComponent(resourceLocater) as ResourceDictionary);
                }
            }
            switch (LanguageManager.GetLanguage())
            {
                case "en":
                    dict.Source = new Uri("..\\Resources\\inglese.xaml",UriKind.Relative);
                    break;
                case "fr":
                    dict.Source = new Uri("..\\Resources\\francese.xaml", UriKind.Relative);
                    break;
                case "it":
                    dict.Source = new Uri("..\\Resources\\italiano.xaml", UriKind.Relative);
                    break;
                case "de":
                    dict.Source = new Uri("..\\Resources\\tedesco.xaml", UriKind.Relative);
                    break;
                case "es":
                    dict.Source = new Uri("..\\Resources\\spagnolo.xaml", UriKind.Relative);
                    break;
                default:
                    dict.Source = new Uri("..\\Resources\\inglese.xaml", UriKind.Relative);
                    break;
            }

            this.Resources.MergedDictionaries.Add(dict);
        }

        /// <summary>
        /// Handles both Bluetooth replies, told apart by their end marker: one marker ends the file
        /// list, the other ends a file; messages with neither are ignored.
        /// </summary>
        public void BluetoothService_onReceivingData(Device d, string message)
        {
            this.Dispatcher.Invoke(
                new System.Action(() =>
                {
                        try
                        {
                            if (message.EndsWith("065060EOF"))
                            {
                                // Drops everything from the first occurrence of the marker text to
                                // the end.
                                message = message.Remove(message.IndexOf("065060EOF"));
                                List<string> campaignsNames = message.Split(new string[] { "065060" },StringSplitOptions.RemoveEmptyEntries).ToList<string>();
                                this.CreateComboBoxList(campaignsNames);
                            }
                            else if (message.EndsWith("065063EOF"))
                            {
                                message = message.Remove(message.IndexOf("065063EOF"));
                                // Each block holds one record as fixed-width three-digit decimal
                                // fields; the first field is skipped and the next six become
                                // bytes.
                                measBlock = message.Split(new string[]{"065062"}, StringSplitOptions.RemoveEmptyEntries).ToList<string>();
                                List<BinaryFile> file = new List<BinaryFile>();
                                for (int i = 0; i < measBlock.Count; i++)
                                {
                                    BinaryFile measurement = new BinaryFile();
                                    measurement.Data = new byte[6];

                                    string value = "";
                                    for (int j = 0; j < 6; j++)
                                    {
                                        // Field j starts at (j+1)*3, so at characters 3, 6, 9, 12,
                                        // 15 and 18, and a block needs at least 21 characters; a
                                        // shorter block or a value over 255 throws and ends in the
                                        // catch, which logs and closes.
                                        value = measBlock[i].Substring((j + 1) * 3, 3);
                                        measurement.Data[j] = Convert.ToByte(value);
                                    }
                                    file.Add(measurement);
                                }

                                // convert the list of BinaryFile into byte array
                                byte[] fileData = new byte[file.Count * 6];
                                // Flattens the records in order; e.g. three blocks give an 18-byte
                                // array with the first block's bytes at 0 to 5.
                                int count = 0;
                                foreach (BinaryFile meas in file)
                                {
                                    for (int j = 0; j < meas.Data.Length; j++)
                                    {
                                        fileData[count] = meas.Data[j];
                                        count = count + 1;
                                    }
                                }

                                this.AddMeasurements(fileData);
                              
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.PendingError(ex);
                            this.Close();
                        }
                    }));
        }
        
        /// <summary>
        /// Keeps names ending in .CO2 (case-sensitive) that are plain file names, sorts them, binds
        /// them and selects the first; when none pass, the list stays empty and nothing is
        /// selected.
        /// </summary>
        public void CreateComboBoxList(List<String> campaignsNames)
        {
            files = campaignsNames.Where(f => (f.EndsWith(".CO2") && IsPlainFileName(f)))
                         .OrderBy(f => f)
                         .ToList();
            cbCampaigns.ItemsSource = files;
            if (cbCampaigns.Items.Count > 0)
            {
                this.cbCampaigns.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// The names come from the instrument and are later joined to a local folder path, so any
        /// name with characters Path rejects in file names, such as the separator in ..\A.CO2, is
        /// refused.
        /// </summary>
        private static bool IsPlainFileName(string name)
        {
            return !String.IsNullOrEmpty(name)
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && name.Trim('.').Length > 0;
        }
      
       
        /// <summary>
        /// Writes the received bytes to the measurements folder under the name in tbFileName,
        /// replacing any existing file, then hands over to the parameterless overload for checks
        /// and follow-up. A write failure is logged and only re-enables the OK button.
        /// </summary>
        private void AddMeasurements(byte[] file)
        {
            try
            {
                BinaryWriter writer = new BinaryWriter(System.IO.File.Open(Configuration.PathMeasurements + "\\" + tbFileName.Text, FileMode.Create));
                for (int i = 0; i <file.Length; i++)
                {
                    writer.Write(file[i]);
                }
                writer.Close();
                this.AddMeasurements();
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
                this.btOk.IsEnabled = true;
            }
        }
        private void AddMeasurements()
        {
            // The check result steers the rest: Problem only warns, WrongFile warns and skips
            // every later step, any other result goes straight on.
            FileCO2.ChekResult r = FileCO2.CheckFile(Configuration.PathMeasurements + "\\" + tbFileName.Text, true);
            if (r == FileCO2.ChekResult.Problem)
            {
                MessageBox.Show(this.FindResource("ProblemiInRegistrazione").ToString());
            }
            else if (r == FileCO2.ChekResult.WrongFile)
            {
                MessageBox.Show(this.FindResource("FileNonCompatibile").ToString());
            }
            // Progress reaches 1 of 1 here even for a wrong file, since each run downloads one
            // file.
            this.pbDownload.Value = ++this.index;
            this.tbFileDownloaded.Text = this.index + " / " + 1;
            this.btOk.IsEnabled = true;
                if(!r.Equals(FileCO2.ChekResult.WrongFile))
                {
                    FileCO2.CampaignInfo campaign = FileCO2.GetCampaignInfo(Configuration.PathMeasurements + "\\" + tbFileName.Text);
                    // A start date of DateTime.MinValue or the Unix epoch counts as missing; the
                    // start date then comes from the file name, the stop date from the last
                    // measurement, and a footer is written back into the file. Files named from
                    // MREC keep their stored campaign name.
                    if (campaign.StartDate.Equals(DateTime.MinValue) || campaign.StartDate.Equals(new DateTime(1970,1,1)))
                    {
                        if(!tbFileName.Text.StartsWith("MREC"))
                             campaign.CampaignName = FileCO2.GetCampaignNameFromFileName(tbFileName.Text);
                        campaign.StartDate = FileCO2.GetStartDateFromFileName(tbFileName.Text);
                        List<Measurement> measurements = FileCO2.GetMeasurements(Configuration.PathMeasurements + "\\" + tbFileName.Text);
                        if (measurements.Count > 0)
                            campaign.StopDate = measurements[measurements.Count-1].Date;
                        FileCO2.CreateFooter(Configuration.PathMeasurements + "\\" + tbFileName.Text, campaign);
                    }

                    SaveFileDialog dlgSaveFile = new SaveFileDialog();
                    String pathDialogSaveFile = Xml.GetSavePath();
                    if (Directory.Exists(pathDialogSaveFile))
                    {
                        dlgSaveFile.InitialDirectory = Xml.GetSavePath();
                    }
                    dlgSaveFile.Filter = "Campaign File (*.CO2)|*.CO2";
                    dlgSaveFile.FileName = tbFileName.Text;

                    if ((bool)dlgSaveFile.ShowDialog())
                    {
                        // FileName minus SafeFileName leaves the folder with its trailing
                        // separator, e.g. C:\Data\X.CO2 gives C:\Data\; it is stored as the next
                        // start folder and compared with the measurements folder.
                        Xml.SetSavePath(dlgSaveFile.FileName.Replace(dlgSaveFile.SafeFileName, ""));
                        if (!(dlgSaveFile.FileName.Replace(dlgSaveFile.SafeFileName, "").Equals(Configuration.PathMeasurements + "\\")))
                        {
                            // File.Copy without overwrite fails when the target exists, so the
                            // target is deleted first; when the chosen folder is the measurements
                            // folder no copy is made.
                            System.IO.File.Delete(dlgSaveFile.FileName);
                            System.IO.File.Copy(Configuration.PathMeasurements + "\\" + tbFileName.Text, dlgSaveFile.FileName);
                        }
                    }

                    // Unless an EditReport is on display, the main window switches to charts of
                    // the downloaded file, keeping the tab index of a Charts view already shown.
                    if (this.win.Container.Children.Count == 0 || !(this.win.Container.Children[0].GetType() == typeof(RALNERIA.UserControls.File.EditReport)))
                    {
                        this.win.activeReportPath = Configuration.PathMeasurements + "\\" + tbFileName.Text;
                        this.win.CloseCamp.IsEnabled = this.win.MenuSave.IsEnabled = this.win.MenuIndex.IsEnabled = this.win.ExportData.IsEnabled = true;
                        int selectedItem = 0;
                        if (this.win.Container.Children.Count > 0)
                            if(this.win.Container.Children[0].GetType() == typeof(RALNERIA.UserControls.Visualization.Charts))
                                selectedItem = ((RALNERIA.UserControls.Visualization.Charts)this.win.Container.Children[0]).tcChartsTables.SelectedIndex;
                        this.win.Container.Children.Clear();
                        this.win.Container.Children.Add(new RALNERIA.UserControls.Visualization.Charts(this.win.activeReportPath, selectedItem));
                    }
                }
        }
        /// <summary>
        /// Holder for one six-byte record parsed from a Bluetooth file reply.
        /// </summary>
        public class BinaryFile
        {
            private byte[] data;
            public byte[] Data
            {
                get { return data; }
                set { data = value; }
            }
        }
        /// <summary>
        /// Resets progress to 0 of 1, takes the file name from the selected campaign and, if the
        /// chosen instrument is connected, swaps the chooser panel for the progress panel before
        /// sending the request; the file arrives later through the raw USB or Bluetooth handler.
        /// With no campaign selected, SelectedItem is null and the catch logs and closes.
        /// </summary>
        private void btDownload_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.index = 0;
                this.tbFileName.Text = this.cbCampaigns.SelectedItem.ToString();
                this.pbDownload.Minimum = 0;
                this.pbDownload.Maximum = 1;
                this.pbDownload.Value = this.index;
                this.tbFileDownloaded.Text = this.index + " / " + 1;
                if (cbDevice.SelectedValue.ToString().Contains("USB"))
                {
                    Instrument inst = cbDevice.SelectedItem as Instrument;
                    if (USB.IsConnect(inst.Device))
                    {
                        this.Chose.Visibility = System.Windows.Visibility.Hidden;
                        this.Download.Visibility = System.Windows.Visibility.Visible;
                        USB.SendCommand(inst.Device, USB.USBCommands.Cmd_Get_File, this.cbCampaigns.SelectedItem.ToString());
                    }
                }
                else
                {
                    foreach (Device dev in BluetoothService.CurrentDeviceList)
                    {
                        // Every connected device whose address matches receives the request; the
                        // loop does not stop at the first match.
                        if (dev.BTHDevice.Address.Equals(cbDevice.SelectedValue))
                        {
                            if (BluetoothService.IsConnect(dev))
                            {
                                this.Chose.Visibility = System.Windows.Visibility.Hidden;
                                this.Download.Visibility = System.Windows.Visibility.Visible;
                                BluetoothService.SendCommandFile(dev, this.cbCampaigns.SelectedItem.ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
                Close();
            }
        }

        private void btCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btOk_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

    }
}
