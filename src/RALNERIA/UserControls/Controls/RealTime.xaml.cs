/*
 * Shows live readings from one meter, reached either over Bluetooth or over USB depending on which
 * constructor builds the tab. Each constructor adds three charts, subscribes to its transport's
 * static raw-data event and starts a timer that sends a display request on every tick. The
 * matching handler ignores frames from other meters, switches to the UI thread, decodes CO2,
 * temperature, humidity and several status bytes, and updates the value texts and icon visibility.
 * Each decoded sample joins a history of at most 30 entries that is copied into the charts, and a
 * change of temperature unit converts the stored history first. On Unloaded the handler is
 * detached and the timer stopped, while the slider, refresh and close buttons adjust polling or
 * notify the owner.
 */
using System;

using System.Collections.Generic;

using System.Linq;

using System.Windows;

using System.Windows.Controls;


using RALNERIA.App_Code.service;

using System.Windows.Threading;

using System.IO.Ports;
using System.Management;
using System.Timers;

using RALNERIA.App_Code;
using RALNERIA.User_Code;
using RALNERIA.Compact;
namespace RALNERIA.UserControls.Controls
{
    public partial class RealTime : TabItem
    {
        /// <summary>
        /// Shared by both transports: each tick sends one display request, and the slider and
        /// Refresh change or restart it. Being a DispatcherTimer created with the control, its Tick
        /// handler runs on the UI thread.
        /// </summary>
        readonly DispatcherTimer timer = new DispatcherTimer();
        /// <summary>
        /// Bluetooth meter of this tab, set only by the Bluetooth constructor, so it stays null in
        /// a USB tab; Refresh relies on that to pick the transport.
        /// </summary>
        private Device d;
        /// <summary>
        /// USB counterpart of d, set only by the USB constructor and compared by reference in
        /// USB_RawDataReceived to ignore other meters.
        /// </summary>
        private USB.USBDevice usb;
        /// <summary>
        /// Holds the three plots that both constructors add to spCharts; each decode handler
        /// rebinds their first series to a fresh copy of the history.
        /// </summary>
        private Chart g;
        /// <summary>
        /// Rolling history of at most 30 decoded samples, oldest first, all in one temperature
        /// unit; it is read and written only inside the Dispatcher.Invoke callbacks and
        /// ConvertTemperature.
        /// </summary>
        List<Measurement> _measurements = new List<Measurement>();
        private bool CO2 = false;
        private bool TMP = false;
        private bool HUM = false;

        public delegate void RealTimeButtonEvent(RealTime rt);

        /// <summary>
        /// Raised by Close_Click with this tab as the argument, so the owner decides how to remove
        /// it; the tab does not close itself.
        /// </summary>
        public event RealTimeButtonEvent OnClose_Click;

        #region BLUETOOTH
        /// <summary>
        /// Bluetooth constructor: sizes and adds the charts, subscribes to raw data and asks for a
        /// first display only if the device is connected now, then starts one-second polling in
        /// every case. If the device is not connected here, no handler is attached, so this tab
        /// does not decode replies from later ticks.
        /// </summary>
        public RealTime(Device d)
        {
            InitializeComponent();

            this.tbHeaderName.Text = d.FriendlyName;

            // Scales a 500 by 250 chart from a 1920 by 1080 reference to the primary screen; on
            // 1280 by 720 this gives about 333 by 167.
            g = new Chart(SystemParameters.PrimaryScreenWidth * 500 / 1920, SystemParameters.PrimaryScreenHeight * 250 / 1080);

            spCharts.Children.Add(g.plotCO2);
            spCharts.Children.Add(g.plotTMP);
            spCharts.Children.Add(g.plotHMD);


            this.d = d;

            // The static event carries frames from every Bluetooth meter; the handler filters them
            // by address.
            if (BluetoothService.IsConnect(d))
            {
                BluetoothService.OnRawData += new BluetoothService.BluetoothRawDataReceived(BluetoothService_onRicezioneDati);
                // Immediate request so the display fills without waiting for the first tick.
                BluetoothService.SendCommandDisplay(d);
            }


            // Detaching with a new delegate instance works because delegates compare equal by
            // target and method; without this the static event would keep this tab referenced and
            // decoding after it leaves the tree.
            this.Unloaded += new RoutedEventHandler((sender, e) =>
            {
                BluetoothService.OnRawData -= new BluetoothService.BluetoothRawDataReceived(BluetoothService_onRicezioneDati);
                timer.Stop();
            });

            // Default polling period of one second; sliderInterval_ValueChanged replaces it.
            timer.Interval = new TimeSpan(0, 0, 1);
            timer.Tick += new EventHandler((sender, e) =>
            {
                try
                {
                    // When the device is not connected the tick does nothing and the timer keeps
                    // running, so polling resumes once it connects.
                    if (BluetoothService.IsConnect(d))
                    {
                        // A false return from SendCommandDisplay stops polling; Refresh starts the
                        // timer again.
                        if (!BluetoothService.SendCommandDisplay(d))
                            timer.Stop();
                    }


                }
                catch (Exception ex)
                {
                    // Stop is wrapped on its own so a failure there cannot keep the original error
                    // from being logged.
                    try { timer.Stop(); }
                    catch { }
                    Log.PendingError(ex);
                }
            });

            timer.Start();
        }

