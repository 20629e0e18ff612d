/*
 * Holds one recording read from a USB device: the start time split into separate fields, the
 * sampling time, the stop date, the units and the list of CO2, temperature and humidity readings.
 */
using System;
using System.Collections.Generic;

namespace RALNERIA.App_Code.data
{
	public class UsbRegistration
	{
		public int TestYear { get; set; }
		public int TestMonth { get; set; }
		public int TestDay { get; set; }
		public int TestHour { get; set; }
		public int TestMinute { get; set; }
		public int TestSecond { get; set; }
		public int SamplingTime { get; set; }
		/// <summary>
		/// Rebuilt from the six fields on each read. An invalid combination, such as month 0,
		/// throws ArgumentOutOfRangeException.
		/// </summary>
		public DateTime StartDate { get { return new DateTime(this.TestYear, this.TestMonth, this.TestDay, this.TestHour, this.TestMinute, this.TestSecond); } }
		public DateTime StopDate { get; set; }
		public int Units { get; set; }
		public List<UsbMeasurement> Misurazioni { get; set; }
	}

	public class UsbMeasurement
	{
		public float CO2Meas { get; set; }
		public float TMeas { get; set; }
		public float RHMeas { get; set; }
		public DateTime TimeIndex { get; set; }
	}
}
