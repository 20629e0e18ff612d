/*
 * Code-behind for the main window: it picks the interface language, manages the Bluetooth service
 * over the window's lifetime and runs the menu commands. Opening a campaign stores its file path
 * in activeReportPath, and the save, export and print commands read from that path. Container
 * holds one active view at a time, such as Charts, EditReport or RealTime. Several handlers check
 * the type of Container.Children[0] before replacing or refusing it. Device commands go ahead only
 * when a Bluetooth or USB device is connected and RealTime is not shown. Most handlers log errors
 * through Log.PendingError, and some also close the windows this window owns.
 */
using System.Collections.Generic;
using System.IO;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Microsoft.Win32;
using OxyPlot;
using OfficeOpenXml;
using System.Drawing;
using OfficeOpenXml.Drawing.Chart;
using RALNERIA.App_Code.service;
using RALNERIA.UserControls.Controls;
using System.Drawing.Printing;
using RALNERIA.UserControls.File;
using RALNERIA.UserControls.Visualization;
using RALNERIA.User_Code;
using RALNERIA.Compact;

namespace RALNERIA
{
    /// <summary>
    /// MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public DeviceLine dl;

        /// <summary>
        /// Set by EditReport_Click and kept after that view leaves Container, so PrintPreview_Click
        /// and Print_Click check its buttons' IsVisible before forwarding clicks.
        /// </summary>
        public EditReport rr;
        public Report rpt;

        /// <summary>
        /// Path di salvataggio della campagna attiva
        /// </summary>
        public string activeReportPath = "";

        #region Init windows

        /// <summary>
        /// Constructor windows
        /// </summary>
        public MainWindow()
        {

            // Must run before SetLanguage, because SetLanguage sets IsChecked on the named
            // language menu items, and those fields are only filled in by InitializeComponent.
            InitializeComponent();

            // Starts with the stored language code; SetLanguage also saves the code back through
            // LanguageManager.Save.
            SetLanguage(LanguageManager.GetLanguage());
            // On close, each device in BluetoothService.CurrentDeviceList that is still connected
            // is disconnected, and only then is the service closed, so no connection is left open
            // once the service is down.
            this.Closed += (object sender, EventArgs e) =>
            {
                foreach (var device in BluetoothService.CurrentDeviceList)
                {
                    if (BluetoothService.IsConnect(device))
                    {
                        BluetoothService.Disconnect(device);
                    }
                }
                BluetoothService.CloseService();
            };
            // The service is started after the close handler is attached, and that handler runs
            // only when the window closes.
            BluetoothService.InitializeService();

        }

        /// <summary>
        /// Set language program
        /// </summary>
        /// <param name="ln">Sigla lingua (it,en,fr,de,es)</param>
        protected void SetLanguage(string ln)
        {
            ResourceDictionary dict = new ResourceDictionary();
            Uri ut;
            // The Aero theme dictionary is merged only on Win32NT with major version 6; other
            // systems keep the default theme. Each call to SetLanguage adds it again.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                if (Environment.OSVersion.Version.Major == 6)
                {
                    ut = new Uri("PresentationFramework.Aero;V3.0.0.0;31bf3856ad364e35;component\\themes/aero.normalcolor.xaml", UriKind.Relative);
                    this.Resources.MergedDictionaries.Add(Application.LoadComponent(ut) as ResourceDictionary);
                }
            }

            // All five items are cleared first so that exactly one ends up checked after the
            // switch, whichever branch runs.
            Italian.IsChecked = false;
            English.IsChecked = false;
            French.IsChecked = false;
            German.IsChecked = false;
            Spanish.IsChecked = false;

            // The code is saved exactly as passed, before the switch. For example, "pt" is stored
            // as is, while the window shows English through the default branch.
            LanguageManager.Save(ln);

            // Each known code maps to its own resource file, and that file supplies every string
            // read later through FindResource.
            switch (ln)
            {
                case "en":
                    English.IsChecked = true;
                    dict.Source = new Uri(@"..\Resources\inglese.xaml", UriKind.Relative);
                    break;
                case "fr":
                    French.IsChecked = true;
                    dict.Source = new Uri(@"..\Resources\francese.xaml", UriKind.Relative);
                    break;
                case "it":
                    Italian.IsChecked = true;
                    dict.Source = new Uri(@"..\Resources\italiano.xaml", UriKind.Relative);
                    break;
                case "de":
                    German.IsChecked = true;
                    dict.Source = new Uri(@"..\Resources\tedesco.xaml", UriKind.Relative);
                    break;
                case "es":
                    Spanish.IsChecked = true;
                    dict.Source = new Uri(@"..\Resources\spagnolo.xaml", UriKind.Relative);
                    break;
                // Any unknown code lands here, and so does null, since a C# switch on a null
                // string falls to default.
                default:
                    English.IsChecked = true;
                    dict.Source = new Uri(@"..\Resources\inglese.xaml", UriKind.Relative);
                    break;
            }

