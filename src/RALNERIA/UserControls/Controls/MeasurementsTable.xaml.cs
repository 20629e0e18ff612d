/*
 * Builds a read-only measurements table in code. For each measurement it creates a horizontal row
 * of four styled labels (date, CO2, temperature and humidity) and appends the row to the table
 * panel declared in the XAML. Rows appear in list order.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace RALNERIA.UserControls.Controls
{
	/// <summary>
    /// Logica di interazione per MeasurementsTable.xaml
    /// </summary>
	public partial class MeasurementsTable : UserControl
	{
        private List<Measurement> means;

        public MeasurementsTable(List<Measurement> measurements)
		{
			InitializeComponent();
            means = measurements;
            
            for (int x = 0; x < means.Count; x++)
            {
                StackPanel sp = new StackPanel();
                Label l1 = new Label();
                Label l2 = new Label();
                Label l3 = new Label();
                Label l4 = new Label();

                sp.Orientation = Orientation.Horizontal;
                sp.VerticalAlignment = VerticalAlignment.Top;
                sp.HorizontalAlignment = HorizontalAlignment.Left;
                
                // Striping uses the 1-based row number, so the first item (x = 0) gets OddRowStyle
                // and the second gets EvenRowStyle.
                if ((x + 1) % 2 == 0) 
                    l1.Style = l2.Style = l3.Style = l4.Style = this.FindResource("EvenRowStyle") as Style;
                else
                    l1.Style = l2.Style = l3.Style = l4.Style = this.FindResource("OddRowStyle") as Style;

                // Only the first cell draws a left border and has a fixed width of 150. The other
                // cells draw right and bottom borders only, so neighbouring cells share one line.
                l1.BorderThickness = new System.Windows.Thickness(1, 0, 1, 1);
                l1.Width = 150; 
                l2.BorderThickness = l3.BorderThickness = l4.BorderThickness = new System.Windows.Thickness(0, 0, 1, 1);

                // Year-first format with a 24-hour time.
                l1.Content = means[x].Date.ToString("yyyy/MM/dd HH:mm:ss");
                l2.Content = means[x].CO2.ToString() + " ppm";
                // The unit value follows the degree sign, so a unit of C reads as 21.5 °C.
                l3.Content = means[x].Temperature + " °" + means[x].Unit;
                l4.Content = means[x].Humidity + "%";

                sp.Children.Add(l1);
                sp.Children.Add(l2);
                sp.Children.Add(l3);
                sp.Children.Add(l4);

                table.Children.Add(sp);
            }
		}
	}
}
