/*
 * Builds OxyPlot WPF charts of CO2, temperature and humidity over time, each a single line series
 * with a date X axis and a linear Y axis. Every constructor goes through one of the two GetPlot
 * overloads, which style the plot from TemplateGrafico.Retrive. Each also wires a double-click
 * that resets the axes and sends any exception to Log.PendingError. The double-sized constructor
 * gives visible plots; the others give hidden ones. The (width, height, autosave) constructor also
 * hooks Loaded, so each plot is written to PNG once loaded, either through a save dialog or
 * straight to the temporary folder, then cropped.
 */
namespace RALNERIA.Compact
{
    using OxyPlot.Wpf;
    using RALNERIA.User_Code;
    using System;
    using System.Windows;
    using OxyPlot;
    using OxyPlot.Axes;
    using System.Windows.Media;
    using wcl;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using DateTimeAxis = OxyPlot.Wpf.DateTimeAxis;
    using LinearAxis = OxyPlot.Wpf.LinearAxis;
public class Chart
    {
        /// <summary>
        /// Filled by the first two constructors and left null by the multi-series one.
        /// </summary>
        public Plot plotCO2, plotTMP, plotHMD;
        /// <summary>
        /// Filled only by the multi-series constructor; null otherwise.
        /// </summary>
        public Plot[] plots;
        /// <summary>
        /// Gives visible plots with a transparent background and markers off, and attaches no
        /// Loaded handler, so nothing is saved. Integer sizes pick the other constructor, so this
        /// one is reached only with non-integer size arguments.
        /// </summary>
        public Chart(double width, double height)
        {
            plotCO2 = GetPlot("CO2", "CO2", width, height);
            plotCO2.MouseDoubleClick += delegate { try { plotCO2.ResetAllAxes(); } catch (Exception exc) { Log.PendingError(exc); } };
            plotTMP = GetPlot("Temperature", "T°", width, height);
            plotTMP.MouseDoubleClick += delegate { try { plotTMP.ResetAllAxes(); } catch (Exception exc) { Log.PendingError(exc); } };
            // The humidity title is the text of the "HR" resource looked up from the main window,
            // so Application.Current.MainWindow must exist and reach that resource, or
            // construction throws.
            plotHMD = GetPlot("Humidity", Application.Current.MainWindow.FindResource("HR").ToString(), width, height);
            plotHMD.MouseDoubleClick += delegate { try { plotHMD.ResetAllAxes(); } catch (Exception exc) { Log.PendingError(exc); } };
        }
        /// <summary>
        /// With autosave false each plot opens a save dialog when it loads; with autosave true it
        /// is saved and cropped into the temporary folder without a prompt. new Chart() gives 1000
        /// by 500 with the dialog.
        /// </summary>
        public Chart(int width = 1000, int height = 500, bool autosave = false)
        {
            plotCO2 = GetPlot("CO2", "CO2", width, height, autosave);
            if (!autosave) plotCO2.Loaded += new RoutedEventHandler(Plot_Loaded);
            else plotCO2.Loaded += new RoutedEventHandler(PlotAutosave_Loaded);
            plotCO2.MouseDoubleClick += delegate { try { plotCO2.ResetAllAxes(); } catch (Exception exc) { Log.PendingError(exc); } };
            plotTMP = GetPlot("Temperature", "T°", width, height, autosave);
            if (!autosave) plotTMP.Loaded += new RoutedEventHandler(Plot_Loaded);
            else plotTMP.Loaded += new RoutedEventHandler(PlotAutosave_Loaded);
            plotTMP.MouseDoubleClick += delegate { try { plotTMP.ResetAllAxes(); } catch (Exception exc) { Log.PendingError(exc); } };
            plotHMD = GetPlot("Humidity", Application.Current.MainWindow.FindResource("HR").ToString(), width, height, autosave);
            if (!autosave) plotHMD.Loaded += new RoutedEventHandler(Plot_Loaded);
            else plotHMD.Loaded += new RoutedEventHandler(PlotAutosave_Loaded);
            plotHMD.MouseDoubleClick += delegate { try { plotHMD.ResetAllAxes(); } catch (Exception exc) { Log.PendingError(exc); } };
        }

