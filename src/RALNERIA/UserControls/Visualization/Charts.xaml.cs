/*
 * Shows one report file as a chart of CO2, temperature and humidity and as a table, with a
 * campaign info panel on each tab. The constructor reads the measurements, binds all three line
 * series to the same list, scales the chart to the screen, selects the requested tab and applies
 * the saved chart template. The Print menu is enabled while the control is loaded and disabled on
 * Unloaded. Switching tabs copies the campaign name, operator, place and comments between the two
 * info panels, so edits made on one tab carry over to the other.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OxyPlot;
using RALNERIA.UserControls.Controls;
using RALNERIA.User_Code;
using System.Windows.Input;
using RALNERIA.App_Code;
using Colors = System.Windows.Media.Colors;
using LineSeries = OxyPlot.Wpf.LineSeries;
using RALNERIA.App_Code.data;

namespace RALNERIA.UserControls.Visualization
{
    /// <summary>
    /// Logica di interazione per Charts.xaml
    /// </summary>
    public partial class Charts : UserControl
    {

        #region Public Enumeration
        /// <summary>
        /// Declared in the order Chart = 0, Table = 1. The constructor takes the tab as a plain int
        /// rather than as this type.
        /// </summary>
        public enum Sezione
        {
            Chart,
            Table
        }
        #endregion Public Enumeration

        public Charts(string rptPath, int section)
        {
            InitializeComponent();

            (Application.Current.MainWindow as MainWindow).MenuPrint.IsEnabled = true;

            // With an empty path nothing is bound and no info panels are created, but the tab and
            // the template are still set.
            if (!string.IsNullOrEmpty(rptPath))
            {
                List<Measurement> measurements = FileCO2.GetMeasurements(rptPath);

                // Sizes from XAML assume a 1920x1080 screen and are scaled in proportion. For
                // example, a width of 1000 on a screen 1366 pixels wide becomes 1366 * 1000 /
                // 1920, about 711.
                chart.Width = SystemParameters.PrimaryScreenWidth * chart.Width / 1920;
                chart.Height = SystemParameters.PrimaryScreenHeight * chart.Height / 1080;

                // Series order is fixed: 0 CO2, 1 temperature, 2 humidity. The Show handlers and
                // ChargeTemplate use the same indices.
                LineSeries lsCO2 = (LineSeries)chart.Series[0];
                LineSeries lsT = (LineSeries)chart.Series[1];
                LineSeries lsH = (LineSeries)chart.Series[2];

                var source = measurements;
                lsCO2.ItemsSource = lsT.ItemsSource = lsH.ItemsSource = source;

                MeasurementsTable tbl = new MeasurementsTable(measurements);
                tbl.Margin = new Thickness(20, 20, 0, 50);
                spTables.Children.Add(tbl);

                // Two separate instances, one per tab. SelectionChanged keeps their text fields in
                // step.
                spCharts.Children.Add(new StatInfoCampaign(measurements, rptPath));
                spTables.Children.Add(new StatInfoCampaign(measurements, rptPath));
            }

            tcChartsTables.SelectedIndex = section;

            // Applied whether or not a report was loaded.
            ChargeTemplate(TemplateGrafico.Retrive());

            // Undoes the Print enable made at the start of the constructor.
            Unloaded += delegate
            {
                (Application.Current.MainWindow as MainWindow).MenuPrint.IsEnabled = false;
            };
        }

        #region Template

        /// <summary>
        /// Applies the same colours, marker and grid settings to all three series and to axes 0 and
        /// 1. Every brush is cast to SolidColorBrush, so a template holding any other brush type
        /// throws InvalidCastException.
        /// </summary>
        private void ChargeTemplate(TemplateGrafico tg)
        {
            LineSeries ls1 = (LineSeries)chart.Series[0];
            LineSeries ls2 = (LineSeries)chart.Series[1];
            LineSeries ls3 = (LineSeries)chart.Series[2];

            chart.Series[2].Background = chart.Series[1].Background = chart.Series[0].Background = tg.BackgroundColor;
            chart.Axes[0].MajorGridlineColor = chart.Axes[1].MajorGridlineColor = ((SolidColorBrush)tg.GridLinesColor).Color;
            chart.Axes[0].MajorGridlineStyle = chart.Axes[1].MajorGridlineStyle = tg.GridLineStyle;
            chart.LegendBackground = ((SolidColorBrush)tg.LegendBackgroundColor).Color;
            chart.LegendBorder = ((SolidColorBrush)tg.LegendBorderColor).Color;
            ls3.Color = ls2.Color = ls1.Color = ((SolidColorBrush)tg.LineColor).Color;
            ls3.MarkerFill = ls2.MarkerFill = ls1.MarkerFill = ((SolidColorBrush)tg.MarkerColor).Color;
            ls3.MarkerSize = ls2.MarkerSize = ls1.MarkerSize = tg.MarkerSize;
            ls3.MarkerType = ls2.MarkerType = ls1.MarkerType = tg.MarkerType;
            chart.TextColor = ((SolidColorBrush)tg.TextsColor).Color;
        }

        #endregion


        #region Controlli click

        private void ShowCO2(object sender, RoutedEventArgs e)
        {
            // Hides the other two series and resets the axes, which drops any zoom or pan left
            // from the previous series.
            chart.Series[1].Visibility = chart.Series[2].Visibility = Visibility.Hidden;
            chart.Series[0].Visibility = Visibility.Visible;

            chart.ResetAllAxes();
        }

        private void ShowTemperature(object sender, RoutedEventArgs e)
        {
            chart.Series[0].Visibility = chart.Series[2].Visibility = Visibility.Hidden;
            chart.Series[1].Visibility = Visibility.Visible;

            chart.ResetAllAxes();
        }

        private void ShowHumidity(object sender, RoutedEventArgs e)
        {
            chart.Series[0].Visibility = chart.Series[1].Visibility = Visibility.Hidden;
            chart.Series[2].Visibility = Visibility.Visible;

            chart.ResetAllAxes();
        }

        /// <summary>
        /// Clearing activeReportPath matters because RealTime's close handler reopens the charts
        /// only when that path is non-empty.
        /// </summary>
        protected void MainScreen(object sender, RoutedEventArgs e)
        {
            MainWindow win = (Application.Current.MainWindow as MainWindow);
            win.ExportData.IsEnabled = win.MenuIndex.IsEnabled = win.MenuSave.IsEnabled = win.CloseCamp.IsEnabled = false;
            win.activeReportPath = "";
            win.Container.Children.Clear();
        }

        #endregion Controlli click

        /// <summary>
        /// A double-click restores the default zoom. Any exception is written to the log file and
        /// not rethrown.
        /// </summary>
        private void chart_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                chart.ResetAllAxes();
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
            }
        }

        private void tcChartsTables_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
            StatInfoCampaign chartsInfo = null;
            StatInfoCampaign tablesInfo = null;

            foreach (var child in spCharts.Children)
            {
                // Uses an exact type match, so a subclass of StatInfoCampaign would not be found.
                // The first match in each panel is used.
                Type type = child.GetType();

                if (type == typeof(StatInfoCampaign))
                {
                    chartsInfo = child as StatInfoCampaign;
                    break;
                }
            }

            foreach (var child in spTables.Children)
            {
                Type type = child.GetType();

                if (type == typeof(StatInfoCampaign))
                {
                    tablesInfo = child as StatInfoCampaign;
                    break;
                }
            }

            // Without a report path there are no notes to copy.
            if (chartsInfo == null || tablesInfo == null) return;

            // Index 0 means the chart tab is now shown, so its panel takes the values last edited
            // on the table tab. Otherwise the copy goes the other way.
            if(tcChartsTables.SelectedIndex == 0)
            {
                chartsInfo.tbCampaignName.Text = tablesInfo.tbCampaignName.Text;
                chartsInfo.tbOperator.Text = tablesInfo.tbOperator.Text;
                chartsInfo.tbPlace.Text = tablesInfo.tbPlace.Text;
                chartsInfo.tbComments.Text = tablesInfo.tbComments.Text;
            }
            else
            {
                tablesInfo.tbCampaignName.Text = chartsInfo.tbCampaignName.Text;
                tablesInfo.tbOperator.Text = chartsInfo.tbOperator.Text;
                tablesInfo.tbPlace.Text = chartsInfo.tbPlace.Text;
                tablesInfo.tbComments.Text = chartsInfo.tbComments.Text;
            }
		}
	}
}
