using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using OxyPlot.Wpf;
using OxyPlot;
using RALNERIA.User_Code;

namespace RALNERIA.UserControls.Controls
{
    /// <summary>
    /// Logica di interazione per ChartsTables.xaml
    /// User control che presenta i le informazioni di un campionamento con grafici e tabelle
    /// </summary>
    public partial class ChartsTables : TabItem
    {
        #region COSTRUTTORE

        public ChartsTables(string path)
        {
            this.InitializeComponent();

            // The header shows only the text after the last backslash, so "C:\logs\a.txt" gives
            // "a.txt". With no backslash, LastIndexOf returns -1 and the whole path is kept.
            this.tbHeader.Text = path.Substring(path.LastIndexOf("\\") + 1);
            // The same list feeds the chart series, the table and both statistics panels.
            List<Measurement> ld = FileCO2.GetMeasurements(path);

            //Imposta le Serie di valori da mostrare nel grafico
            Series seriesCo2 = this.chart.Series[0];
            Series seriesTemp = this.chart.Series[1];
            Series seriesRH = this.chart.Series[2];
            
            //Imposta la fonte dei valori da mostrare
            seriesCo2.ItemsSource = ld;
            seriesTemp.ItemsSource = ld;
            seriesRH.ItemsSource = ld;

            //Riempie le tabelle
            MeasurementsTable mt = new MeasurementsTable(ld);
            mt.Margin = new Thickness(20, 20, 0, 50);
            this.spTables.Children.Add(mt);

            //Aggiunge i dati statistici
            this.spCharts.Children.Add(new StatInfoCampaign(ld, path));
            // A separate instance is needed because a WPF element can have only one parent, so the
            // same control cannot sit in both panels.
            this.spTables.Children.Add(new StatInfoCampaign(ld, path));

            //Imposta il template per i grafici
            this.ChargeTemplate(TemplateGrafico.Retrive());
        }

        #endregion
        #region METODI PRIVATI

        /// <summary>
        /// Cambia lo stile del grafico
        /// </summary>
        /// <param name="tg">Template da applicare</param>
        private void ChargeTemplate(TemplateGrafico tg)
        {    //Modifica le impostazioni della vista
            // Indexes follow the XAML order: series 0 is CO2, 1 is temperature and 2 is humidity;
            // axis 0 is the time axis and 1 is the value axis. Each brush cast throws if the
            // template does not return a SolidColorBrush.
            this.chart.Series[0].Background = this.chart.Series[1].Background = this.chart.Series[2].Background = tg.BackgroundColor;

            this.chart.Axes[0].MajorGridlineColor = this.chart.Axes[1].MajorGridlineColor = ((SolidColorBrush)tg.GridLinesColor).Color;
            this.chart.Axes[0].MajorGridlineStyle = this.chart.Axes[1].MajorGridlineStyle = tg.GridLineStyle;

            this.chart.LegendBackground = ((SolidColorBrush)tg.LegendBackgroundColor).Color;
            this.chart.LegendBorder = ((SolidColorBrush)tg.LegendBorderColor).Color;

            //Modifica le impostazioni dei singoli elementi
            this.chart.Series[0].Color = this.chart.Series[1].Color = this.chart.Series[2].Color = ((SolidColorBrush)tg.LineColor).Color;
            ((LineSeries)this.chart.Series[0]).MarkerFill = ((LineSeries)this.chart.Series[1]).MarkerFill = ((LineSeries)this.chart.Series[2]).MarkerFill = ((SolidColorBrush)tg.MarkerColor).Color;
            ((LineSeries)this.chart.Series[0]).MarkerSize = ((LineSeries)this.chart.Series[1]).MarkerSize = ((LineSeries)this.chart.Series[2]).MarkerSize = tg.MarkerSize;
            ((LineSeries)this.chart.Series[0]).MarkerType = ((LineSeries)this.chart.Series[1]).MarkerType = ((LineSeries)this.chart.Series[2]).MarkerType = tg.MarkerType;
            
            //Modifica il colore della scritta
            this.chart.TextColor = ((SolidColorBrush)tg.TextsColor).Color;
        }

        #endregion
        #region GESTORI DEGLI EVENTI

        /// <summary>
        /// Rende visibile solamente la serie di valori della CO2
        /// </summary>
        /// <param name="sender">Control che genera l'evento</param>
        /// <param name="e">Argomenti evento</param>
       private void ShowCO2(Object sender, RoutedEventArgs e)
        {
           this.chart.Series[1].Visibility = this.chart.Series[2].Visibility = Visibility.Hidden;
            this.chart.Series[0].Visibility = Visibility.Visible;
            // The zoom is reset so the newly shown series is not viewed through the zoom of the
            // previous one.
            this.chart.ResetAllAxes();
        }

       /// <summary>
       /// Rende visibile solamente la serie di valori della temperatura
       /// </summary>
       /// <param name="sender">Control che genera l'evento</param>
       /// <param name="e">Argomenti evento</param>
       private void ShowTemperature(Object sender, RoutedEventArgs e)
       {
           this.chart.Series[0].Visibility = this.chart.Series[2].Visibility = Visibility.Hidden;
           this.chart.Series[1].Visibility = Visibility.Visible;
           this.chart.ResetAllAxes();
       }

       /// <summary>
       /// Rende visibile solamente la serie di valori dell'umidità
       /// </summary>
       /// <param name="sender">Control che genera l'evento</param>
       /// <param name="e">Argomenti evento</param>
       private void ShowHumidity(Object sender, RoutedEventArgs e)
       {
           this.chart.Series[0].Visibility = this.chart.Series[1].Visibility = Visibility.Hidden;
           this.chart.Series[2].Visibility = Visibility.Visible;
           this.chart.ResetAllAxes();
       }

       /// <summary>
       /// Resetta lo zoom
       /// </summary>
       /// <param name="sender">Control che genera l'evento</param>
       /// <param name="e">Argomenti evento</param>
       private void chart_MouseDoubleClick(Object sender, MouseButtonEventArgs e)
       {    //Per evitare che quando non ci siano dati venga generata un Exception
           try
           {
               this.chart.ResetAllAxes();   //Resetta lo zoom
           }
           catch(Exception ex)  
           {
               Log.PendingError(ex);
           }
       }
       
        /// <summary>
       /// Chiude il campionamento selezionato
        /// </summary>
        /// <param name="sender">Control che genera l'evento</param>
        /// <param name="e">Argomenti evento</param>
       private void CloseFile_Click(Object sender, RoutedEventArgs e)
       {
           try
           {
               // Parent must be a TabControl. Otherwise the cast throws, the error is logged and
               // the tab stays open.
               TabControl tc = (TabControl)this.Parent;
               tc.Items.Remove(this);

               //Svuota l'area di elaborazione dei campionamenti se No c'è più nessuna tab
               if (tc.Items.Count == 0) ((MainWindow)Application.Current.MainWindow).Container.Children.Clear();
           }
           catch(Exception ex)
           {
               Log.PendingError(ex);
           }
       }
        #endregion
    }
}
