// Plain stand-in for the OxyPlot WPF chart controls (OxyPlot.Wpf is not served by any package
// registry): only the members the program uses. Each visible LineSeries is drawn as a polyline of
// its items' DataFieldX / DataFieldY properties, scaled into the plot; no ticks, labels or legend.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OxyPlot;
using OxyPlot.Axes;

[assembly: XmlnsDefinition("http://oxyplot.codeplex.com", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf
{
    /// <summary>
    /// In this stub Title, TextColor, the legend settings and the axes' gridline and font settings
    /// are stored but never drawn, and only bare lines appear. OxyPlot draws the title, legend,
    /// axes, labels and gridlines.
    /// </summary>
    public class Plot : Control
    {
        public ObservableCollection<Axis> Axes { get; } = new ObservableCollection<Axis>();
        public ObservableCollection<Series> Series { get; } = new ObservableCollection<Series>();
        public bool IsLegendVisible { get; set; }
        public LegendPosition LegendPosition { get; set; }
        public LegendPlacement LegendPlacement { get; set; }
        public Color LegendBorder { get; set; }
        public Color LegendBackground { get; set; }
        public Color TextColor { get; set; }
        public string Title { get; set; }

        public Plot()
        {
            Series.CollectionChanged += (s, e) =>
            {
                foreach (Series series in Series) series.Plot = this;
                InvalidateVisual();
            };
        }

        /// <summary>
        /// Here this only redraws, and any axis Minimum or Maximum still applies. OxyPlot's
        /// ResetAllAxes undoes zoom and pan.
        /// </summary>
        public void ResetAllAxes() { InvalidateVisual(); }

        /// <summary>
        /// In this stub updateData is ignored, and the items are read again on every draw whatever
        /// its value.
        /// </summary>
        public void RefreshPlot(bool updateData) { InvalidateVisual(); }

        public void SaveBitmap(string fileName) { SaveBitmap(fileName, 0, 0, null); }

        /// <summary>
        /// Renders the plot to a PNG; a width or height of 0 takes the plot's own size.
        /// </summary>
        public void SaveBitmap(string fileName, int width, int height, Brush background)
        {
            if (width <= 0) width = (int)(ActualWidth > 0 ? ActualWidth : Width);
            if (height <= 0) height = (int)(ActualHeight > 0 ? ActualHeight : Height);
            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                Draw(dc, new Size(width, height), background ?? Background);
            }
            RenderTargetBitmap bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (FileStream stream = File.Create(fileName))
            {
                encoder.Save(stream);
            }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            Draw(drawingContext, RenderSize, Background);
        }

        private void Draw(DrawingContext dc, Size size, Brush background)
        {
            dc.DrawRectangle(background ?? Brushes.White, null, new Rect(size));
            List<LineSeries> visible = Series.OfType<LineSeries>().Where(s => s.Visibility == Visibility.Visible).ToList();
            List<Point> all = visible.SelectMany(s => s.Points()).ToList();
            if (all.Count == 0) return;

            Axis xAxis = Axes.FirstOrDefault(a => a.Position == AxisPosition.Bottom);
            Axis yAxis = Axes.FirstOrDefault(a => a.Position == AxisPosition.Left);
            double xMin = Limit(xAxis, true, all.Min(p => p.X)), xMax = Limit(xAxis, false, all.Max(p => p.X));
            double yMin = Limit(yAxis, true, all.Min(p => p.Y)), yMax = Limit(yAxis, false, all.Max(p => p.Y));
            double xSpan = xMax > xMin ? xMax - xMin : 1, ySpan = yMax > yMin ? yMax - yMin : 1;

            foreach (LineSeries series in visible)
            {
                Point[] points = series.Points()
                    .Select(p => new Point((p.X - xMin) / xSpan * size.Width, size.Height - (p.Y - yMin) / ySpan * size.Height))
                    .ToArray();
                Pen pen = new Pen(new SolidColorBrush(series.Color), 1);
                for (int i = 1; i < points.Length; i++)
                    dc.DrawLine(pen, points[i - 1], points[i]);
            }
        }

        private static double Limit(Axis axis, bool minimum, double data)
        {
            double set = axis == null ? double.NaN : (minimum ? axis.Minimum : axis.Maximum);
            return double.IsNaN(set) ? data : set;
        }
    }

    public class Axis : FrameworkElement
    {
        public AxisPosition Position { get; set; }
        public Color MajorGridlineColor { get; set; }
        public LineStyle MajorGridlineStyle { get; set; }
        public double Minimum { get; set; } = double.NaN;
        public double Maximum { get; set; } = double.NaN;
        public double FontSize { get; set; }
    }

    public class LinearAxis : Axis
    {
    }

    public class DateTimeAxis : Axis
    {
        public DateTimeIntervalType IntervalType { get; set; }
        public string StringFormat { get; set; }
    }

    public class Series : ItemsControl
    {
        internal Plot Plot;
        public string Title { get; set; }
        public Color Color { get; set; } = Colors.Black;

        protected override void OnItemsChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            if (Plot != null) Plot.InvalidateVisual();
        }
    }

    public class LineSeries : Series
    {
        public string DataFieldX { get; set; }
        public string DataFieldY { get; set; }
        public Color MarkerFill { get; set; }
        public double MarkerSize { get; set; }
        /// <summary>
        /// Marker settings are ignored in this stub, which draws no markers, whereas OxyPlot draws
        /// them as set.
        /// </summary>
        public MarkerType MarkerType { get; set; }
        public bool CanTrackerInterpolatePoints { get; set; }

        /// <summary>
        /// The items' DataFieldX and DataFieldY properties, read by name; a DateTime counts as its ticks.
        /// </summary>
        internal IEnumerable<Point> Points()
        {
            if (string.IsNullOrEmpty(DataFieldX) || string.IsNullOrEmpty(DataFieldY)) yield break;
            foreach (object item in Items)
                yield return new Point(Value(item, DataFieldX), Value(item, DataFieldY));
        }

        private static double Value(object item, string field)
        {
            object value = item.GetType().GetProperty(field).GetValue(item);
            return value is DateTime date ? date.Ticks : Convert.ToDouble(value);
        }
    }
}
