/*
 * Computes a confinement index from the CO2 measurements of the active report, over the whole
 * campaign or over user-defined periods, and saves those periods back into the report. The
 * constructor reads the campaign info, fills the start and end text, and rebuilds one row per
 * stored period by raising the add-period click. It then shows the window with ShowDialog, so
 * construction returns only after the window closes. Each row is built in code as nested panels
 * with a From side and a To side, and the handlers reach their controls through Parent links and
 * child positions, so they must change together with that layout. Calendar and slider handlers
 * keep each row's From before its To and inside the campaign days, while a 100 ms timer recomputes
 * the index shown in tbTotalIndex. The index maps 1 + aD + 3·aS, built from the fractions of
 * readings in 1000–1700 and above 1700, onto a 0–5 scale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RALNERIA.UserControls.Controls;
using RALNERIA.User_Code;

namespace RALNERIA.UserControls.Visualization
{
    /// <summary>
    /// Logica di interazione per WindowIndexConfinement.xaml
    /// </summary>
    public partial class WindowIndexConfinement : Window
    {
        /// <summary>
        /// The application's main window, read once at construction; its activeReportPath names the
        /// report that every load, measurement query and save in this window uses.
        /// </summary>
        MainWindow win = Application.Current.MainWindow as MainWindow;
        /// <summary>
        /// Drives timer_Tick every 100 ms while the window is open; OpenWindow starts it and the
        /// Closed handler stops it.
        /// </summary>
        DispatcherTimer timer = new DispatcherTimer();
        /// <summary>
        /// Campaign info loaded in the constructor: its start and stop dates bound the whole
        /// window, and Save_Click replaces its Periods before writing it back.
        /// </summary>
        FileCO2.CampaignInfo rpt = null;
        /// <summary>
        /// These two calendars are not placed in the visual tree; they only hold the campaign's
        /// first and last day, date part only, which SetPeriod and FixSliders compare against the
        /// period calendars.
        /// </summary>
        Calendar CalendarStart = new Calendar();
        Calendar CalendarEnd = new Calendar();

        public WindowIndexConfinement()
        {
            InitializeComponent();
            // SetLanguage must run first, because GeneratePeriods builds rows through
            // btAddPeriod_Click, which looks up the localized label and button text with
            // FindResource.
            SetLanguage();
            rpt = FileCO2.GetCampaignInfo(win.activeReportPath);
            // The texts keep the full time of day; FixSliders parses them back to get the start
            // and end hour and minute.
            DateStart.Text = rpt.StartDate.ToString("yyyy/MM/dd HH:mm:ss");
            DateEnd.Text = rpt.StopDate.ToString("yyyy/MM/dd HH:mm:ss");
            // Only the date part is stored, so FixSliders can compare whole days with the period
            // calendars' selected dates.
            CalendarStart.SelectedDate = rpt.StartDate.Date;
            CalendarEnd.SelectedDate = rpt.StopDate.Date;
            GeneratePeriods();
            // OpenWindow ends in ShowDialog, so the constructor does not return until the window
            // is closed; any setup must come before this call.
            OpenWindow();
        }

        #region Events

        // Timer calcolo indice 
        void timer_Tick(object sender, EventArgs e)
        {
            // Rebuilds the list of complete rows on every tick, so edits show within about 100 ms.
            // A row counts only when both text boxes hold a date. Any exception, from parsing or
            // from the measurement query, is logged and closes the window, and the Closed handler
            // then stops the timer.
            try
            {
                List<DateTime[]> Periods = new List<DateTime[]>();
                for (int i = 0; i < spPeriods.Children.Count; i++)
                {
                    PeriodBlock period = new PeriodBlock(spPeriods.Children[i] as StackPanel);

                    if (!string.IsNullOrWhiteSpace(period.TbDateFrom.Text) && !string.IsNullOrWhiteSpace(period.TbDateTo.Text))
                    {
                        Periods.Add(new DateTime[2] { Convert.ToDateTime(period.TbDateFrom.Text), Convert.ToDateTime(period.TbDateTo.Text) });
                    }
                }

                // With no complete row, the index covers the whole campaign, from DateStart to
                // DateEnd.
                if (Periods.Count == 0)
                {
                    tbTotalIndex.Text = FindResource("IndiceConfinamento") + ": " + Calculate(Convert.ToDateTime(DateStart.Text), Convert.ToDateTime(DateEnd.Text));
                }
                else
                {
                    tbTotalIndex.Text = FindResource("IndiceConfinamento") + ": " + CalculateFromPeriods(Periods);
                }
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
                Close();
            }
        }
        private void SetLanguage()
        {
            ResourceDictionary dictionary = new ResourceDictionary();

            // The Aero theme dictionary is merged only on Windows NT with major version 6; other
            // systems keep the default theme.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                if (Environment.OSVersion.Version.Major == 6)
                {
                    Uri uriTheme = new Uri("PresentationFramework.Aero;V3.0.0.0;31bf3856ad364e35;component\\themes/aero.normalcolor.xaml", UriKind.Relative);
                    Resources.MergedDictionaries.Add(Application.LoadComponent(uriTheme) as ResourceDictionary);
                }
            }


            // An unknown language code falls back to the English dictionary, the same one used for
            // "en".
            switch (LanguageManager.GetLanguage())
            {
                case "en":

                    dictionary.Source = new Uri("..\\Resources\\inglese.xaml", UriKind.Relative);
                    break;
                case "fr":

                    dictionary.Source = new Uri("..\\Resources\\francese.xaml", UriKind.Relative);
                    break;
                case "it":

                    dictionary.Source = new Uri("..\\Resources\\italiano.xaml", UriKind.Relative);
                    break;
                case "de":

                    dictionary.Source = new Uri("..\\Resources\\tedesco.xaml", UriKind.Relative);
                    break;
                case "es":

                    dictionary.Source = new Uri("..\\Resources\\spagnolo.xaml", UriKind.Relative);
                    break;
                default:

                    dictionary.Source = new Uri("..\\Resources\\inglese.xaml", UriKind.Relative);
                    break;
            }

            // This dictionary is merged after the optional theme. WPF searches merged dictionaries
            // from the last one added, so for a key present in both, the language dictionary wins.
            this.Resources.MergedDictionaries.Add(dictionary);
        }
        private void OpenWindow()
        {
            // The timer starts before ShowDialog because ShowDialog blocks until the window
            // closes; ticks run on the UI dispatcher during the dialog's message loop.
            timer.Tick += new EventHandler(timer_Tick);
            timer.Interval = new TimeSpan(0, 0, 0, 0, 100); //100 milliseconds
            timer.Start();

            // Remove icon from window bar
            IconRemover iconRemover = new IconRemover(true, true, true, false, false);
            // This is subscribed before ShowDialog so the handler is attached when the window's
            // native handle is created.
            SourceInitialized += iconRemover.OnSourceInitialized;

            Owner = Application.Current.MainWindow;
            // The Closed handler stops the timer, so no tick runs against a closed window.
            Closed += WindowIndexConfinement_Closed;
            ShowDialog();
        }

        void WindowIndexConfinement_Closed(object sender, EventArgs e)
        {
            try
            {
                timer.Stop();
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
            }
        }

        // Genera i periodi per l'indice da campagna rpt campagna
        private void GeneratePeriods()
        {
            // Genera tutti i periodi
            if (rpt.Periods != null)
            {
                // Builds one row per stored period. Raising Click on btAddPeriod must append a new
                // row, so that spPeriods.Children[i] is the row just built; index i matches row i
                // only while spPeriods has no other children.
                for (int i = 0; i < rpt.Periods.Count; i++)
                {
                    btAddPeriod.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                    PeriodBlock period = new PeriodBlock(spPeriods.Children[i] as StackPanel);
                    // The To side is filled before the From side, and on each side the calendar
                    // comes before the text and sliders. Setting a calendar date raises SetPeriod,
                    // which rewrites the text box from the current slider values, so the text is
                    // written afterwards to restore the exact stored time. Any slider whose value
                    // then changes rewrites the text through SliderChanged, with seconds set to 0.
                    period.CalendarTo.SelectedDate = rpt.Periods[i][1].Date;
                    period.TbDateTo.Text = rpt.Periods[i][1].ToString("yyyy/MM/dd HH:mm:ss");
                    period.SliderHTo.Value = rpt.Periods[i][1].Hour;
                    period.SliderMTo.Value = rpt.Periods[i][1].Minute;

                    period.CalendarFrom.SelectedDate = rpt.Periods[i][0].Date;
                    period.TbDateFrom.Text = rpt.Periods[i][0].ToString("yyyy/MM/dd HH:mm:ss");
                    period.SliderHFrom.Value = rpt.Periods[i][0].Hour;
                    period.SliderMFrom.Value = rpt.Periods[i][0].Minute;
                }
            }
            // Genera il periodo predefinito
            else if (spPeriods.Children.Count > 0)
            {
                // Without stored periods, the single default row spans the whole campaign, start
                // to stop. This runs only when spPeriods already has a child, since no row is
                // added here.
                PeriodBlock period = new PeriodBlock(spPeriods.Children[0] as StackPanel);
                period.CalendarTo.SelectedDate = rpt.StopDate.Date;
                period.TbDateTo.Text = rpt.StopDate.ToString("yyyy/MM/dd HH:mm:ss");
                period.SliderHTo.Value = rpt.StopDate.Hour;
                period.SliderMTo.Value = rpt.StopDate.Minute;

                period.CalendarFrom.SelectedDate = rpt.StartDate.Date;
                period.TbDateFrom.Text = rpt.StartDate.ToString("yyyy/MM/dd HH:mm:ss");
                period.SliderHFrom.Value = rpt.StartDate.Hour;
                period.SliderMFrom.Value = rpt.StartDate.Minute;
            }
        }

        // Salva nel rpt campagna i periodi
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Salva i periodi da rpt campagna
            rpt.Periods = new List<DateTime[]>();
            // Rows missing either date are dropped, so the saved list can be shorter than the
            // number of rows on screen.
            foreach (StackPanel period in spPeriods.Children)
            {
                PeriodBlock prd = new PeriodBlock(period);
                if (!string.IsNullOrEmpty(prd.TbDateFrom.Text) && !string.IsNullOrEmpty(prd.TbDateTo.Text)) rpt.Periods.Add(new DateTime[2] { Convert.ToDateTime(prd.TbDateFrom.Text), Convert.ToDateTime(prd.TbDateTo.Text) });
            }
            // Apply rpt campagna to the rpt file
            FileCO2.CreateFooter(win.activeReportPath, rpt);

            MessageBox.Show(FindResource("SalvataggioRiuscito").ToString());
        }

        // Aggiungi un period
        private void btAddPeriod_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Builds one period row in code. The row's children, in order, are: [0] a hidden
                // label, [1] the From StackPanel (TextBox, then Popup), [2] the From
                // CalendarButton, [3] the To StackPanel, [4] the To CalendarButton, [5] the
                // DeleteButton and [6] the calculate Button. Each popup holds a Border, then a
                // StackPanel with [0] a Viewbox around the Calendar, [1] the hour label, [2] the
                // hour slider, [3] the minute slider and [4] the OK button. The other handlers
                // find controls by these positions.
                StackPanel spPeriod = new StackPanel();
                spPeriod.Orientation = System.Windows.Controls.Orientation.Horizontal;
                spPeriod.VerticalAlignment = VerticalAlignment.Top;
                spPeriod.Margin = new Thickness(0, 10, 0, 0);

                Label lbPeriod = new Label();
                // The row is numbered from the child count at creation; the label is collapsed, so
                // the number is not shown.
                lbPeriod.Content = FindResource("SelezionaPeriodo").ToString() + " " + (spPeriods.Children.Count + 1);
                lbPeriod.Width = 150D;
                lbPeriod.Visibility = System.Windows.Visibility.Collapsed;

                // Leaves only the campaign days selectable: dates up to the day before the start
                // are blocked, and so are dates from the day after the end. Example: a start at
                // 08:00 on day S gives dateMin = S−1 at 08:00, blocking through S−1; an end at
                // 10:00 on day D gives dateMax = D+1 at 10:01, blocking from D+1. An empty
                // DateStart or DateEnd drops that bound.
                DateTime dateMin = DateStart.Text.Equals("") ? DateTime.MinValue : Convert.ToDateTime(DateStart.Text).AddDays(-1);
                DateTime dateMax = DateEnd.Text.Equals("") ? DateTime.MaxValue : Convert.ToDateTime(DateEnd.Text).AddDays(1).AddMinutes(1);

                StackPanel spFrom = new StackPanel();
                spFrom.Orientation = System.Windows.Controls.Orientation.Horizontal;
                spFrom.VerticalAlignment = VerticalAlignment.Top;

                // The box is read-only. Its text is written by SetPeriod, SliderChanged,
                // FixSliders and the loaders, always in yyyy/MM/dd HH:mm:ss, and the other
                // handlers parse it back with Convert.ToDateTime.
                TextBox tbDateFrom = new TextBox();
                tbDateFrom.Style = (Style)FindResource("LightTextBox");
                tbDateFrom.IsReadOnly = true;

                System.Windows.Controls.Primitives.Popup popupFrom = new System.Windows.Controls.Primitives.Popup();
                popupFrom.Margin = new Thickness(0);
                // With StaysOpen false, an outside click closes the popup; either way, Closed runs
                // ClosePeriod, which re-enables the row's calendar buttons.
                popupFrom.StaysOpen = false;
                popupFrom.AllowsTransparency = true;
                popupFrom.Closed += ClosePeriod;

                Border borderFrom = new Border();
                borderFrom.BorderThickness = new Thickness(1);
                borderFrom.BorderBrush = Brushes.Black;
                borderFrom.Width = 200;

                StackPanel spCalendarFrom = new StackPanel();
                spCalendarFrom.Orientation = Orientation.Vertical;
                spCalendarFrom.Background = Brushes.White;
                spCalendarFrom.HorizontalAlignment = HorizontalAlignment.Center;
                spCalendarFrom.VerticalAlignment = VerticalAlignment.Center;
                spCalendarFrom.Width = 200;
                spCalendarFrom.Height = 280;

                Viewbox viewboxFrom = new Viewbox();
                viewboxFrom.Width = 190;

                Calendar calendarFrom = new Calendar();
                // Picking a day raises SetPeriod, which writes the text box and narrows the other
                // side's allowed days.
                calendarFrom.SelectedDatesChanged += SetPeriod;
                calendarFrom.BlackoutDates.Add(new CalendarDateRange(DateTime.MinValue, dateMin));
                calendarFrom.BlackoutDates.Add(new CalendarDateRange(dateMax, DateTime.MaxValue));

                Label lbHoursFrom = new Label();
                // This is the initial label text; SliderChanged replaces it as soon as either
                // slider moves.
                lbHoursFrom.Content = "00:00 h";

                Slider sliderHFrom = new Slider();
                sliderHFrom.Minimum = 0;
                sliderHFrom.Maximum = 23;
                // Snapping to ticks of 1 keeps the values whole, so the Convert.ToInt32 calls in
                // SetPeriod and FixSliders read exact hours and minutes.
                sliderHFrom.IsSnapToTickEnabled = true;
                sliderHFrom.TickFrequency = 1;
                sliderHFrom.Width = 180;
                // The handler is attached to the routed ValueChangedEvent; SliderChanged tells
                // which slider moved by comparing the sender with the row's sliders.
                sliderHFrom.AddHandler(Slider.ValueChangedEvent, new RoutedPropertyChangedEventHandler<double>(SliderChanged));

                Slider sliderMFrom = new Slider();
                sliderMFrom.Minimum = 0;
                sliderMFrom.Maximum = 59;
                sliderMFrom.IsSnapToTickEnabled = true;
                sliderMFrom.TickFrequency = 1;
                sliderMFrom.Width = 180;
                sliderMFrom.Margin = new Thickness(0, 5, 0, 5);
                sliderMFrom.AddHandler(Slider.ValueChangedEvent, new RoutedPropertyChangedEventHandler<double>(SliderChanged));

                Button okFrom = new Button();
                okFrom.Content = "OK";
                okFrom.Margin = new Thickness(0, 0, 0, 3);
                // OK closes the popup and, when no day has been chosen yet, selects today.
                okFrom.Click += ClosePopup_Click;


                viewboxFrom.Child = calendarFrom;
                spCalendarFrom.Children.Add(viewboxFrom);
                spCalendarFrom.Children.Add(lbHoursFrom);
                spCalendarFrom.Children.Add(sliderHFrom);
                spCalendarFrom.Children.Add(sliderMFrom);
                spCalendarFrom.Children.Add(okFrom);
                borderFrom.Child = spCalendarFrom;
                popupFrom.Child = borderFrom;

                spFrom.Children.Add(tbDateFrom);
                // The Popup is a logical child of spFrom, so its Parent is spFrom;
                // ClosePopup_Click and ClosePeriod rely on this to reach the TextBox and the row.
                spFrom.Children.Add(popupFrom);


                spPeriod.Children.Add(lbPeriod);
                spPeriod.Children.Add(spFrom);

                CalendarButton btCalendarFrom = new CalendarButton();
                // The click comes from the inner ButtonCalendar, whose Parent is the
                // CalendarButton; SelectPeriodFrom accepts either as sender.
                btCalendarFrom.ButtonCalendar.Click += SelectPeriodFrom;
                spPeriod.Children.Add(btCalendarFrom);

                StackPanel spTo = new StackPanel();
                spTo.Orientation = System.Windows.Controls.Orientation.Horizontal;
                spTo.VerticalAlignment = VerticalAlignment.Top;
                spTo.Margin = new Thickness(20, 0, 0, 0);

                TextBox tbDateTo = new TextBox();
                tbDateTo.Style = (Style)FindResource("LightTextBox");
                tbDateTo.IsReadOnly = true;

                System.Windows.Controls.Primitives.Popup popupTo = new System.Windows.Controls.Primitives.Popup();
                popupTo.Margin = new Thickness(0);
                popupTo.StaysOpen = false;
                popupTo.AllowsTransparency = true;
                popupTo.Closed += ClosePeriod;

                Border borderTo = new Border();
                borderTo.BorderThickness = new Thickness(1);
                borderTo.BorderBrush = Brushes.Black;
                borderTo.Width = 200;

                StackPanel spCalendarTo = new StackPanel();
                spCalendarTo.Orientation = Orientation.Vertical;
                spCalendarTo.Background = Brushes.White;
                spCalendarTo.HorizontalAlignment = HorizontalAlignment.Center;
                spCalendarTo.VerticalAlignment = VerticalAlignment.Center;
                spCalendarTo.Width = 200;
                spCalendarTo.Height = 280;

                Viewbox viewboxTo = new Viewbox();
                viewboxTo.Width = 190;

                // This is set up the same way as the From calendar, with the same handler and
                // blackouts; SetPeriod tells the two sides apart by the panel that holds the
                // popup.
                Calendar calendarTo = new Calendar();
                calendarTo.SelectedDatesChanged += SetPeriod;
                calendarTo.BlackoutDates.Add(new CalendarDateRange(DateTime.MinValue, dateMin));
                calendarTo.BlackoutDates.Add(new CalendarDateRange(dateMax, DateTime.MaxValue));

                Label lbHoursTo = new Label();
                lbHoursTo.Content = "00:00 h";

                Slider sliderHTo = new Slider();
                sliderHTo.Minimum = 0;
                sliderHTo.Maximum = 23;
                sliderHTo.IsSnapToTickEnabled = true;
                sliderHTo.TickFrequency = 1;
                sliderHTo.Width = 180;
                sliderHTo.AddHandler(Slider.ValueChangedEvent, new RoutedPropertyChangedEventHandler<double>(SliderChanged));

                Slider sliderMTo = new Slider();
                sliderMTo.Minimum = 0;
                sliderMTo.Maximum = 59;
                sliderMTo.IsSnapToTickEnabled = true;
                sliderMTo.TickFrequency = 1;
                sliderMTo.Width = 180;
                sliderMTo.Margin = new Thickness(0, 5, 0, 5);
                sliderMTo.AddHandler(Slider.ValueChangedEvent, new RoutedPropertyChangedEventHandler<double>(SliderChanged));

                Button okTo = new Button();
                okTo.Content = "OK";
                okTo.Margin = new Thickness(0, 0, 0, 3);
                okTo.Click += ClosePopup_Click;

                viewboxTo.Child = calendarTo;
                spCalendarTo.Children.Add(viewboxTo);
                spCalendarTo.Children.Add(lbHoursTo);
                spCalendarTo.Children.Add(sliderHTo);
                spCalendarTo.Children.Add(sliderMTo);
                spCalendarTo.Children.Add(okTo);
                borderTo.Child = spCalendarTo;
                popupTo.Child = borderTo;

                spTo.Children.Add(tbDateTo);
                spTo.Children.Add(popupTo);

                spPeriod.Children.Add(spTo);

                CalendarButton btCalendarTo = new CalendarButton();
                btCalendarTo.ButtonCalendar.Click += SelectPeriodTo;
                spPeriod.Children.Add(btCalendarTo);

                DeleteButton deleteButton = new DeleteButton();
                deleteButton.Margin = new Thickness(30, 0, 0, 0);
                // The click comes from the inner ButtonDelete, so RemovePeriod climbs two Parent
                // links to reach the row.
                deleteButton.ButtonDelete.Click += RemovePeriod;
            
                Button btCalculate = new Button();
                btCalculate.Margin = new Thickness(10, 0, 0, 0);
                btCalculate.Padding = new Thickness(5, 0, 5, 0);
                btCalculate.Content = FindResource("Calcola");
                // btCalculate is added directly to the row, and btCalculate_Click reads the row as
                // its Parent.
                btCalculate.Click += btCalculate_Click;
                spPeriod.Children.Add(deleteButton);
                spPeriod.Children.Add(btCalculate);

                spPeriods.Children.Add(spPeriod);

            }
            catch (Exception ex)
            {
                // A failure while building is logged and no row is added, since
                // spPeriods.Children.Add is the last step.
                Log.PendingError(ex);
            }
        }

        /// <summary>
        /// Merges the measurements of all periods, keeping the first one for each timestamp, so
        /// overlapping periods count a reading only once; it then applies the same bands and
        /// formula as Calculate.
        /// </summary>
        private string CalculateFromPeriods(List<DateTime[]> periods)
        {
            // Hc = 2.5 / log10(2), about 8.305, scales the log so that all readings above 1700
            // give 5, the top of the scale, and no reading in either band gives 0.
            double Hc = 2.5 / Math.Log10(2);

            List<Measurement> measTot = new List<Measurement>();
            for (int p = 0; p < periods.Count; p++)
            {
                List<Measurement> measTemp = FileCO2.GetMeasurements(win.activeReportPath, periods[p][0], periods[p][1]);
                for (int i = 0; i < measTemp.Count; i++)
                {
                    // SingleOrDefault finds at most one match, because measTot never holds two
                    // entries with the same Date; the Count check only skips the scan on an empty
                    // list.
                    if (measTot.Count == 0 || measTot.SingleOrDefault(m => m.Date == measTemp[i].Date) == null)
                    {
                        measTot.Add(measTemp[i]);
                    }
                }
            }

            double aD = 0;
            double aS = 0;
            for (int i = 0; i < measTot.Count; i++)
            {
                // Both 1000 and 1700 belong to the lower band. Readings below 1000 count in
                // neither band but still count in the total used for the fractions.
                if (measTot[i].CO2 >= 1000 && measTot[i].CO2 <= 1700) aD++;
                else if (measTot[i].CO2 > 1700) aS++;
            }

            // With no measurements, both divisions are 0/0, which gives NaN, and the returned text
            // is the NaN symbol.
            aD = aD / measTot.Count;
            aS = aS / measTot.Count;

            // Math.Round returns a whole number, so the 0.## format shows no decimals. Example: 10
            // readings, 3 in the lower band and 2 above 1700, give aD = 0.3 and aS = 0.2;
            // log10(1.9) ≈ 0.279, and 0.279 × 8.305 ≈ 2.32, shown as 2.
            double indice = Math.Round(Hc * Math.Log10(1 + aD + 3 * aS));
            return string.Format("{0:0.##}", indice);
        }

        private string Calculate(DateTime startDate, DateTime stopDate)
        {
            double Hc = 2.5 / Math.Log10(2);

            // Reads all measurements between startDate and stopDate from the active report; an
            // empty result gives NaN, as in CalculateFromPeriods.
            List<Measurement> meas = FileCO2.GetMeasurements(win.activeReportPath, startDate, stopDate);


            double aD = 0;
            double aS = 0;
            for (int i = 0; i < meas.Count; i++)
            {
                if (meas[i].CO2 >= 1000 && meas[i].CO2 <= 1700) aD++;
                else if (meas[i].CO2 > 1700) aS++;
            }

            aD = aD / meas.Count;
            aS = aS / meas.Count;

            double indice = Math.Round(Hc * Math.Log10(1 + aD + 3 * aS));
            return string.Format("{0:0.##}", indice);
        }

        private void btCalculate_Click(object sender, RoutedEventArgs e)
        {
            // Get Period-StackPanel
            StackPanel panel = (StackPanel)((Button)sender).Parent;

            PeriodBlock period = new PeriodBlock(panel);
            double Hc = 2.5 / Math.Log10(2);
            // A row without both dates has nothing to calculate.
            if (string.IsNullOrEmpty(period.TbDateFrom.Text) || string.IsNullOrEmpty(period.TbDateTo.Text))
            {
                MessageBox.Show(FindResource("PeriodoIncompleto").ToString());
                return;
            }

            // Computes this row's index alone, with the same bands and formula, and shows it in a
            // message box without touching tbTotalIndex.
            List<Measurement> meas = FileCO2.GetMeasurements(win.activeReportPath, Convert.ToDateTime(period.TbDateFrom.Text), Convert.ToDateTime(period.TbDateTo.Text));


            double aD = 0;
            double aS = 0;
            for (int i = 0; i < meas.Count; i++)
            {
                if (meas[i].CO2 >= 1000 && meas[i].CO2 <= 1700) aD++;
                else if (meas[i].CO2 > 1700) aS++;
            }

            aD = aD / meas.Count;
            aS = aS / meas.Count;

            double indice = Math.Round(Hc * Math.Log10(1 + aD + 3 * aS));
            MessageBox.Show(FindResource("IndiceConfinamento") + ": " + string.Format("{0:0.##}", indice));
        }

        // Chiudi popup butto OK
        private void ClosePopup_Click(object sender, RoutedEventArgs e)
        {
            Button okButton = sender as Button;

            // The path is OK button → popup StackPanel → Border → Popup → side StackPanel, whose
            // child 0 is the date TextBox.
            TextBox tb = (((((((StackPanel)okButton.Parent).Parent as Border).Parent as System.Windows.Controls.Primitives.Popup).Parent as StackPanel).Children[0] as TextBox));
            System.Windows.Controls.Primitives.Popup popup = (((StackPanel)okButton.Parent).Parent as Border).Parent as System.Windows.Controls.Primitives.Popup;
            // Child 0 of the popup StackPanel is the Viewbox that holds the Calendar.
            Calendar calendar = (((Viewbox)((StackPanel)okButton.Parent).Children[0]).Child as Calendar);
            try
            {
                // Selecting today raises SetPeriod, which fills the text box. If today is a
                // blackout date, the Calendar throws on this assignment; the empty catch ignores
                // it and the selection stays empty.
                if (!calendar.SelectedDate.HasValue) calendar.SelectedDate = DateTime.Today;
            }
            catch
            {
            }
            popup.IsOpen = false;
        }

        // Imposta un periodo
        private void SetPeriod(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // prdPanel is the side panel, From or To, whose popup contains the sender
                // calendar.
                StackPanel prdPanel = ((((((sender as Calendar).Parent as Viewbox).Parent as StackPanel).Parent as Border).Parent as System.Windows.Controls.Primitives.Popup).Parent) as StackPanel;
                PeriodBlock prd = new PeriodBlock(sender);

                // A cleared selection leaves the text and the limits unchanged.
                if ((sender as Calendar).SelectedDate.HasValue)
                {
                    DateTime date = (sender as Calendar).SelectedDate.Value;
                    // The day comes from the calendar and the hour and minute from that side's
                    // sliders; seconds are 0.
                    date = new DateTime(date.Year, date.Month, date.Day, Convert.ToInt32(prd.SliderH.Value), Convert.ToInt32(prd.SliderM.Value), 0);

                    ((TextBox)prd.SpOrigin.Children[0]).Text = date.ToString("yyyy/MM/dd HH:mm:ss");
                }
                else return;
                // Release Mouse
                Mouse.Capture(null);

                // The sender is the To calendar: the From calendar's allowed days become campaign
                // start through the To day. The To selection has a value here, because it is the
                // sender and HasValue was checked above.
                if (prd.SpTo == prdPanel)
                {
                    // Blackouts are cleared before the From selection may move, since a Calendar
                    // rejects a selected date inside its blackout ranges. Moving the From
                    // selection re-enters SetPeriod for the From calendar.
                    prd.CalendarFrom.BlackoutDates.Clear();
                    // Reset CalendarFrom se la data è errata
                    if (prd.CalendarFrom.SelectedDate.HasValue && prd.CalendarFrom.SelectedDate.Value > prd.CalendarTo.SelectedDate.Value) prd.CalendarFrom.SelectedDate = prd.CalendarTo.SelectedDate.Value;

                    // Blocca le date in uscita dal periodo stabilito
                    if (CalendarStart.SelectedDate.HasValue) prd.CalendarFrom.BlackoutDates.Add(new CalendarDateRange(DateTime.MinValue, CalendarStart.SelectedDate.Value.AddDays(-1)));
                    prd.CalendarFrom.BlackoutDates.Add(new CalendarDateRange(prd.CalendarTo.SelectedDate.Value.AddDays(1), DateTime.MaxValue));
                }
                else
                {
                    // This is the mirror case for a From change. To days run from the From day to
                    // the campaign end, and a To day before the From day is pulled up to it.
                    prd.CalendarTo.BlackoutDates.Clear();
                    // Reset CalendarTo se la data è errata
                    if (prd.CalendarTo.SelectedDate.HasValue && prd.CalendarTo.SelectedDate.Value < prd.CalendarFrom.SelectedDate.Value) prd.CalendarTo.SelectedDate = prd.CalendarFrom.SelectedDate.Value;

                    // Blocca le date in uscita dal periodo stabilito
                    prd.CalendarTo.BlackoutDates.Add(new CalendarDateRange(DateTime.MinValue, prd.CalendarFrom.SelectedDate.Value.AddDays(-1)));
                    if (CalendarEnd.SelectedDate.HasValue) prd.CalendarTo.BlackoutDates.Add(new CalendarDateRange(CalendarEnd.SelectedDate.Value.AddDays(1), DateTime.MaxValue));
                }

                // FixSliders is called without a slider, so it applies the same-day rules, which
                // may also rewrite the To text.
                FixSliders(prd);
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
            }
        }

        // Cambiamento di un slider
        private void SliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                // This also runs when FixSliders sets a slider's value or changes its range and so
                // coerces the value, which means slider moves can chain back through FixSliders.
                PeriodBlock prd = new PeriodBlock(sender);
                Slider slider = (Slider)sender;

                // Before a day is chosen, only the label follows the sliders; SetPeriod picks up
                // the hour and minute later.
                if (!string.IsNullOrEmpty(prd.TbDate.Text))
                {
                    DateTime date = Convert.ToDateTime(prd.TbDate.Text);
                    // Only the moved part changes, and seconds become 0. Example: text 10:30:15
                    // with the hour slider moved to 12 gives 12:30:00.
                    if (slider == prd.SliderH) date = new DateTime(date.Year, date.Month, date.Day, Convert.ToInt32(slider.Value), date.Minute, 0);
                    else date = new DateTime(date.Year, date.Month, date.Day, date.Hour, Convert.ToInt32(slider.Value), 0);

                    prd.Label.Content = Utility.FormatHour(date.Hour, date.Minute);
                    prd.TbDate.Text = date.ToString("yyyy/MM/dd HH:mm:ss");
                    FixSliders(prd, slider);
                }
                else
                {
                    prd.Label.Content = Utility.FormatHour(prd.SliderH.Value, prd.SliderM.Value);
                }
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
            }
        }

        // Aggiustamento dei sliders in base all'utilizzo precedente
        private void FixSliders(PeriodBlock prd, Slider slider = null)
        {
            // Starts from full ranges, 0–23 and 0–59 on each side, and narrows them: on the
            // campaign's first day the start time is the lower limit, and on its last day the end
            // time is the upper one. Hour limits are written to the sliders at once; most minute
            // limits are kept in the locals and applied later, depending on whether From and To
            // share a day.
            try
            {
                int hourMinFrom = 0;
                int hourMaxFrom = 23;
                int minMinFrom = 0;
                int minMaxFrom = 59;

                int hourMinTo = 0;
                int hourMaxTo = 23;
                int minMinTo = 0;
                int minMaxTo = 59;

                if (CalendarStart.SelectedDate != null)
                {
                    // DateStart holds the full start time; its hour and minute give the lower
                    // limits.
                    DateTime dtmp = Convert.ToDateTime(DateStart.Text);
           
                    if ( prd.CalendarFrom.SelectedDate != null && CalendarStart.SelectedDate.Value.Date == prd.CalendarFrom.SelectedDate.Value)
                    {
                        prd.SliderHFrom.Minimum = hourMinFrom = dtmp.Hour;
                        // The minute limit applies only when the From time is in the start hour.
                        // Example: a start at 08:20 with From at 08:45 gives minimum minute 20,
                        // while From at 09:10 keeps 0.
                        if ( dtmp.Hour == Convert.ToDateTime(prd.TbDateFrom.Text).Hour) prd.SliderMFrom.Minimum = minMinFrom = dtmp.Minute;
                        else prd.SliderMFrom.Minimum = minMinFrom;
                    }
                    else
                    {
                        prd.SliderHFrom.Minimum = 0;
                    }

                    // Controlla se la data è giorno iniziale
                    if (prd.CalendarTo.SelectedDate != null && ( CalendarStart.SelectedDate.Value.Date == prd.CalendarTo.SelectedDate)) 
                    {
                        // Set possible hour
                        prd.SliderHTo.Minimum = hourMinTo = dtmp.Hour;
                        // Set possible minute
                        if (dtmp.Hour == Convert.ToDateTime(prd.TbDateTo.Text).Hour) minMinTo = dtmp.Minute;
                    }
                    else prd.SliderHTo.Minimum =  0;
                }

                if (CalendarEnd.SelectedDate != null)
                {
                    DateTime dtmp = Convert.ToDateTime(DateEnd.Text);
                    // Controlla se la data è giorno finale
                    if ( prd.CalendarFrom.SelectedDate != null && (CalendarEnd.SelectedDate == prd.CalendarFrom.SelectedDate))
                    {
                        // Set possible hour
                        prd.SliderHFrom.Maximum = hourMaxFrom =  dtmp.Hour;
                        // An end with seconds is rounded up to the next minute. Example: an end at
                        // 17:42:30 gives 43, and one at 17:42:00 gives 42.
                        if (dtmp.Hour == Convert.ToDateTime(prd.TbDateFrom.Text).Hour) minMaxFrom = dtmp.Second > 0 ? dtmp.AddMinutes(1).Minute : dtmp.Minute;
                    }
                    else prd.SliderHFrom.Maximum = 23;

                    // On the last day, the To hour may go one past the end hour when the end falls
                    // in minute 59. Example: an end at 14:59 allows To hour 15, and the branch
                    // below limits that hour to minute 0.
                    if (prd.CalendarTo.SelectedDate != null && (CalendarEnd.SelectedDate == prd.CalendarTo.SelectedDate))
                    {
                        // Set possible hour
                        // An end in the last minute of the day keeps hour 23.
                        prd.SliderHTo.Maximum = hourMaxTo = Math.Max(dtmp.Hour, dtmp.AddMinutes(1).Hour);
                        if (dtmp.Hour == Convert.ToDateTime(prd.TbDateTo.Text).Hour)
                        {
                            // Set possible minute
                            prd.SliderMTo.Maximum = minMaxTo = dtmp.Second > 0 ? dtmp.AddMinutes(1).Minute : dtmp.Minute;
                        }
                        else
                        {
                            // Only the hour after an end at minute 59 is limited to minute 0.
                            if (dtmp.AddMinutes(1).Hour > dtmp.Hour && Convert.ToDateTime(prd.TbDateTo.Text).Hour == hourMaxTo)
                            {
                                prd.SliderMTo.Maximum = minMaxTo = 0;
                            }
                            else
                            {
                                // Other hours keep the full minute range, since minMaxTo is still
                                // 59 here.
                                prd.SliderMTo.Maximum = minMaxTo;
                            }
                        }
                    }
                    else prd.SliderHTo.Maximum = 23;
                }

                // Se giorno inizio è uguale a giorno finale
                if (prd.CalendarTo.SelectedDate != null && prd.CalendarFrom.SelectedDate != null && prd.CalendarFrom.SelectedDate.Value.Date == prd.CalendarTo.SelectedDate.Value.Date)
                {
                    // Se la chiamata non viene dall'evento di alcuno dei slider
                    if (slider == null)
                    {
                        // Se l'ora iniziale è uguale a l'ora finale, bisogna mettere dei vincoli ai minuti
                        if (prd.SliderHFrom.Value >= prd.SliderHTo.Value)
                        {
                            // Se siamo nell'ora iniziale
                            prd.SliderMFrom.Maximum = minMaxFrom - 1; // Il massimo è minore di 1 al massimo possibile in base alle necessità
                            prd.SliderMTo.Minimum = minMinTo + 1; // Il minimo è maggiore di 1 al minimo possibile in base alle necessità
                            // The To minute is pushed one past the From minute, keeping at least
                            // one minute between them. Example: From 10:30 and To 10:30 becomes To
                            // 10:31.
                            if (prd.SliderMFrom.Value >= prd.SliderMTo.Value) prd.SliderMTo.Value = prd.SliderMFrom.Value + 1;
                            // The To hour is raised to the From hour, so both times lie in the
                            // same hour.
                            prd.SliderHTo.Value = prd.SliderHFrom.Value;
                        }
                        // Se ho spostato la data finale all'indietro devo mettere il massimo dei minuti della data iniziale
                        else
                        {
                            prd.SliderMFrom.Maximum = minMaxFrom;
                            prd.SliderMTo.Minimum = minMinTo;
                        }

                        // The To text is rebuilt from the To sliders so it matches any value
                        // changed above, with seconds 0.
                        DateTime dtmp = Convert.ToDateTime(prd.TbDateTo.Text);
                        prd.TbDateTo.Text = new DateTime(dtmp.Year, dtmp.Month, dtmp.Day, Convert.ToInt32(prd.SliderHTo.Value), Convert.ToInt32(prd.SliderMTo.Value), 0 ).ToString("yyyy/MM/dd HH:mm:ss");
                    }
                    else // siamo in chiamata da uno slider
                    {
                        // Siamo in chiamata da uno slider
                        if (slider == prd.SliderHFrom)
                        {
                            // Moving the From hour to or past the To hour drags the To hour along
                            // and applies the same one-minute gap.
                            if (slider.Value >= prd.SliderHTo.Value)
                            {
                                prd.SliderHTo.Value = slider.Value;
                                prd.SliderMFrom.Maximum = minMaxFrom - 1;
                                prd.SliderMTo.Minimum = minMinTo + 1;
                                if (prd.SliderMFrom.Value >= prd.SliderMTo.Value) prd.SliderMTo.Value = prd.SliderMFrom.Value + 1;
                            }
                            else
                            {
                                prd.SliderMFrom.Maximum = minMaxFrom;
                                prd.SliderMTo.Minimum = minMinTo;
                            }
                        }
                        else if (slider == prd.SliderMFrom)
                        {
                            // Minutes only conflict when both times share the same hour.
                            if (prd.SliderHFrom.Value == prd.SliderHTo.Value)
                            {
                                if (slider.Value >= prd.SliderMTo.Value) prd.SliderMTo.Value = prd.SliderMFrom.Value + 1;
                            }
                        }
                        else if (slider == prd.SliderHTo)
                        {
                            // This mirrors the From hour case: a To hour at or before the From
                            // hour pulls the From hour down with it.
                            if (slider.Value <= prd.SliderHFrom.Value)
                            {
                                prd.SliderHFrom.Value = slider.Value;
                                prd.SliderMFrom.Maximum = minMaxFrom - 1;
                                prd.SliderMTo.Minimum = minMinTo + 1;
                                if (prd.SliderMFrom.Value >= prd.SliderMTo.Value) prd.SliderMTo.Value = prd.SliderMFrom.Value + 1;
                            }
                            else
                            {
                                prd.SliderMFrom.Maximum = minMaxFrom;
                                prd.SliderMTo.Minimum = minMinTo;
                            }
                        }
                        else if(slider == prd.SliderMTo)
                        {
                            if( prd.SliderHFrom.Value == prd.SliderHTo.Value)
                            {
                                // The From minute is pulled one below the To minute, keeping the
                                // gap.
                                if (slider.Value <= prd.SliderMFrom.Value) prd.SliderMFrom.Value = prd.SliderMTo.Value - 1;
                            }
                        }
                    }
                }
                else
                {
                    // On different days, the minute ranges go back to the limits from the campaign
                    // start and end checks.
                    prd.SliderMFrom.Maximum = minMaxFrom;
                    prd.SliderMFrom.Minimum = minMinFrom;
                    prd.SliderMTo.Minimum = minMinTo;
                    prd.SliderMTo.Maximum = minMaxTo;
                }
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
            }
        }

        // Attiva il popup per la selezione di data/ora iniziale
        private void SelectPeriodFrom(object sender, RoutedEventArgs e)
        {
            try
            {
                StackPanel stackPanel;
                // The sender is either the CalendarButton or its inner Button, so the row is one
                // or two Parent links up.
                if (sender.GetType() == typeof(Button)) stackPanel = (StackPanel)((CalendarButton)((Button)sender).Parent).Parent;
                else stackPanel = (StackPanel)((CalendarButton)sender).Parent;
                foreach (object obj in stackPanel.Children)
                {
                    // The first StackPanel child of the row is the From side, and the loop stops
                    // there; exact type matching skips the Label and the buttons.
                    if (obj.GetType() == typeof(StackPanel))
                    {
                        stackPanel = (StackPanel)obj;
                        break;
                    }
                }
                foreach (object obj in stackPanel.Children)
                {
                    if (obj.GetType() == typeof(System.Windows.Controls.Primitives.Popup))
                    {
                        System.Windows.Controls.Primitives.Popup popup = (System.Windows.Controls.Primitives.Popup)obj;
                        // Opens every Popup on that side; btAddPeriod_Click builds one per side.
                        popup.IsOpen = true;
                    }
                }
                // The calendar button stays disabled while the popup is open; ClosePeriod enables
                // it again.
                if (sender.GetType() == typeof(Button)) ((CalendarButton)((Button)sender).Parent).IsEnabled = false;
                else ((CalendarButton)sender).IsEnabled = false;
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
            }
        }

        // Attiva il popup per la selezione di data/ora finale
        private void SelectPeriodTo(object sender, RoutedEventArgs e)
        {
            try
            {
                StackPanel stackPanel;
                if (sender.GetType() == typeof(Button)) stackPanel = (StackPanel)((CalendarButton)((Button)sender).Parent).Parent;
                else stackPanel = (StackPanel)((CalendarButton)sender).Parent;
                foreach (object obj in stackPanel.Children)
                {
                    // There is no break here, so the last StackPanel child of the row wins, which
                    // is the To side.
                    if (obj.GetType() == typeof(StackPanel)) stackPanel = (StackPanel)obj;
                }
                foreach (object obj in stackPanel.Children)
                {
                    if (obj.GetType() == typeof(System.Windows.Controls.Primitives.Popup))
                    {
                        System.Windows.Controls.Primitives.Popup popup = (System.Windows.Controls.Primitives.Popup)obj;
                        popup.IsOpen = true;
                    }
                }
                if (sender.GetType() == typeof(Button)) ((CalendarButton)((Button)sender).Parent).IsEnabled = false;
                else ((CalendarButton)sender).IsEnabled = false;
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
            }
        }

        // Popup chiusto ad evento
        private void ClosePeriod(object sender, EventArgs e)
        {
            try
            {
                // The path is Popup → side StackPanel → row. Every CalendarButton in the row is
                // enabled, so both sides' buttons are restored whichever popup closed.
                StackPanel prdPanel = (StackPanel)((StackPanel)((System.Windows.Controls.Primitives.Popup)sender).Parent).Parent;
                foreach (Object o in prdPanel.Children) if (o.GetType() == typeof(CalendarButton)) ((CalendarButton)o).IsEnabled = true;
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
            }
        }

        // Aggiusta tutti i periodi data di un periodo in modo che non siano fuori dal confinamento
        private void FixPeriodsFrom()
        {
            // An empty text uses a value one day inside the DateTime range, so the AddDays(-1) and
            // AddDays(1) calls below stay within bounds.
            DateTime dateMin = DateStart.Text.Equals("") ? DateTime.MinValue.AddDays(1) : Convert.ToDateTime(DateStart.Text);
            DateTime dateMax = DateEnd.Text.Equals("") ? DateTime.MaxValue.AddDays(-1) : Convert.ToDateTime(DateEnd.Text);

            foreach (StackPanel spPeriod in spPeriods.Children)
            {
                PeriodBlock prd = new PeriodBlock(spPeriod);

                // A From date on a day before the campaign start moves to the start day, keeping
                // its hour and minute; seconds become 0.
                if (!prd.TbDateFrom.Text.Equals("") && Convert.ToDateTime(prd.TbDateFrom.Text).Date < dateMin)
                {
                    DateTime date = new DateTime(dateMin.Year, dateMin.Month, dateMin.Day, Convert.ToDateTime(prd.TbDateFrom.Text).Hour, Convert.ToDateTime(prd.TbDateFrom.Text).Minute, 0);
                    prd.TbDateFrom.Text = date.ToString("yyyy/MM/dd HH:mm:ss");

                    // Blackouts are cleared first, because the moved date may lie inside them.
                    prd.CalendarFrom.BlackoutDates.Clear();
                    prd.CalendarFrom.SelectedDate = date;
                }

                // From days are then limited to the start day through the To day, or through the
                // campaign end while To is unset.
                prd.CalendarFrom.BlackoutDates.Clear();
                prd.CalendarFrom.BlackoutDates.Add(new CalendarDateRange(DateTime.MinValue, dateMin.AddDays(-1)));

                if (prd.CalendarTo.SelectedDate.HasValue)
                    prd.CalendarFrom.BlackoutDates.Add(new CalendarDateRange(prd.CalendarTo.SelectedDate.Value.AddDays(1), DateTime.MaxValue));
                else prd.CalendarFrom.BlackoutDates.Add(new CalendarDateRange(dateMax.AddDays(1), DateTime.MaxValue));
            }
        }

        // Aggiusta tutti i periodi data a di un periodo in modo che non siano fuori dal confinamento
        private void FixPeriodsTo()
        {
            DateTime dateMin = DateStart.Text.Equals("") ? DateTime.MinValue.AddDays(1) : Convert.ToDateTime(DateStart.Text);
            DateTime dateMax = DateEnd.Text.Equals("") ? DateTime.MaxValue.AddDays(-1) : Convert.ToDateTime(DateEnd.Text);

            foreach (StackPanel spPeriod in spPeriods.Children)
            {
                PeriodBlock prd = new PeriodBlock(spPeriod);

                // A To date on a day after the campaign end moves to the end day, keeping its own
                // hour and minute.
                if (!prd.TbDateTo.Text.Equals("") && Convert.ToDateTime(prd.TbDateTo.Text).Date > dateMax)
                {
                    DateTime date = new DateTime(dateMax.Year, dateMax.Month, dateMax.Day, Convert.ToDateTime(prd.TbDateTo.Text).Hour, Convert.ToDateTime(prd.TbDateTo.Text).Minute, 0);
                    prd.TbDateTo.Text = date.ToString("yyyy/MM/dd HH:mm:ss");

                    prd.CalendarTo.BlackoutDates.Clear();
                    prd.CalendarTo.SelectedDate = date;
                }

                // To days are limited to the From day, or the campaign start while From is unset,
                // through the campaign end.
                prd.CalendarTo.BlackoutDates.Clear();
                if (prd.CalendarFrom.SelectedDate.HasValue)
                    prd.CalendarTo.BlackoutDates.Add(new CalendarDateRange(DateTime.MinValue, prd.CalendarFrom.SelectedDate.Value.AddDays(-1)));
                else prd.CalendarTo.BlackoutDates.Add(new CalendarDateRange(DateTime.MinValue, dateMin.AddDays(-1)));
                prd.CalendarTo.BlackoutDates.Add(new CalendarDateRange(dateMax.AddDays(1), DateTime.MaxValue));
            }
        }

        // Elimina un periodo dal elenco periodi
        private void RemovePeriod(object sender, RoutedEventArgs e)
        {
            // The sender is the inner ButtonDelete, and its DeleteButton's Parent is the row that
            // is removed from spPeriods. The next tick leaves that row out of the index, but
            // rpt.Periods changes only on Save.
            StackPanel panel = (StackPanel)((DeleteButton)((Button)sender).Parent).Parent;
            ((StackPanel)panel.Parent).Children.Remove(panel);
        }
        

        #endregion
    }
}