        /// <summary>
        /// Decodes one Bluetooth frame in which every byte value is sent as three ASCII digits, so
        /// the value at USB byte n sits at Buf[6 + 3*(n-4)] here: USB byte 13 is Buf[33..35] and
        /// byte 15 is Buf[39..41]. A 16-bit value is a low triplet plus a high triplet times 256.
        /// </summary>
        private void BluetoothService_onRicezioneDati(Device d, byte[] Buf)
        {
            try
            {
                // Dispatcher.Invoke runs the decode synchronously on the UI thread, where the text
                // blocks, charts and _measurements may be touched; an exception inside it, such as
                // an index past the end of a short frame, comes back to this call and is logged by
                // the catch below.
                Dispatcher.Invoke(new Action(() =>
                {
                    // Frames from other meters arrive on the same static event, so only those
                    // whose address matches this tab's device are decoded; the rest are dropped
                    // silently.
                    if (d.BTHDevice.Address.Equals(this.d.BTHDevice.Address))
                    {
                        Measurement m = new Measurement();
                        m.Date = DateTime.Now;
                        int strlen = 0;
                        int pmin = 0;
                        int pmax = 0;
                        
                        bool outofspec = false;
                       
                        // Each triplet becomes a number by subtracting '0' (48) from each
                        // character: bytes '0','4','5' give 0*100 + 4*10 + 5 = 45. A byte that is
                        // not a digit is not rejected; ':' for example counts as 10.
                        strlen = (int.Parse((Buf[33] - 48).ToString()) * 100 + int.Parse((Buf[34] - 48).ToString()) * 10 + int.Parse((Buf[35] - 48).ToString()));
                        int modes = (int.Parse((Buf[39] - 48).ToString()) * 100 + int.Parse((Buf[40] - 48).ToString()) * 10 + int.Parse((Buf[41] - 48).ToString()));

                        m.Unit = (strlen & 0x03) == 0x02 ? "°C" : "°F";
                        // The unit stored with the sample comes from bit 0x02 of the mode byte in
                        // Buf[39..41]: clear gives °C, set gives °F.
                        m.Unit = (modes & 0x02) == 0 ? "°C" : "°F";

                        // If the meter switched units since the last sample, the whole history is
                        // converted first so the charts never mix °C and °F values.
                        if(_measurements.Count > 0 && !_measurements[_measurements.Count - 1].Unit.Equals(m.Unit))
                            ConvertTemperature(m.Unit);

                        // CO2 reading: triplets "100" and "003" give 100 + 3*256 = 868, shown as
                        // is and stored as the sample's CO2.
                        strlen = (int.Parse((Buf[6] - 48).ToString()) * 100 + int.Parse((Buf[7] - 48).ToString()) * 10 + int.Parse((Buf[8] - 48).ToString()));
                        pmin = (int.Parse((Buf[9] - 48).ToString()) * 100 + int.Parse((Buf[10] - 48).ToString()) * 10 + int.Parse((Buf[11] - 48).ToString()));
                        pmax = strlen + pmin * 256;
                        this.CO2Value.Text = pmax.ToString();
                        m.CO2 = pmax;

                        // Temperature arrives in hundredths of a degree Celsius; integer division
                        // by 10 drops the last digit, so 2345 becomes 234, and inserting a
                        // separator before the last digit gives 23.4.
                        strlen = (int.Parse((Buf[12] - 48).ToString()) * 100 + int.Parse((Buf[13] - 48).ToString()) * 10 + int.Parse((Buf[14] - 48).ToString()));
                        pmin = (int.Parse((Buf[15] - 48).ToString()) * 100 + int.Parse((Buf[16] - 48).ToString()) * 10 + int.Parse((Buf[17] - 48).ToString()));
                        pmax = strlen + pmin * 256;
                        pmax = pmax / 10;

                        // The current culture's own separator, so the value parses in any culture.
                        string s = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;

                        m.Temperature = Convert.ToDouble(pmax.ToString().Insert(pmax.ToString().Length - 1, s));

                        if (m.Unit == "°F")
                        {
                            // In °F mode the Celsius value is converted: 23.4 gives 23.4*1.8 + 32
                            // = 74.12.
                            m.Temperature = m.Temperature * 1.8 + 32;
                        }

                        // Shown with one decimal and a dot whatever the culture: 74.12 shows as
                        // "74.1".
                        this.TempValue.Text = m.Temperature.ToString("F1").Replace(',', '.');

                        // Humidity follows the same layout and truncation: 4567 gives 456, shown
                        // as "45.6" with a dot, while the stored value uses the culture's
                        // separator so it parses back to 45.6.
                        strlen = (int.Parse((Buf[18] - 48).ToString()) * 100 + int.Parse((Buf[19] - 48).ToString()) * 10 + int.Parse((Buf[20] - 48).ToString()));
                        pmin = (int.Parse((Buf[21] - 48).ToString()) * 100 + int.Parse((Buf[22] - 48).ToString()) * 10 + int.Parse((Buf[23] - 48).ToString()));
                        pmax = strlen + pmin * 256;
                        pmax = pmax / 10;
                        this.UmiValue.Text = pmax.ToString().Insert(pmax.ToString().Length - 1, ".");

                        m.Humidity = Convert.ToDouble(pmax.ToString().Insert(pmax.ToString().Length - 1, s));

                        // Append then trim: the 31st sample pushes out the oldest, keeping the
                        // charts at 30 samples, about 30 seconds at the default interval.
                        _measurements.Add(m);

                        if (_measurements.Count > 30)
                            _measurements.RemoveAt(0);

                        // The charts get a new list of copies on each frame, with temperature
                        // rounded to one decimal through a culture round trip, so the plotted
                        // points are separate objects from the stored history that
                        // ConvertTemperature rewrites in place.
                        List<Measurement> _fake_measurements = new List<Measurement>();
                        foreach (Measurement measure in this._measurements)
                        {
                            Measurement tmp = new Measurement();
                            tmp.CO2 = measure.CO2;
                            tmp.Date = measure.Date;
                            tmp.Temperature = Convert.ToDouble(measure.Temperature.ToString("F1"));
                            tmp.Humidity = measure.Humidity;
                            tmp.Unit = measure.Unit;

                            _fake_measurements.Add(tmp);
                        }
                        // Only the first series of each plot is bound, and all three share the
                        // same copied list.
                        OxyPlot.Wpf.Series chCO2 = (OxyPlot.Wpf.Series)this.g.plotCO2.Series[0];
                        OxyPlot.Wpf.Series chTMP = (OxyPlot.Wpf.Series)this.g.plotTMP.Series[0];
                        OxyPlot.Wpf.Series chHMD = (OxyPlot.Wpf.Series)this.g.plotHMD.Series[0];
                        chHMD.ItemsSource = _fake_measurements;
                        chTMP.ItemsSource = chCO2.ItemsSource = _fake_measurements;


                        // RefreshPlot(true) redraws each plot with its newly assigned source.
                        this.g.plotCO2.RefreshPlot(true);
                        this.g.plotTMP.RefreshPlot(true);
                        this.g.plotHMD.RefreshPlot(true);

                        // First status byte, Buf[24..26], is a bit mask of icons: 128 EcoLogo, 64
                        // Al3Logo, 32 Al1Logo, 16 MinLogo, 4 MaxLogo, 2 PpmLogo, 1 Rh1Logo, and
                        // bit 8 sets outofspec. For example 130 shows EcoLogo and PpmLogo and
                        // hides the others.
                        strlen = (int.Parse((Buf[24] - 48).ToString()) * 100 + int.Parse((Buf[25] - 48).ToString()) * 10 + int.Parse((Buf[26] - 48).ToString()));

                        this.EcoLogo.Visibility = (strlen & 128) == 128 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                        this.Al1Logo.Visibility = (strlen & 32) == 32 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;          
                        this.Al3Logo.Visibility = (strlen & 64) == 64 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                        // HoldLogo is hidden on every frame, whatever the bits say.
                        this.HoldLogo.Visibility = System.Windows.Visibility.Hidden;

                        outofspec = (strlen & 8) == 8;

                        this.PpmLogo.Visibility = (strlen & 2) == 2 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                        this.Rh1Logo.Visibility = (strlen & 1) == 1 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;

                        this.MinLogo.Visibility = (strlen & 16) == 16 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                        this.MaxLogo.Visibility = (strlen & 4) == 4 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;

                        // Second status byte: 128 BatLogo, 64 MRECLogo, 32 PRECLogo, 16 BtLogo, 1
                        // FullMemLogo, and bits 2, 8 and 4 drive Smile1Logo, Smile2Logo and
                        // Smile3Logo.
                        strlen = (int.Parse((Buf[27] - 48).ToString()) * 100 + int.Parse((Buf[28] - 48).ToString()) * 10 + int.Parse((Buf[29] - 48).ToString()));

                        this.BatLogo.Visibility = (strlen & 128) == 128 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                        this.MRECLogo.Visibility = (strlen & 64) == 64 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                        this.PRECLogo.Visibility = (strlen & 32) == 32 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                        this.BtLogo.Visibility = (strlen & 16) == 16 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                        this.FullMemLogo.Visibility = (strlen & 1) == 1 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;

                        this.Smile1Logo.Visibility = (strlen & 2) == 2 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                        this.Smile2Logo.Visibility = (strlen & 8) == 8 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                        this.Smile3Logo.Visibility = (strlen & 4) == 4 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;

                        // Third status byte, one icon per bit from 128 (RhUpLogo) down to 1
                        // (Co2DownLogo).
                        strlen = (int.Parse((Buf[30] - 48).ToString()) * 100 + int.Parse((Buf[31] - 48).ToString()) * 10 + int.Parse((Buf[32] - 48).ToString()));

                        this.RhUpLogo.Visibility = (strlen & 128) == 128 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                        this.RhLogo.Visibility = (strlen & 64) == 64 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                        this.RhDownLogo.Visibility = (strlen & 32) == 32 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;

                        this.MaxDownLogo.Visibility = (strlen & 16) == 16 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                        this.TUpLogo.Visibility = (strlen & 8) == 8 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                        this.TDownLogo.Visibility = (strlen & 4) == 4 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                        this.MinDownLogo.Visibility = (strlen & 2) == 2 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                        this.Co2DownLogo.Visibility = (strlen & 1) == 1 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;

                        // The byte at Buf[33..35] is read again for its icons; bits 0x0C and 0x03
                        // drive two separate unit labels.
                        strlen = (int.Parse((Buf[33] - 48).ToString()) * 100 + int.Parse((Buf[34] - 48).ToString()) * 10 + int.Parse((Buf[35] - 48).ToString()));


                        this.Co2Logo.Visibility = (strlen & 128) == 128 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                        this.Co2UpLogo.Visibility = (strlen & 64) == 64 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                        this.SignalLogo.Visibility = (strlen & 32) == 32 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                        // TLogo1 uses bits 0x0C: 0x04 shows °C, 0x08 shows °F, and 0x00 or 0x0C
                        // hide it; TLogo uses bits 0x03 the same way, 0x02 for °C and 0x03 for °F.
                        // For 134 (128+4+2), Co2Logo shows and both labels read °C.
                        this.TLogo1.Visibility = ((strlen & 0xc) == 0x04 || (strlen & 0xc) == 0x08) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                        this.TLogo1.Text = ((strlen & 0xc) == 0x04) ? "°C" : "°F";
                        this.TLogo.Visibility = ((strlen & 0x03) == 0x02 || (strlen & 0x03) == 0x03) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                        this.TLogo.Text = ((strlen & 0x03) == 0x02) ? "°C" : "°F";

                        strlen = (int.Parse((Buf[36] - 48).ToString()) * 100 + int.Parse((Buf[37] - 48).ToString()) * 10 + int.Parse((Buf[38] - 48).ToString()));

                        // mode selects an alternate layout of the three big values; 0 keeps the
                        // values decoded above.
                        int mode = 0;

                        strlen = (int.Parse((Buf[39] - 48).ToString()) * 100 + int.Parse((Buf[40] - 48).ToString()) * 10 + int.Parse((Buf[41] - 48).ToString()));

                        // A mode needs bit 32, then the first set bit among 16, 8 and 4 gives 1, 2
                        // or 3: 56 (32+16+8) gives 1, 40 gives 2, 36 gives 3, and 16 without 32
                        // gives 0.
                        if ((strlen & 32) == 32)
                        {
                            if ((strlen & 16) == 16) mode = 1;
                            else if ((strlen & 8) == 8) mode = 2;
                            else if ((strlen & 4) == 4) mode = 3;
                        }

                        strlen = (int.Parse((Buf[39] - 48).ToString()) * 100 + int.Parse((Buf[40] - 48).ToString()) * 10 + int.Parse((Buf[41] - 48).ToString()));

                        strlen = (int.Parse((Buf[42] - 48).ToString()) * 100 + int.Parse((Buf[43] - 48).ToString()) * 10 + int.Parse((Buf[44] - 48).ToString()));
                        pmin = (int.Parse((Buf[45] - 48).ToString()) * 100 + int.Parse((Buf[46] - 48).ToString()) * 10 + int.Parse((Buf[47] - 48).ToString()));
                        pmax = strlen + pmin * 256;
                        // Mode 1 replaces the temperature and humidity texts with raw integers
                        // from Buf[54..59] and Buf[48..53], with no scaling or unit conversion;
                        // the stored sample and charts keep the values decoded above.
                        if (mode == 1)
                        {
                            strlen = (int.Parse((Buf[54] - 48).ToString()) * 100 + int.Parse((Buf[55] - 48).ToString()) * 10 + int.Parse((Buf[56] - 48).ToString()));
                            pmin = (int.Parse((Buf[57] - 48).ToString()) * 100 + int.Parse((Buf[58] - 48).ToString()) * 10 + int.Parse((Buf[59] - 48).ToString()));
                            pmax = strlen + pmin * 256;
                            this.TempValue.Text = Convert.ToDouble(pmax).ToString();

                            strlen = (int.Parse((Buf[48] - 48).ToString()) * 100 + int.Parse((Buf[49] - 48).ToString()) * 10 + int.Parse((Buf[50] - 48).ToString()));
                            pmin = (int.Parse((Buf[51] - 48).ToString()) * 100 + int.Parse((Buf[52] - 48).ToString()) * 10 + int.Parse((Buf[53] - 48).ToString()));
                            pmax = strlen + pmin * 256;
                            this.UmiValue.Text = Convert.ToDouble(pmax).ToString();
                        }

                        strlen = (int.Parse((Buf[60] - 48).ToString()) * 100 + int.Parse((Buf[61] - 48).ToString()) * 10 + int.Parse((Buf[62] - 48).ToString()));
                        pmin = (int.Parse((Buf[63] - 48).ToString()) * 100 + int.Parse((Buf[64] - 48).ToString()) * 10 + int.Parse((Buf[65] - 48).ToString()));
                        pmax = strlen + pmin * 256;
                        // Mode 3 moves the current temperature text into the CO2 field, then shows
                        // Buf[72..77] as temperature and Buf[66..71] as humidity in hundredths,
                        // converted to °F when the sample's unit is °F.
                        if (mode == 3)
                        {
                            this.CO2Value.Text = this.TempValue.Text;

                            strlen = (int.Parse((Buf[72] - 48).ToString()) * 100 + int.Parse((Buf[73] - 48).ToString()) * 10 + int.Parse((Buf[74] - 48).ToString()));
                            pmin = (int.Parse((Buf[75] - 48).ToString()) * 100 + int.Parse((Buf[76] - 48).ToString()) * 10 + int.Parse((Buf[77] - 48).ToString()));
                            pmax = strlen + pmin * 256;

                            // Hundredths with a dot: 2350 gives "23.5", and 2300 gives "23", which
                            // the next line pads to "23.0". Only a two-character result is padded,
                            // so 500 stays "5".
                            this.TempValue.Text = (Convert.ToDouble(pmax) / 100).ToString().Replace(',', '.');
                            if (this.TempValue.Text.Length == 2) this.TempValue.Text += ".0";

                            if(m.Unit == "°F")
                            {
                                // Parsing with the invariant culture matches the dot forced above;
                                // 23.5 gives 23.5*1.8 + 32 = 74.3, shown as "74.3".
                                this.TempValue.Text = (Convert.ToDouble(this.TempValue.Text, System.Globalization.CultureInfo.InvariantCulture) * 1.8 + 32).ToString("F1").Replace(',', '.');
                            }

                            strlen = (int.Parse((Buf[66] - 48).ToString()) * 100 + int.Parse((Buf[67] - 48).ToString()) * 10 + int.Parse((Buf[68] - 48).ToString()));
                            pmin = (int.Parse((Buf[69] - 48).ToString()) * 100 + int.Parse((Buf[70] - 48).ToString()) * 10 + int.Parse((Buf[71] - 48).ToString()));
                            pmax = strlen + pmin * 256;

                            this.UmiValue.Text = (Convert.ToDouble(pmax) / 100).ToString().Replace(',', '.');
                            if (this.UmiValue.Text.Length == 2) this.UmiValue.Text += ".0";

                            if (m.Unit == "°F")
                            {
                                // The same Fahrenheit formula is applied to the humidity text in
                                // this mode.
                                this.UmiValue.Text = (Convert.ToDouble(this.UmiValue.Text, System.Globalization.CultureInfo.InvariantCulture) * 1.8 + 32).ToString("F1").Replace(',', '.');
                            }

                        }

                        strlen = (int.Parse((Buf[78] - 48).ToString()) * 100 + int.Parse((Buf[79] - 48).ToString()) * 10 + int.Parse((Buf[80] - 48).ToString()));
                        pmin = (int.Parse((Buf[81] - 48).ToString()) * 100 + int.Parse((Buf[82] - 48).ToString()) * 10 + int.Parse((Buf[83] - 48).ToString()));
                        pmax = strlen + pmin * 256;
                        // Mode 2 moves the current humidity text into the CO2 field and shows
                        // Buf[90..95] as temperature and Buf[84..89] as humidity, in hundredths,
                        // with no Fahrenheit conversion.
                        if (mode == 2)
                        {
                            this.CO2Value.Text = this.UmiValue.Text;

                            strlen = (int.Parse((Buf[90] - 48).ToString()) * 100 + int.Parse((Buf[91] - 48).ToString()) * 10 + int.Parse((Buf[92] - 48).ToString()));
                            pmin = (int.Parse((Buf[93] - 48).ToString()) * 100 + int.Parse((Buf[94] - 48).ToString()) * 10 + int.Parse((Buf[95] - 48).ToString()));
                            pmax = strlen + pmin * 256;

                            this.TempValue.Text = (Convert.ToDouble(pmax) / 100).ToString().Replace(',', '.');

                            if (this.TempValue.Text.Length == 2) this.TempValue.Text += ".0";

                            strlen = (int.Parse((Buf[84] - 48).ToString()) * 100 + int.Parse((Buf[85] - 48).ToString()) * 10 + int.Parse((Buf[86] - 48).ToString()));
                            pmin = (int.Parse((Buf[87] - 48).ToString()) * 100 + int.Parse((Buf[88] - 48).ToString()) * 10 + int.Parse((Buf[89] - 48).ToString()));
                            pmax = strlen + pmin * 256;

                            this.UmiValue.Text = (Convert.ToDouble(pmax) / 100).ToString().Replace(',', '.');

                            if (this.UmiValue.Text.Length == 2) this.UmiValue.Text += ".0";
                        }

                        // Shown once a frame decodes to the end; a frame that throws partway
                        // leaves the panel as it was.
                        this.Display.Visibility = System.Windows.Visibility.Visible;
                    }
                }));
            }
            catch (Exception ex)
            {
                // Errors are logged, not rethrown, so one bad frame does not stop later ones from
                // being decoded.
                Log.PendingError(ex);
            }
        }
        #endregion