            // Merged dictionaries pile up across calls. WPF resolves a key from the last merged
            // dictionary that defines it, so the dictionary added here wins over earlier ones.
            this.Resources.MergedDictionaries.Add(dict);

        }

        /// <summary>
        /// Change language program
        /// </summary>
        protected void ChoseLanguage(Object sender, EventArgs e)
        {
            // The cast assumes a MenuItem sender; any other sender throws InvalidCastException.
            MenuItem myMenuItem = (MenuItem)sender;
            // The handler dispatches on the item's x:Name, so an item with any other name changes
            // nothing.
            switch (myMenuItem.Name)
            {
                #region Italian
                case "Italian":
                    SetLanguage("it");

                    break;
                #endregion
                #region English
                case "English":
                    SetLanguage("en");
                    break;
                #endregion
                #region French
                case "French":
                    SetLanguage("fr");
                    break;
                #endregion
                #region German
                case "German":
                    SetLanguage("de");
                    break;
                #endregion
                #region Spanish
                case "Spanish":
                    SetLanguage("es");
                    break;
                    #endregion
            }
        }

        /// <summary>
        /// Load main screen
        /// </summary>
        protected void MainScreen(object sender, RoutedEventArgs e)
        {
            // Removes the current view. Other handlers treat an empty Container as "no view
            // shown", which lets device tools and Charts open.
            Container.Children.Clear();
        }

        #endregion

        #region Apri/Chiudi

        /// <summary>
        /// Open report file eco2
        /// </summary>
        protected void OpenCampaign_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                //Abilitazione visualizzazione lingua
                miLanguages.IsEnabled = true;
                // Only .CO2 files are offered. The dialog starts in the remembered save folder
                // when that folder still exists.
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Filter = "Campaign File (*.CO2)|*.CO2";
                if (Directory.Exists(Xml.GetSavePath()))
                    openFileDialog.InitialDirectory = Xml.GetSavePath();
                if (openFileDialog.ShowDialog().Value == true)
                {
                    // Any check result other than WrongFile is accepted. A rejected file leaves
                    // the open campaign as it is.
                    if (FileCO2.CheckFile(openFileDialog.FileName, true) != FileCO2.ChekResult.WrongFile)
                    {
                        // From here on, every export, save and print reads from this path.
                        activeReportPath = openFileDialog.FileName;
                        // Removing the file name gives the folder to remember. For example,
                        // "C:\Data\camp.CO2" with SafeFileName "camp.CO2" becomes "C:\Data\".
                        Xml.SetSavePath(openFileDialog.FileName.Replace(openFileDialog.SafeFileName, ""));

                        // These menu items need an open campaign; CloseCampaign_Click turns them
                        // off again.
                        CloseCamp.IsEnabled = MenuSave.IsEnabled = MenuIndex.IsEnabled= ExportData.IsEnabled = true;
                        // When EditReport is the current view, it stays and no chart view is
                        // opened. Otherwise the current view is replaced by Charts for the new
                        // file.
                        if (Container.Children.Count == 0 || Container.Children[0].GetType() != typeof(UserControls.File.EditReport))
                        {
                            int tabIndex = 0;
                            // When charts are already shown, the selected tab of tcChartsTables
                            // carries over. For example, if tab 2 was selected, the new Charts
                            // opens on tab 2.
                            if (Container.Children.Count > 0 && Container.Children[0].GetType() == typeof(UserControls.Visualization.Charts))
                                tabIndex = ((Charts)Container.Children[0]).tcChartsTables.SelectedIndex;
                            Container.Children.Clear();
                            Container.Children.Add(new UserControls.Visualization.Charts(activeReportPath, tabIndex));
                        }
                    }
                    else
                    {
                        // The rejection text comes from the current language dictionary.
                        MessageBox.Show(FindResource("FileNonCompatibile").ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors go to the log and show no message here.
                Log.PendingError(ex);
            }
        }

        /// <summary>
        /// Close campaign file eco2
        /// </summary>
        protected void CloseCampaign_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                miLanguages.IsEnabled = true;
                // Does nothing when no campaign is open, so the menu state is left alone.
                if (!string.IsNullOrEmpty(activeReportPath))
                {
                    activeReportPath = "";
                    CloseCamp.IsEnabled = MenuSave.IsEnabled = MenuIndex.IsEnabled = ExportData.IsEnabled = false;
                    // Only a Charts view is removed; EditReport or RealTime stay on screen.
                    if (Container.Children.Count > 0 && Container.Children[0].GetType() == typeof(UserControls.Visualization.Charts))
                        Container.Children.Clear();
                }
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
            }
        }

        /// <summary>
        /// Save report file eco2
        /// </summary>
        protected void SaveCampaign_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                miLanguages.IsEnabled = true;
                // Saving copies the active file to a new place. activeReportPath keeps pointing at
                // the file that was opened.
                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.Filter = "Campaign File (*.CO2)|*.CO2";
                if (Directory.Exists(Xml.GetSavePath()))
                    saveFileDialog.InitialDirectory = Xml.GetSavePath();
                if (saveFileDialog.ShowDialog(this).Value == true)
                {
                    // The folder is remembered before the same-file check, so even a save that
                    // returns early updates it.
                    Xml.SetSavePath(saveFileDialog.FileName.Replace(saveFileDialog.SafeFileName, ""));
                    // Saving onto the open file itself leaves it as it is.
                    if (string.Equals(System.IO.Path.GetFullPath(saveFileDialog.FileName), System.IO.Path.GetFullPath(activeReportPath), StringComparison.OrdinalIgnoreCase))
                        return;
                    // The existing target is deleted first because File.Copy without the overwrite
                    // flag throws when the target exists.
                    if (File.Exists(saveFileDialog.FileName))
                        File.Delete(saveFileDialog.FileName);
                    File.Copy(activeReportPath, saveFileDialog.FileName);
                }

            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
            }

        }

        #endregion

        #region Export

        /// <summary>
        /// Export chart of report in png
        /// </summary>
        protected void ExportChart_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                miLanguages.IsEnabled = true;
                // The chart is built at a fixed size of 1000 by 500. Its three plots are bound to
                // the same list of measurements read from the campaign file.
                Chart chart = new Chart(1000, 500, false);
                List<Measurement> measurements = FileCO2.GetMeasurements(activeReportPath);
                // The plots are added next to whatever Container already holds, because Container
                // is not cleared first.
                Container.Children.Add(chart.plotCO2);
                ((ItemsControl)(chart.plotCO2.Series[0])).ItemsSource = measurements;
                Container.Children.Add(chart.plotHMD);
                ((ItemsControl)(chart.plotHMD.Series[0])).ItemsSource = measurements;
                Container.Children.Add(chart.plotTMP);
                ((ItemsControl)(chart.plotTMP.Series[0])).ItemsSource = measurements;
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
            }
        }

        /// <summary>
        /// Export report file eco2 in excel
        /// </summary>
        protected void ExportExcel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                miLanguages.IsEnabled = true;
                // The dialog starts in the remembered export folder, a setting kept apart from the
                // campaign save folder.
                SaveFileDialog saveFileDialog = new SaveFileDialog();
                if (Directory.Exists(Xml.GetExportationPath()))
                    saveFileDialog.InitialDirectory = Xml.GetExportationPath();
                saveFileDialog.Filter = "Excel file (*.xlsx)|*.xlsx";
                if (saveFileDialog.ShowDialog(this).Value == true)
                {
                    // Every time, the export folder is stored the same way as the save folder: the
                    // file name is removed from the chosen path.
                    Xml.SetExportationPath(saveFileDialog.FileName.Replace(saveFileDialog.SafeFileName, ""));
                    // Opening ExcelPackage on an existing file loads its workbook, so other sheets
                    // are kept and only "Meas" is rebuilt.
                    using (var p = new ExcelPackage(new FileInfo(saveFileDialog.FileName)))
                    {
                        FileCO2.CampaignInfo ci = FileCO2.GetCampaignInfo(activeReportPath);
                        List<Measurement> Measurements = FileCO2.GetMeasurements(activeReportPath);
                        // An earlier "Meas" sheet is deleted first, because Add throws when a
                        // sheet with that name exists.
                        if (p.Workbook.Worksheets["Meas"] != null)
                            p.Workbook.Worksheets.Delete("Meas");
                        var ws = p.Workbook.Worksheets.Add("Meas");
                        // Rows 1 to 6 hold label and value pairs, with labels in the current
                        // language. Row 7 stays empty, and row 8 is the table header.
                        ws.Cells["A1"].Value = FindResource("NomeCampagna").ToString();
                        ws.Cells["B1"].Value = ci.CampaignName;
                        ws.Cells["A2"].Value = FindResource("Operatore").ToString();
                        ws.Cells["B2"].Value = ci.Operator;
                        ws.Cells["A3"].Value = FindResource("Luogo").ToString();
                        ws.Cells["B3"].Value = ci.Place;
                        ws.Cells["A4"].Value = FindResource("Commenti").ToString() + ":";
                        ws.Cells["B4"].Value = ci.Comment;
                        ws.Cells["A5"].Value = FindResource("DataInizio").ToString();
                        // Dates use a fixed yyyy/MM/dd HH:mm:ss format whatever the language, and
                        // the same format is used in the CSV and TXT exports.
                        ws.Cells["B5"].Value = ci.StartDate.ToString("yyyy/MM/dd HH:mm:ss");
                        ws.Cells["A6"].Value = FindResource("DataFine").ToString();
                        ws.Cells["B6"].Value = ci.StopDate.ToString("yyyy/MM/dd HH:mm:ss");
                        ws.Cells["A8"].Value = FindResource("DataOra").ToString();
                        ws.Cells["B8"].Value = "CO2 (ppm)";
                        // The temperature unit comes from the first measurement. With no
                        // measurements, the header reads "°C/°F".
                        ws.Cells["C8"].Value = FindResource("Temperatura").ToString() + " (°" + ((Measurements.Count > 0) ? Measurements[0].Unit : "C/°F") + ")";
                        ws.Cells["D8"].Value = FindResource("HR").ToString();
                        ws.Cells["A8:D8"].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                        ws.Cells["A8:D8"].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                        ws.Cells["A8:D8"].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.Gray);

                        // The counter is 1-based and each row number is indRows + 8, so the first
                        // measurement lands in row 9, just under header row 8.
                        int indRows = 1;

                        // The border range runs from the header to the last data row. For example,
                        // 3 measurements give A8:D11; an empty list gives A8:D8.
                        var border = ws.Cells[$"A8:D{Measurements.Count + 8}"].Style.Border;

                        border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                        border.Left.Color.SetColor(System.Drawing.Color.Black);

                        border.Top.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                        border.Top.Color.SetColor(System.Drawing.Color.Black);

                        border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                        border.Right.Color.SetColor(System.Drawing.Color.Black);

                        border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                        border.Bottom.Color.SetColor(System.Drawing.Color.Black);

                        foreach (Measurement m in Measurements)
                        {
                            ws.Cells["A" + (indRows + 8)].Value = m.Date.ToString("yyyy/MM/dd HH:mm:ss");
                            ws.Cells["A" + (indRows + 8)].Style.Border = border;
                            ws.Cells["B" + (indRows + 8)].Value = m.CO2;
                            ws.Cells["C" + (indRows + 8)].Value = m.Temperature;
                            ws.Cells["D" + (indRows + 8)].Value = m.Humidity;
                            ws.Cells["A" + (indRows + 8) + ":D" + (indRows + 8)].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;

                            // Odd counter values, which fall on rows 9, 11, 13 and so on, get a
                            // light gray fill, so data rows alternate in shade.
                            if (indRows % 2 != 0)
                            {
                                ws.Cells["A" + (indRows + 8) + ":D" + (indRows + 8)].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                                ws.Cells["A" + (indRows + 8) + ":D" + (indRows + 8)].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightGray);
                            }
                            indRows++;
                        }

                        // AutoFit runs after all cells are filled, so the column widths match the
                        // longest value.
                        ws.Column(1).AutoFit();
                        ws.Column(2).AutoFit();
                        ws.Column(3).AutoFit();
                        ws.Column(4).AutoFit();

                        // Writes the workbook to the chosen file; the completion message is shown
                        // only if no exception came first.
                        p.SaveAs(new FileInfo(saveFileDialog.FileName));
                        MessageBox.Show(FindResource("EsportazioneCompletata").ToString());
                    }
                }

            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
            }
        }

        /// <summary>
        /// Export report file eco2 in csv
        /// </summary>
        protected void ExportCsv_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                miLanguages.IsEnabled = true;
                SaveFileDialog saveFileDialog = new SaveFileDialog();
                if (Directory.Exists(Xml.GetExportationPath()))
                    saveFileDialog.InitialDirectory = Xml.GetExportationPath();
                saveFileDialog.Filter = "CSV file (*.csv)|*.csv";
                if (saveFileDialog.ShowDialog(this).Value == true)
                {
                    Xml.SetExportationPath(saveFileDialog.FileName.Replace(saveFileDialog.SafeFileName, ""));
                    // The false argument overwrites any existing file instead of appending.
                    var csv = new StreamWriter(saveFileDialog.FileName, false);
                    // Measurements are read again from the campaign file on every export.
                    List<Measurement> Measurements = FileCO2.GetMeasurements(activeReportPath);
                    foreach (Measurement m in Measurements)
                    {
                        // One semicolon-separated line per measurement, with no header row. The
                        // numbers come from plain string concatenation, so they follow the current
                        // culture's number format.
                        csv.WriteLine((m.Date.ToString("yyyy/MM/dd HH:mm:ss")) + ";" + m.CO2 + ";" + m.Temperature + ";" + m.Humidity);
                    }
                    // Closing the writer flushes the buffered lines to disk; the message below is
                    // shown only after that.
                    csv.Close();

                    MessageBox.Show(FindResource("EsportazioneCompletata").ToString());
                }
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
            }
        }

        /// <summary>
        /// Export report file eco2 in txt
        /// </summary>
        protected void ExportTxt_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                miLanguages.IsEnabled = true;
                // Same flow as the CSV export, with a campaign header block and a unit row written
                // before the data.
                var saveFileDialog = new SaveFileDialog();
                if (Directory.Exists(Xml.GetExportationPath()))
                    saveFileDialog.InitialDirectory = Xml.GetExportationPath();
                saveFileDialog.Filter = "TXT file (*.txt)|*.txt";
                if (saveFileDialog.ShowDialog(this).Value == true)
                {
                    Xml.SetExportationPath(saveFileDialog.FileName.Replace(saveFileDialog.SafeFileName, ""));
                    // Overwrites any existing file, like the CSV export.
                    var txt = new StreamWriter(saveFileDialog.FileName, false);
                    FileCO2.CampaignInfo ci = FileCO2.GetCampaignInfo(activeReportPath);
                    List<Measurement> Measurements = FileCO2.GetMeasurements(activeReportPath);
                    // Labels come from the current language dictionary, each followed by a space
                    // and the campaign value.
                    txt.WriteLine(FindResource("NomeCampagna").ToString() + " " + ci.CampaignName);
                    txt.WriteLine(FindResource("Operatore").ToString() + " " + ci.Operator);
                    txt.WriteLine(FindResource("Luogo").ToString() + " " + ci.Place);
                    txt.WriteLine(FindResource("Commenti").ToString() + ": " + ci.Comment);
                    txt.WriteLine(FindResource("DataInizio").ToString() + " " + ci.StartDate.ToString("yyyy/MM/dd HH:mm:ss"));
                    txt.WriteLine(FindResource("DataFine").ToString() + " " + ci.StopDate.ToString("yyyy/MM/dd HH:mm:ss"));
                    // An empty line separates the header block from the table.
                    txt.WriteLine("");
                    // The column header row uses the same semicolon layout as the data lines below
                    // it.
                    txt.WriteLine(FindResource("DataOra").ToString() + ";CO2;" + FindResource("Temperatura").ToString() + ";" + FindResource("HR").ToString());
                    // The unit row matches the column order. Temperature takes the first
                    // measurement's unit, or "°C/°F" when there are none.
                    txt.WriteLine(FindResource("UnitaMisura").ToString() + ";ppm;°" + ((Measurements.Count > 0) ? Measurements[0].Unit : "C/°F") + ";%");
                    foreach (Measurement m in Measurements)
                    {
                        // Each measurement line has the same layout as in the CSV export.
                        txt.WriteLine((m.Date.ToString("yyyy/MM/dd HH:mm:ss")) + ";" + m.CO2 + ";" + m.Temperature + ";" + m.Humidity);
                    }
                    txt.Close();

                    MessageBox.Show(FindResource("EsportazioneCompletata").ToString());
                }
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
            }
        }

        #endregion

        #region Rapporto

        /// <summary>
        /// Edit report
        /// </summary>
        protected void EditReport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                miLanguages.IsEnabled = true;
                // The report editor always replaces the current view, including Charts and
                // RealTime.
                Container.Children.Clear();
                // The editor receives Container, and rr keeps the new instance for the preview and
                // print menu commands.
                rr = new EditReport(Container);
                Container.Children.Add(rr);
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
            }
        }

        /// <summary>
        /// Preview report
        /// </summary>
        protected void PrintPreview_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                miLanguages.IsEnabled = true;
                // The click is forwarded only while the editor's preview button is visible,
                // meaning the editor is on screen; otherwise nothing happens.
                if (rr != null && rr.PrintPreview.IsVisible)
                    rr.PrintPreview.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
            }
        }

        /// <summary>
        /// Print report
        /// </summary>
        protected void Print_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                miLanguages.IsEnabled = true;
                // This forwards to the report editor's print button when it is visible; the check
                // below handles a chart view on its own.
                if (rr != null && rr.btPrint.IsVisible)
                    rr.btPrint.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                // When Charts is the current view, its chart is printed as an image.
                if (Container.Children.Count > 0 && Container.Children[0].GetType() == typeof(UserControls.Visualization.Charts))
                {
                    Charts c = ((Charts)Container.Children[0]);
                    // The chart is saved to a temporary PNG, and the print handler reads it back
                    // from the same path.
                    c.chart.SaveBitmap(Configuration.PathTemporaryFile + "chart_tmp.png");

                    PrintDocument pd = new PrintDocument();
                    // With OriginAtMargins set, drawing at (0, 0) starts at the top-left page
                    // margin, not at the paper edge.
                    pd.OriginAtMargins = true;
                    pd.DefaultPageSettings.Landscape = true;
                    // The handler draws one image and never sets HasMorePages, so the job is
                    // always one landscape page.
                    pd.PrintPage += new PrintPageEventHandler((object obj, PrintPageEventArgs ev) =>
                    {
                        // The using block releases the image. Image.FromFile holds the file open
                        // until disposal, and a later print overwrites the same file.
                        using (System.Drawing.Image chartImage = System.Drawing.Image.FromFile(Configuration.PathTemporaryFile + "chart_tmp.png"))
                        {
                            ev.Graphics.DrawImage(chartImage, 0, 0);
                        }
                    });

                    // A Windows Forms print dialog picks the printer; Print runs only when the
                    // user presses OK.
                    if (new System.Windows.Forms.PrintDialog { Document = pd }.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        pd.Print();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
            }
        }

        #endregion

        #region Tools

        /// <summary>
        /// Exit application
        /// </summary>
        protected void Exit_Click(object sender, EventArgs e)
        {
            // Shuts down the whole application, not only this window.
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// Manage connection with devices: select, close and view information device
        /// </summary>
        protected void ConnectionDisconnection_Click(object sender, RoutedEventArgs e)
        {
            UserControls.Tools.ConnectionDisconnection connDisc = null;
            try
            {
                miLanguages.IsEnabled = true;
                
                // This window is passed to the tool as its owner; the catch below closes owned
                // windows by that link.
                connDisc = new UserControls.Tools.ConnectionDisconnection(this);
            }
            catch (Exception ex)
            {
                // On failure, every window owned by this one is closed. Errors from closing them
                // are ignored so that the first exception still gets logged.
                try
                {
                    foreach (Window win in this.OwnedWindows)
                    {
                        win.Close();
                    }
                }
                catch { }
                Log.PendingError(ex);
            }
        }

        /// <summary>
        /// Set up device
        /// </summary>
        protected void ConfigureRegistration_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Device tools are refused while RealTime is the current view; the user is asked
                // to leave real-time mode first.
                if (Container.Children.Count == 0 || (Container.Children.Count > 0 && Container.Children[0].GetType() != typeof(UserControls.Tools.RealTime)))
                {
                    App_Code.model.ApplicationState a = App_Code.model.ApplicationState.GetInstance();
                    Boolean conn = false;
                    // The connection check is true if any Bluetooth device in the list is
                    // connected; the loop visits all of them.
                    foreach (Device dev in BluetoothService.CurrentDeviceList)
                    {
                        if (BluetoothService.IsConnect(dev) == true)
                            conn = true;
                    }

                    // A connected USB device also counts, and USB.Device is checked for null
                    // before IsConnect.
                    if (USB.Device != null && USB.IsConnect(USB.Device))
                    {
                        conn = true;
                    }


                    if (conn == true)
                    {
                        miLanguages.IsEnabled = true;
                        new UserControls.Tools.ConfigureRegistration(this);
                    }
                    else
                    {
                        // With no device connected, this menu item is disabled and a message is
                        // shown.
                        ConfigureRegistration.IsEnabled = false;
                        MessageBox.Show(FindResource("NessunDispositivoConnesso").ToString());
                    }
                }
                else
                {
                    MessageBox.Show(FindResource("UscireModalitaTempoReale").ToString());
                }
            }
            catch (Exception ex)
            {
                try
                {
                    foreach (Window win in this.OwnedWindows)
                    {
                        win.Close();
                    }
                }
                catch { }
                Log.PendingError(ex);
            }
        }

        /// <summary>
        /// Download data from sensor
        /// </summary>
        protected void DownloadData_Click(object sender, RoutedEventArgs e)
        {
            UserControls.Tools.DownloadData download = null;
            try
            {
                // Same guard as ConfigureRegistration_Click: the command is refused while RealTime
                // is shown.
                if (Container.Children.Count == 0 || (Container.Children.Count > 0 && Container.Children[0].GetType() != typeof(UserControls.Tools.RealTime)))
                {
                    App_Code.model.ApplicationState a = App_Code.model.ApplicationState.GetInstance();
                    Boolean conn = false;
                    // Same connection test, over all Bluetooth devices and the USB device.
                    foreach (Device dev in BluetoothService.CurrentDeviceList)
                    {
                        if (BluetoothService.IsConnect(dev) == true)
                            conn = true;
                    }

                    if (USB.Device != null && USB.IsConnect(USB.Device))
                    {
                        conn = true;
                    }

                    if (conn == true)
                    {
                        miLanguages.IsEnabled = true;
                        // The download tool is opened with this window as its owner.
                        download = new UserControls.Tools.DownloadData(this);
                    }
                    else
                    {
                        ConfigureRegistration.IsEnabled = false;
                        MessageBox.Show(FindResource("NessunDispositivoConnesso").ToString());
                    }

                }
                else
                {
                    // Shown when RealTime is the current view.
                    MessageBox.Show(FindResource("UscireModalitaTempoReale").ToString());
                }
            }
            catch (Exception ex)
            {
                // As in the other tool commands, owned windows are closed before the error is
                // logged.
                try
                {
                    foreach (Window win in this.OwnedWindows)
                    {
                        win.Close();
                    }
                }
                catch { }

                Log.PendingError(ex);
            }
        }

        /// <summary>
        /// Show data from sensor in real time
        /// </summary>
        protected void RealTime_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                App_Code.model.ApplicationState a = App_Code.model.ApplicationState.GetInstance();
                Boolean conn = false;
                // RealTime has no guard against itself; choosing it again replaces the running
                // RealTime view with a new one.
                foreach (Device dev in BluetoothService.CurrentDeviceList)
                {
                    if (BluetoothService.IsConnect(dev) == true)
                        conn = true;
                }

                if (USB.Device != null && USB.IsConnect(USB.Device))
                {
                    conn = true;
                }

                if (conn == true)
                {
                    // Language switching is disabled while real-time data is shown. Each other
                    // menu command enables it again.
                    miLanguages.IsEnabled = false;
                    // The current view, whether Charts, editor or another, is removed before
                    // RealTime is added.
                    Container.Children.Clear();
                    Container.Children.Add(new UserControls.Tools.RealTime());
                }
                else
                {
                    ConfigureRegistration.IsEnabled = false;
                    MessageBox.Show(FindResource("NessunDispositivoConnesso").ToString());
                }
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
            }
        }

        /// <summary>
        /// Delete data stored in sensor memory
        /// </summary>
        protected void DeleteMemory_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Deleting sensor memory follows the same guards: no RealTime view, and at least
                // one connected device.
                if (Container.Children.Count == 0 || (Container.Children.Count > 0 && Container.Children[0].GetType() != typeof(UserControls.Tools.RealTime)))
                {
                    App_Code.model.ApplicationState a = App_Code.model.ApplicationState.GetInstance();
                    Boolean conn = false;
                    foreach (Device dev in BluetoothService.CurrentDeviceList)
                    {
                        if (BluetoothService.IsConnect(dev) == true)
                            conn = true;
                    }

                    if (USB.Device != null && USB.IsConnect(USB.Device))
                    {
                        conn = true;
                    }

                    if (conn == true)
                    {
                        miLanguages.IsEnabled = true;
                        // The delete tool is created without an owner window.
                        new UserControls.Tools.DeleteMemory();
                    }
                    else
                    {
                        ConfigureRegistration.IsEnabled = false;
                        MessageBox.Show(FindResource("NessunDispositivoConnesso").ToString());
                    }
                }
                else
                {
                    MessageBox.Show(FindResource("UscireModalitaTempoReale").ToString());
                }
            }
            catch (Exception ex)
            {
                try
                {
                    foreach (Window win in this.OwnedWindows)
                    {
                        win.Close();
                    }
                }
                catch { }
                Log.PendingError(ex);
            }
        }

        /// <summary>
        /// Eco mode sensor
        /// </summary>
        protected void EcoMode_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Unlike the other device commands, language switching is enabled here before the
                // guards run, so it is on even when the command is refused.
                miLanguages.IsEnabled = true;
                if (Container.Children.Count == 0 || (Container.Children.Count > 0 && Container.Children[0].GetType() != typeof(UserControls.Tools.RealTime)))
                {
                    App_Code.model.ApplicationState a = App_Code.model.ApplicationState.GetInstance();
                    Boolean conn = false;
                    foreach (Device dev in BluetoothService.CurrentDeviceList)
                    {
                        if (BluetoothService.IsConnect(dev) == true)
                            conn = true;
                    }

                    if (USB.Device != null && USB.IsConnect(USB.Device))
                    {
                        conn = true;
                    }

                    // The eco mode tool opens only after the same connection test.
                    if (conn == true)
                        new UserControls.Tools.EcoMode();
                    else
                    {
                        ConfigureRegistration.IsEnabled = false;
                        MessageBox.Show(FindResource("NessunDispositivoConnesso").ToString());
                    }
                }
                else
                {
                    MessageBox.Show(FindResource("UscireModalitaTempoReale").ToString());
                }
            }
            catch (Exception ex)
            {
                try
                {
                    foreach (Window win in this.OwnedWindows)
                    {
                        win.Close();
                    }
                }
                catch { }
                Log.PendingError(ex);
            }
        }

        /// <summary>
        /// Calculate index beetween log file
        /// </summary>
        protected void CalculateIndex(object sender, RoutedEventArgs e)
        {
            try
            {
                miLanguages.IsEnabled = true;
                // Index calculation needs no open campaign or connected device.
                new UserControls.Visualization.WindowIndexConfinement();
            }
            catch (Exception ex)
            {
                try
                {
                    foreach (Window win in this.OwnedWindows)
                    {
                        win.Close();
                    }
                }
                catch { }
                Log.PendingError(ex);
            }
        }

        /// <summary>
        /// Open dialog setting parameters
        /// </summary>
        protected void Settings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                miLanguages.IsEnabled = true;
                // The settings window opens with no campaign or device check.
                new UserControls.Utilities.WindowSettings();
            }
            catch (Exception ex)
            {
                try
                {
                    foreach (Window win in this.OwnedWindows)
                    {
                        win.Close();
                    }
                }
                catch { }
                Log.PendingError(ex);
            }
        }

        #endregion

        #region Help

        /// <summary>
        /// Open dialog RALNERIA
        /// </summary>
        protected void About(Object sendere, RoutedEventArgs e)
        {
            miLanguages.IsEnabled = true;
            // The dialog receives this window as its owner.
            new UserControls.About.About(this);
        }

        private void Help_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                miLanguages.IsEnabled = true;
                // The help window opens maximized, centered and resizable, and stays out of the
                // taskbar.
                Window help = new Window
                {
                    ShowInTaskbar = false,
                    ShowActivated = true,
                    Title = "Help",
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    WindowStyle = WindowStyle.SingleBorderWindow,
                    ResizeMode = ResizeMode.CanResize,
                    WindowState = WindowState.Maximized,
                };

                // The remover is attached to SourceInitialized, which WPF raises once the native
                // window handle exists.
                IconRemover remover = new IconRemover(true, true, false, false, false);
                help.SourceInitialized += remover.OnSourceInitialized;
                // On close, the WebBrowser content is disposed to release the browser control.
                help.Closed += (object s, EventArgs ev) =>
                {
                    ((System.Windows.Controls.WebBrowser)((Window)s).Content).Dispose();
                    ((Window)s).Close();
                };
                // Owned by the application's main window, so the help window stays in front of it.
                help.Owner = Application.Current.MainWindow;

                // The help file name is the language code plus ".pdf". For example, "it" gives
                // PathHelp followed by "it.pdf".
                Uri uri = new Uri(Configuration.PathHelp + LanguageManager.GetLanguage() + ".pdf");
                // The PDF is shown inside a WebBrowser control.
                help.Content = new System.Windows.Controls.WebBrowser() { Source = uri };

                // ShowDialog blocks this handler until the help window is closed.
                help.ShowDialog();
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
            }
        }

        #endregion



    }
}
