/*
 * Tab host that opens one real-time panel for each connected Bluetooth device and one more for a
 * connected USB device. Each panel's close event removes its own tab. Closing the last tab gives
 * the main window back to its earlier state and reopens the active report's charts if there is
 * one.
 */
using RALNERIA.App_Code;
using RALNERIA.UserControls.Controls;
using RALNERIA.UserControls.Visualization;
using System.Windows;
using System.Windows.Controls;
using RALNERIA.User_Code;
using RALNERIA.App_Code.service;

namespace RALNERIA.UserControls.Tools
{
	/// <summary>
	/// Interaction logic for RealTime.xaml
	/// </summary>
	public partial class RealTime : UserControl
	{		
		public RealTime()
		{
			this.InitializeComponent();

            foreach (var device in BluetoothService.CurrentDeviceList)
            {
                if(BluetoothService.IsConnect(device))
                {
                    Controls.RealTime rt = new Controls.RealTime(device);
                    rt.OnClose_Click += new Controls.RealTime.RealTimeButtonEvent(rt_OnClose_Click);
                    tcRealTime.Items.Add(rt);
                }
            }

            // The null check short-circuits, so IsConnect is never called without a device.
            if (USB.Device != null && USB.IsConnect(USB.Device))
            {
                Controls.RealTime rt = new Controls.RealTime(USB.Device);
                rt.OnClose_Click += new Controls.RealTime.RealTimeButtonEvent(rt_OnClose_Click);
                tcRealTime.Items.Add(rt);
            }
        }

        void rt_OnClose_Click(Controls.RealTime rt)
        {
            // Tabs are matched by reference, so only the panel that raised the event is removed.
            for (int i = 0; i < tcRealTime.Items.Count; i++)
            {
                if(tcRealTime.Items[i] == rt)
                {
                    tcRealTime.Items.RemoveAt(i);
                    break;
                }
            }

            // With no tabs left the language menu is enabled again, and a non-empty
            // activeReportPath reopens Charts on tab index 0.
            if(tcRealTime.Items.Count == 0)
            {
                MainWindow win = (Application.Current.MainWindow as MainWindow);

                win.miLanguages.IsEnabled = true;

                //Main window cancella il controllo dal contenitore
                win.Container.Children.Clear();
                if (!string.IsNullOrEmpty(win.activeReportPath))
                {
                    win.Container.Children.Clear();
                    win.Container.Children.Add(new Visualization.Charts(win.activeReportPath, 0));                    
                }
            }
            
        }

        protected void MainScreen(object sender, RoutedEventArgs e)
        {
            // Only clears the container. Unlike the close handler, it does not enable the language
            // menu again.
            MainWindow win = (Application.Current.MainWindow as MainWindow);

            win.Container.Children.Clear();
        }
	}
}