        //CHART A PIÙ SERIE
        public Chart(int nPlots, int width, int height)
        {
            // Plots repeat in the order CO2, Temperature, Humidity, so nPlots 5 yields CO2, T, H,
            // CO2, T. All are built in autosave style with unit-bearing titles, but no Loaded
            // handler is attached here.
            plots = new Plot[nPlots];

            bool c = true;
            bool tmp = false, hmd = false;
            for (int i = 0; i < nPlots; i++)
            {
                if (c)
                {
                    plots[i] = GetPlot("CO2", "CO2 (ppm)", width, height, true);

                    c = false;
                    tmp = true;
                }
                else if (tmp)
                {
                    plots[i] = GetPlot("Temperature", "T (°C)", width, height, true);

                    tmp = false;
                    hmd = true;
                }
                else if (hmd)
                {
                    // A "%" in the resource text becomes " (%)", so "X%" gives "X (%)".
                    plots[i] = GetPlot("Humidity", Application.Current.MainWindow.FindResource("HR").ToString().Replace("%"," (%)"), width, height, true);
                   
                    hmd = false;
                    c = true;
                }
                // The handler captures this copy because the for-loop variable is shared by all
                // closures; it would equal nPlots by the time any double-click fires, indexing
                // past the array.
                int index = i;
                plots[i].MouseDoubleClick += delegate { try { plots[index].ResetAllAxes(); } catch (Exception exc) { Log.PendingError(exc); } };
            }
        }
        #region Method --  GetPlot
        /// <summary>
        /// Autosave plots hide the legend, show the title on the plot and use marker size 2; other
        /// plots show the legend outside at left middle and use the template marker size. Both
        /// start Hidden. The SolidColorBrush casts throw if the template holds another brush type.
        /// </summary>
        private Plot GetPlot(string DataFieldY, string Title, int Width, int Height, bool autosave)
        {
            Plot MyPlot;
            TemplateGrafico tg = TemplateGrafico.Retrive();

            if (!autosave)
            {
                MyPlot = new Plot()
                {
                    Width = Width,
                    Height = Height,
                    IsLegendVisible = true,
                    LegendPosition = LegendPosition.LeftMiddle,
                    LegendPlacement = LegendPlacement.Outside,
                    LegendBorder = ((SolidColorBrush)tg.LegendBorderColor).Color,
                    LegendBackground = ((SolidColorBrush)tg.LegendBackgroundColor).Color,
                    Visibility = System.Windows.Visibility.Hidden
                };
            }
            else
            {
                MyPlot = new Plot()
                {
                    Width = Width,
                    Height = Height,
                    IsLegendVisible = false,
                    Title = Title,
                    Visibility = System.Windows.Visibility.Hidden
                };
            }
           

            DateTimeAxis dataX = new DateTimeAxis();
            LinearAxis data;

            // Every field gets a plain LinearAxis on the left; only the series binding depends on
            // DataFieldY.
            if (DataFieldY == "CO2") data = new LinearAxis();
            else if (DataFieldY == "Humidity") data = new LinearAxis();
            else data = new LinearAxis();

            dataX.FontSize = 8;
            dataX.Position = AxisPosition.Bottom;
            dataX.IntervalType = DateTimeIntervalType.Minutes;
            // Two-line tick labels: date above, time below.
            dataX.StringFormat = "yyyy/MM/dd\n   HH:mm:ss";
            dataX.MajorGridlineStyle = tg.GridLineStyle;
            dataX.MajorGridlineColor = ((SolidColorBrush)tg.GridLinesColor).Color;

            data.FontSize = 8;
            data.Position = AxisPosition.Left;
            data.MajorGridlineStyle = tg.GridLineStyle;
            data.MajorGridlineColor = ((SolidColorBrush)tg.GridLinesColor).Color;

            MyPlot.Axes.Add(dataX);
            MyPlot.Axes.Add(data);

            LineSeries serie = new LineSeries();
            serie.Background = tg.BackgroundColor;
            // Points come from the series' items source through a "Date" property for X and a
            // property named by DataFieldY, such as "CO2", for Y; the items source is set
            // elsewhere.
            serie.DataFieldX = "Date";
            serie.DataFieldY = DataFieldY;
            serie.Color = ((SolidColorBrush)tg.LineColor).Color;
            serie.CanTrackerInterpolatePoints = false;
            serie.MarkerFill = ((SolidColorBrush)tg.MarkerColor).Color;
            serie.MarkerType = tg.MarkerType;
            serie.MarkerSize = autosave ? 2 : tg.MarkerSize;
            serie.Title = Title;

            MyPlot.Series.Add(serie);


            return MyPlot;

        }
        /// <summary>
        /// Same axes and series as the int overload, but visible, transparent, legend shown, and
        /// markers off whatever the template marker type.
        /// </summary>
        private Plot GetPlot(string DataFieldY, string Title, double Width, double Height)
        {
            Plot MyPlot;
            TemplateGrafico tg = TemplateGrafico.Retrive();

            MyPlot = new Plot()
            {
                Width = Width,
                Height = Height,
                IsLegendVisible = true,
                LegendPosition = LegendPosition.LeftMiddle,
                LegendPlacement = LegendPlacement.Outside,
                LegendBorder = ((SolidColorBrush)tg.LegendBorderColor).Color,
                LegendBackground = ((SolidColorBrush)tg.LegendBackgroundColor).Color,
                Visibility = System.Windows.Visibility.Visible,
                Background = System.Windows.Media.Brushes.Transparent
            };

            DateTimeAxis dataX = new DateTimeAxis();
            LinearAxis data;

            if (DataFieldY == "CO2") data = new LinearAxis();
            else if (DataFieldY == "Humidity") data = new LinearAxis();
            else data = new LinearAxis();

            dataX.FontSize = 8;
            dataX.Position = AxisPosition.Bottom;
            dataX.IntervalType = DateTimeIntervalType.Minutes;
            dataX.StringFormat = "yyyy/MM/dd\n   HH:mm:ss";
            dataX.MajorGridlineStyle = tg.GridLineStyle;
            dataX.MajorGridlineColor = ((SolidColorBrush)tg.GridLinesColor).Color;

            data.FontSize = 8;
            data.Position = AxisPosition.Left;
            data.MajorGridlineStyle = tg.GridLineStyle;
            data.MajorGridlineColor = ((SolidColorBrush)tg.GridLinesColor).Color;

            MyPlot.Axes.Add(dataX);
            MyPlot.Axes.Add(data);

            LineSeries serie = new LineSeries();
            serie.Background = tg.BackgroundColor;
            serie.DataFieldX = "Date";
            serie.DataFieldY = DataFieldY;
            serie.Color = ((SolidColorBrush)tg.LineColor).Color;
            serie.CanTrackerInterpolatePoints = false;
            serie.MarkerFill = ((SolidColorBrush)tg.MarkerColor).Color;
            serie.MarkerType = MarkerType.None;
            serie.MarkerSize = tg.MarkerSize;
            serie.Title = Title;

            MyPlot.Series.Add(serie);


            return MyPlot;

        }
        #endregion