        #region USB
        /// <summary>
        /// USB constructor: same chart setup and one-second polling as the Bluetooth one, but it
        /// subscribes to USB.RawDataReceived whether or not the device is connected and sends no
        /// immediate request, so the first request goes out on the first tick.
        /// </summary>
        public RealTime(USB.USBDevice device)
        {
            InitializeComponent();

            // Header is a fixed prefix followed by the text USB.RapidRequest returns for this
            // device.
            this.tbHeaderName.Text = "CA1510_" + USB.RapidRequest(device);

            g = new Chart(SystemParameters.PrimaryScreenWidth * 500 / 1920, SystemParameters.PrimaryScreenHeight * 250 / 1080);
            spCharts.Children.Add(g.plotCO2);
            spCharts.Children.Add(g.plotTMP);
            spCharts.Children.Add(g.plotHMD);

            this.usb = device;

            // The static event serves every USB meter and command; USB_RawDataReceived filters
            // both.
            USB.RawDataReceived += new USB.USBRawDataReceived(USB_RawDataReceived);

            this.Unloaded += new RoutedEventHandler((sender, e) =>
            {
                // Same detach-by-equal-delegate pattern as the Bluetooth constructor, with the
                // timer stopped alongside.
                USB.RawDataReceived -= new USB.USBRawDataReceived(USB_RawDataReceived);
                timer.Stop();
            });

            timer.Interval = new TimeSpan(0, 0, 1);
            timer.Tick += new EventHandler((sender, e) =>
            {
                try
                {
                    // Polling sends the display request only while the device is connected, and a
                    // failed send does not stop the timer. Only an exception does.
                    if (USB.IsConnect(device))
                    {                           
                        USB.SendCommand(device, USB.USBCommands.Cmd_Get_Display);
                    }
                }
                catch (Exception ex)
                {
                    try { timer.Stop(); }
                    catch { }
                    Log.PendingError(ex);
                }
            });

            timer.Start();
        }
        /// <summary>
        /// Decodes one USB frame. Every field is a raw byte, and 16-bit values are low byte first.
        /// Only display replies of this tab's meter are decoded; other meters and file downloads
        /// raise the same event.
        /// </summary>
        void USB_RawDataReceived(USB.USBDevice device, USB.USBCommands command, byte[] message)
        {
            // Filtering happens before switching to the UI thread, so frames for other meters or
            // commands cost no dispatcher call; the device is compared by reference with the one
            // given to the constructor.
            if (device != usb || command != USB.USBCommands.Cmd_Get_Display) return;
            try
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    Measurement m = new Measurement();
                    m.Date = DateTime.Now;
                    int strlen = 0;
                    int pmin = 0;
                    int pmax = 0;
                    
                    bool outofspec = false;

                    strlen = message[13];
                    int modes = message[15];

                    m.Unit = (strlen & 0x03) == 0x02 ? "°C" : "°F";
                    // Unit from bit 0x02 of message[15], the same rule as the Bluetooth frame.
                    m.Unit = (modes & 0x02) == 0 ? "°C" : "°F";

                    if (_measurements.Count > 0 && !_measurements[_measurements.Count - 1].Unit.Equals(m.Unit))
                        ConvertTemperature(m.Unit);

                    // CO2 from message[4] low and message[5] high: 100 and 3 give 868.
                    pmax = message[4] + message[5] * 256;
                    this.CO2Value.Text = Convert.ToDouble(pmax).ToString();
                    m.CO2 = pmax;

                    pmax = message[6] + message[7] * 256;
                    // Temperature in hundredths without the truncation used on the Bluetooth path:
                    // 2346 gives 23.46, stored as is and shown as "23.5", or as "74.2" in °F
                    // (23.46*1.8 + 32 = 74.228).
                    m.Temperature = Convert.ToDouble(pmax) / 100;

                    if (m.Unit == "°F")
                        m.Temperature = m.Temperature * 1.8 + 32;

                    this.TempValue.Text = m.Temperature.ToString("F1").Replace(',', '.');

                    pmax = message[8] + message[9] * 256;
                    // Humidity text keeps both decimals: 4567 shows "45.67", while 4500 shows "45"
                    // and is padded to "45.0"; the stored humidity is 45.67 with no rounding.
                    this.UmiValue.Text = (Convert.ToDouble(pmax) / 100).ToString().Replace(',', '.');
                    if (this.UmiValue.Text.Length == 2) this.UmiValue.Text += ".0";

                    m.Humidity = Convert.ToDouble(pmax) / 100;

                    // Same 30-sample trim and copy-for-chart step as the Bluetooth handler; the
                    // copy rounds temperature to one decimal for the chart.
                    _measurements.Add(m);

                    if (_measurements.Count > 30)
                        _measurements.RemoveAt(0);

                    List<Measurement> _fake_measurements = new List<Measurement>();
                    foreach (Measurement measure in this._measurements)
                    {
                        Measurement tmp = new Measurement();
                        tmp.CO2 = measure.CO2;
                        tmp.Date = measure.Date;
                        tmp.Temperature = Convert.ToDouble(measure.Temperature.ToString("F1"));
                        tmp.Humidity = measure.Humidity;
                        tmp.Unit = measure.Unit;

                        _fake_measurements.Add(tmp);
                    }
                    OxyPlot.Wpf.Series chCO2 = (OxyPlot.Wpf.Series)this.g.plotCO2.Series[0];
                    OxyPlot.Wpf.Series chTMP = (OxyPlot.Wpf.Series)this.g.plotTMP.Series[0];
                    OxyPlot.Wpf.Series chHMD = (OxyPlot.Wpf.Series)this.g.plotHMD.Series[0];
                    chHMD.ItemsSource = _fake_measurements;
                    chTMP.ItemsSource = chCO2.ItemsSource = _fake_measurements;

                    this.g.plotCO2.RefreshPlot(true);
                    this.g.plotTMP.RefreshPlot(true);
                    this.g.plotHMD.RefreshPlot(true);

                    // message[10], [11], [12] and [13] carry the same icon bits as Buf[24..26],
                    // [27..29], [30..32] and [33..35] in the Bluetooth frame.
                    strlen = message[10];

                    this.EcoLogo.Visibility = (strlen & 128) == 128 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                    this.Al1Logo.Visibility = (strlen & 32) == 32 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                    this.Al3Logo.Visibility = (strlen & 64) == 64 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                    this.HoldLogo.Visibility = System.Windows.Visibility.Hidden;
                    outofspec = (strlen & 8) == 8;

                    this.PpmLogo.Visibility = (strlen & 2) == 2 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                    this.Rh1Logo.Visibility = (strlen & 1) == 1 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;

                    this.MinLogo.Visibility = (strlen & 16) == 16 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                    this.MaxLogo.Visibility = (strlen & 4) == 4 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;

                    strlen = message[11];

                    // BatLogo is hidden on every USB frame, while the Bluetooth path shows it for
                    // bit 128.
                    this.BatLogo.Visibility = Visibility.Hidden;
                    this.MRECLogo.Visibility = (strlen & 64) == 64 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                    this.PRECLogo.Visibility = (strlen & 32) == 32 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                    this.BtLogo.Visibility = (strlen & 16) == 16 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                    this.FullMemLogo.Visibility = (strlen & 1) == 1 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;

                    this.Smile1Logo.Visibility = (strlen & 2) == 2 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                    this.Smile2Logo.Visibility = (strlen & 8) == 8 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                    this.Smile3Logo.Visibility = (strlen & 4) == 4 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;

                    strlen = message[12];

                    this.RhUpLogo.Visibility = (strlen & 128) == 128 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                    this.RhLogo.Visibility = (strlen & 64) == 64 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                    this.RhDownLogo.Visibility = (strlen & 32) == 32 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;

                    this.MaxDownLogo.Visibility = (strlen & 16) == 16 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                    this.TUpLogo.Visibility = (strlen & 8) == 8 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                    this.TDownLogo.Visibility = (strlen & 4) == 4 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                    this.MinDownLogo.Visibility = (strlen & 2) == 2 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                    this.Co2DownLogo.Visibility = (strlen & 1) == 1 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;

                    strlen = message[13];


                    this.Co2Logo.Visibility = (strlen & 128) == 128 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                    this.Co2UpLogo.Visibility = (strlen & 64) == 64 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                    this.SignalLogo.Visibility = (strlen & 32) == 32 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                    this.TLogo1.Visibility = ((strlen & 0xc) == 0x04 || (strlen & 0xc) == 0x08) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                    this.TLogo1.Text = ((strlen & 0xc) == 0x04) ? "°C" : "°F";
                    this.TLogo.Visibility = ((strlen & 0x03) == 0x02 || (strlen & 0x03) == 0x03) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                    this.TLogo.Text = ((strlen & 0x03) == 0x02) ? "°C" : "°F";

                    strlen = message[15];

                    int mode = 0;

                    strlen = message[15];

                    // Same mode rule as the Bluetooth frame, read from message[15].
                    if ((strlen & 32) == 32)
                    {
                        if ((strlen & 16) == 16) mode = 1;
                        else if ((strlen & 8) == 8) mode = 2;
                        else if ((strlen & 4) == 4) mode = 3;
                    }

                    strlen = message[15];

                    pmin = message[16] + message[17] * 256;

                    // Mode 1 shows raw integers from message[20..21] as temperature and
                    // message[18..19] as humidity, leaving the sample and charts unchanged.
                    if (mode == 1)
                    {
                        pmin = message[20] + message[21] * 256;
                        this.TempValue.Text = Convert.ToDouble(pmin).ToString();

                        pmin = message[18] + message[19] * 256;
                        this.UmiValue.Text = Convert.ToDouble(pmin).ToString();
                    }

                    pmin = message[22] + message[23] * 256;
                    // Mode 3: the CO2 field takes the temperature text, then message[26..27] and
                    // message[24..25] are shown in hundredths, converted to °F when the unit is
                    // °F.
                    if (mode == 3)
                    {
                        this.CO2Value.Text = this.TempValue.Text;

                        pmin = message[26] + message[27] * 256;

                        this.TempValue.Text = (Convert.ToDouble(pmin) / 100).ToString().Replace(',', '.');
                        if (this.TempValue.Text.Length == 2) this.TempValue.Text += ".0";

                        if (m.Unit == "°F")
                        {
                            this.TempValue.Text = (Convert.ToDouble(this.TempValue.Text, System.Globalization.CultureInfo.InvariantCulture) * 1.8 + 32).ToString("F1").Replace(',', '.');
                        }

                        pmin = message[24] + message[25] * 256;

                        this.UmiValue.Text = (Convert.ToDouble(pmin) / 100).ToString().Replace(',', '.');
                        if (this.UmiValue.Text.Length == 2) this.UmiValue.Text += ".0";

                        if (m.Unit == "°F")
                        {
                            this.UmiValue.Text = (Convert.ToDouble(this.UmiValue.Text, System.Globalization.CultureInfo.InvariantCulture) * 1.8 + 32).ToString("F1").Replace(',', '.');
                        }
                    }

                    pmin = message[28] + message[29] * 256;
                    // Mode 2: the CO2 field takes the humidity text, then message[32..33] is shown
                    // as temperature and message[30..31] as humidity, in hundredths without °F
                    // conversion.
                    if (mode == 2)
                    {
                        this.CO2Value.Text = this.UmiValue.Text;
                        pmin = message[32] + message[33] * 256;

                        this.TempValue.Text = (Convert.ToDouble(pmin) / 100).ToString().Replace(',', '.');

                        if (this.TempValue.Text.Length == 2) this.TempValue.Text += ".0";

                        pmin = message[30] + message[31] * 256;

                        this.UmiValue.Text = (Convert.ToDouble(pmin) / 100).ToString().Replace(',', '.');

                        if (this.UmiValue.Text.Length == 2) this.UmiValue.Text += ".0";
                    }

                    this.Display.Visibility = System.Windows.Visibility.Visible;
                }));
            }
            catch(Exception ex)
            {
                Log.PendingError(ex);
            }
        }
        #endregion

        /// <summary>
        /// The slider value is taken as minutes, since the four-argument TimeSpan is days, hours,
        /// minutes, seconds: 5 gives five minutes, and zero falls back to one second.
        /// Convert.ToInt32 rounds half to even, so 2.5 gives 2 minutes.
        /// </summary>
        void sliderInterval_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                if(sliderInterval.Value != 0)
                    timer.Interval = new TimeSpan(0, 0, Convert.ToInt32(sliderInterval.Value), 0);
                else
                    timer.Interval = new TimeSpan(0, 0, 1);
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
            }
        }

        /// <summary>
        /// Manual refresh stops the timer, sends one display request now and starts it again, so
        /// the next automatic request comes a full interval later. d is tested first and is null in
        /// a USB tab, which then takes the USB branch; if neither device is connected the timer is
        /// left as it was.
        /// </summary>
        void Refresh(object sender, RoutedEventArgs e)
        {
            try
            {
                if (d != null && BluetoothService.IsConnect(d))
                {
                    timer.Stop();
                    BluetoothService.SendCommandDisplay(d);
                    timer.Start();
                }
                else if(usb != null && USB.IsConnect(usb))
                {
                    timer.Stop();
                    USB.SendCommand(usb, USB.USBCommands.Cmd_Get_Display);
                    timer.Start();
                }
            }
            catch (Exception ex)
            {
                Log.PendingError(ex);
            }
        }

        /// <summary>
        /// Rewrites every stored temperature in place into the unit named by unita, rounding each
        /// to one decimal through a culture string round trip: 77 °F becomes 25.0 °C and 25 °C
        /// becomes 77.0 °F. Any string other than "°C" converts to Fahrenheit. Callers use it only
        /// when the newest stored sample's unit differs from the incoming one.
        /// </summary>
        void ConvertTemperature(string unita)
        {
            if (unita.Equals("°C"))
            {
                for (int i = 0; i < _measurements.Count; i++)
                {
                    _measurements[i].Temperature = Convert.ToDouble(((_measurements[i].Temperature - 32) / 1.8).ToString("F1"));
                } 
            }
            else
            {
                for (int i = 0; i < _measurements.Count; i++)
                    _measurements[i].Temperature = Convert.ToDouble((_measurements[i].Temperature * 1.8 + 32).ToString("F1"));
            }
        }

        /// <summary>
        /// Same formula the handlers apply inline: 25 gives 77.
        /// </summary>
        double ConvertToFahrenheit(double temp)
        {
            return temp * 1.8 + 32;
        }
        
        /// <summary>
        /// Removes every child of the main window's Container panel.
        /// </summary>
        protected void MainScreen(object sender, RoutedEventArgs e)
        {
            //Riporto alla schermata iniziale

            MainWindow main = Application.Current.MainWindow as MainWindow;
            main.Container.Children.Clear();
        }

        /// <summary>
        /// Raises OnClose_Click when it has subscribers; with none, the click does nothing.
        /// </summary>
        protected void Close_Click(object sender, RoutedEventArgs e)
        {
            if (OnClose_Click != null)
                OnClose_Click(this);
        }
    }
}
