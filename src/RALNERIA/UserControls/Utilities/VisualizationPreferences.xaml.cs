/*
 * A WPF control that previews chart appearance settings on a sample series and lets the user save
 * them or restore the defaults. The constructor fills the chart with a fixed sample line, scales
 * the chart to the primary screen, then loads the stored template into the pickers through
 * ChargeTemplate. The background-colour handler and the two combo-box handlers apply their value
 * straight to the preview series or axes and redraw it. Save builds a new template from the
 * current picker values. Each event handler catches exceptions and passes them to
 * Log.PendingError, so an error never leaves the handler.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using OxyPlot;
using RALNERIA.User_Code;

namespace RALNERIA.UserControls.Utilities
{
    /// <summary>
    /// Logica di interazione per VisualizationPreferences.xaml
    /// </summary>
    public partial class VisualizationPreferences : UserControl
    {
        #region Property

        #endregion

        #region Constructor

        public VisualizationPreferences()
        {
            InitializeComponent();

            //valori fittizi per il chart
            List<Punto> items = new List<Punto>();
            // i runs from 0 to 10, so the preview series gets eleven points on the line y = x.
            for (int i = 0; i < 11; i++)
            {
                Punto p = new Punto();
                p.X = i;
                p.Y = i;
                items.Add(p);
            }

            //dimensiono i controlli in base alle risoluzioni
            chart.Width = SystemParameters.PrimaryScreenWidth * chart.Width / 1920;
            // Sizes set in the designer are taken as relative to a 1920x1080 screen. For example,
            // on a 1280x720 screen a chart 600 wide becomes 1280 * 600 / 1920 = 400. If Width or
            // Height is not a number (NaN), the result is NaN too.
            chart.Height = SystemParameters.PrimaryScreenHeight * chart.Height / 1080;

            //carico il chart con i valori fittizi
            seriesChart.ItemsSource = items;

            //carico il template sulla visualizzazione
            ChargeTemplate(TemplateGrafico.Retrive());
        }

        #endregion

        #region Events

        /// <summary>
        /// Changes only the preview. The colour is stored only when Save_Click reads cpBackground.
        /// </summary>
        void cpBackground_SelectedColorChanged(object sender, RoutedPropertyChangedEventArgs<System.Windows.Media.Color> e)
        {
            try
            {
                //modifico il colore dell'area di sfondo
                seriesChart.Background = new SolidColorBrush(e.NewValue);

                //invalido il chart
                chart.RefreshPlot(false);
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
            }
        }

        /// <summary>
        /// Carica il template sulla visualizzazione del grafico
        /// </summary>
        /// <param name="tg"></param>
        void ChargeTemplate(TemplateGrafico tg)
        {
            try
            {
                // Each cast requires the template brush to be a SolidColorBrush. Any other brush
                // type throws InvalidCastException, which is logged, and the pickers after the
                // failing line keep their old values.
                cpBackground.SelectedColor = ((SolidColorBrush)tg.BackgroundColor).Color;
                cpGridColor.SelectedColor = ((SolidColorBrush)tg.GridLinesColor).Color;
                // Dash maps to index 0, Dot to 1 and every other style to 2. For a value to
                // survive a round trip through Save, the items of cbGridType must be in this order
                // and carry matching Tags.
                cbGridType.SelectedIndex = tg.GridLineStyle == LineStyle.Dash ? 0 : tg.GridLineStyle == LineStyle.Dot ? 1 : 2;
                cpLegendBackground.SelectedColor = ((SolidColorBrush)tg.LegendBackgroundColor).Color;
                cpLegendBorder.SelectedColor = ((SolidColorBrush)tg.LegendBorderColor).Color;
                cpLine.SelectedColor = ((SolidColorBrush)tg.LineColor).Color;
                cpMarker.SelectedColor = ((SolidColorBrush)tg.MarkerColor).Color;
                ntbMarkerSize.Value = tg.MarkerSize;
                // Circle maps to index 0, Square to 1 and any other marker type to 2, so the items
                // in cbMarkerType must follow this order.
                cbMarkerType.SelectedIndex = tg.MarkerType == MarkerType.Circle ? 0 : tg.MarkerType == MarkerType.Square ? 1 : 2;
                cpTextsColor.SelectedColor = ((SolidColorBrush)tg.TextsColor).Color;
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Grid style and marker type come from the Tag string of the selected combo item.
                // If SelectedItem is null, the cast throws, the error is logged and no success
                // message appears.
                TemplateGrafico.Save(new TemplateGrafico()
                {
                    BackgroundColor = new SolidColorBrush(cpBackground.SelectedColor),
                    GridLinesColor = new SolidColorBrush(cpGridColor.SelectedColor),
                    GridLineStyle = TemplateGrafico.GetLineStyle(((ComboBoxItem)cbGridType.SelectedItem).Tag.ToString()),
                    LegendBackgroundColor = new SolidColorBrush(cpLegendBackground.SelectedColor),
                    LegendBorderColor = new SolidColorBrush(cpLegendBorder.SelectedColor),
                    LineColor = new SolidColorBrush(cpLine.SelectedColor),
                    MarkerColor = new SolidColorBrush(cpMarker.SelectedColor),
                    MarkerSize = ntbMarkerSize.Value,
                    MarkerType = TemplateGrafico.GetMarkerType(((ComboBoxItem)cbMarkerType.SelectedItem).Tag.ToString()),
                    TextsColor = new SolidColorBrush(cpTextsColor.SelectedColor)
                });
                // Reached only when TemplateGrafico.Save returns without throwing. The text is
                // looked up by resource key.
                MessageBox.Show(this.FindResource("SalvataggioRiuscito").ToString());
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
            }
        }

        private void Default_Click(object sender, RoutedEventArgs e)
        {
            //creo e carico il template di default
            try
            {
                // Copies every Default* value into a new template and shows it in the pickers.
                // Nothing is saved until Save is pressed.
                TemplateGrafico tg = new TemplateGrafico();

                tg.BackgroundColor = tg.DefaultBackgroundColor;
                tg.GridLinesColor = tg.DefaultGridLinesColor;
                tg.GridLineStyle = tg.DefaultGridLineStyle;
                tg.LegendBackgroundColor = tg.DefaultLegendBackgroundColor;
                tg.LegendBorderColor = tg.DefaultLegendBorderColor;
                tg.LineColor = tg.DefaultLineColor;
                tg.MarkerColor = tg.DefaultMarkerColor;
                tg.MarkerSize = tg.DefaultMarkerSize;
                tg.MarkerType = tg.DefaultMarkerType;
                tg.TextsColor = tg.DefaultTextsColor;

                ChargeTemplate(tg);
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
            }
        }

        private void chart_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                //ripristino le scale originali sul grafico
                chart.ResetAllAxes();
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
            }
        }

        private void cbMarkerType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // The Tag string of the selected item is turned into a MarkerType by
                // TemplateGrafico.GetMarkerType.
                seriesChart.MarkerType = TemplateGrafico.GetMarkerType(((ComboBoxItem)cbMarkerType.SelectedItem).Tag.ToString());

                //invalido il chart
                chart.RefreshPlot(false);
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
            }
        }

        private void cbGridType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Both axes get the same style from the one selected Tag, so their grid lines
                // always match.
                xAxis.MajorGridlineStyle = TemplateGrafico.GetLineStyle(((ComboBoxItem)cbGridType.SelectedItem).Tag.ToString());
                yAxis.MajorGridlineStyle = TemplateGrafico.GetLineStyle(((ComboBoxItem)cbGridType.SelectedItem).Tag.ToString());

                //invalido il chart
                chart.RefreshPlot(false);
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
            }
        }

        #endregion

        #region Methods

        #endregion

        #region Class

        /// <summary>
        /// A sample point used as an item in the preview series' ItemsSource.
        /// </summary>
        class Punto
        {
            #region Property

            public int X { get; set; }
            public int Y { get; set; }

            #endregion
        }

        #endregion
    }
}