        #region Salvataggio Grafico
        /// <summary>
        /// Runs on every Loaded of a plot. It proposes the series title as file name in the last
        /// export folder; on confirmation it remembers the chosen folder and writes the PNG.
        /// </summary>
        private void Plot_Loaded(object sender, RoutedEventArgs e)
        {
            Plot plot = (Plot)sender;

            Microsoft.Win32.SaveFileDialog saveFB = new Microsoft.Win32.SaveFileDialog();
            saveFB.InitialDirectory = Xml.GetExportationPath();
            saveFB.Filter = "File (*.png)|*.png";
            saveFB.FileName = plot.Series[0].Title;

            if (saveFB.ShowDialog().Value)
            {
                // The folder is the full path with the file name removed: "C:\out\CO2.png" gives
                // "C:\out\".
                Xml.SetExportationPath(saveFB.FileName.Replace(saveFB.SafeFileName, ""));
                plot.SaveBitmap(saveFB.FileName, 0, 0, null);
            }
        }
        /// <summary>
        /// Writes the whole plot to title + "1.png" in the temporary folder, reads it back, and
        /// saves the 300×150 region starting at (68, 3) as title + ".png". For the CO2 plot that is
        /// CO21.png, then CO2.png. Clone fails if the saved image does not cover that region.
        /// </summary>
        private void PlotAutosave_Loaded(object sender, RoutedEventArgs e)
        {
            Plot plot = (Plot)sender;

            plot.SaveBitmap(Configuration.PathTemporaryFile + plot.Series[0].Title + "1.png", 0, 0, null);
            Rectangle rectangle = new Rectangle(68, 3, 300, 150);
            // The using blocks release the intermediate file and both bitmaps once the crop is
            // written.
            using (Bitmap img = Bitmap.FromFile(Configuration.PathTemporaryFile + plot.Series[0].Title + "1.png") as Bitmap)
            using (Bitmap crop = img.Clone(rectangle, img.PixelFormat))
                crop.Save(Configuration.PathTemporaryFile + plot.Series[0].Title + ".png");
        }
        #endregion
    }


}
