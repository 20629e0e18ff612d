using System;

/// <summary>
/// Una misura del registratore: data, CO2 (ppm), temperatura, umidità e unità della temperatura
/// </summary>
public class Measurement
{
    public DateTime Date { get; set; }
    public int CO2 { get; set; }
    public double Temperature { get; set; }
    public double Humidity { get; set; }
    public string Unit { get; set; }
}
