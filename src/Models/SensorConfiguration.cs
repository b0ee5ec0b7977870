namespace ZALVOLIX.Models;

using System.Globalization;
using System.Xml.Linq;

/// <summary>
/// Represents one analog sensor calibration record.
/// </summary>
public class SensorConfiguration
{
    /// <summary>Gets or sets the sensor number.</summary>
    public short Number { get; set; } = 1;
    /// <summary>Gets or sets the calibration sensor name.</summary>
    public string SensorName { get; set; } = "Sensor";
    /// <summary>Gets or sets the voltage lower bound.</summary>
    public double MinVolt { get; set; } = 0.0;
    /// <summary>Gets or sets the voltage upper bound.</summary>
    public double MaxVolt { get; set; } = 5.0;
    /// <summary>Gets or sets the calibrated output lower bound.</summary>
    public double MinVal { get; set; } = 0.0;
    /// <summary>Gets or sets the calibrated output upper bound.</summary>
    public double MaxVal { get; set; } = 15.0;
    /// <summary>Gets or sets the calibrated gain.</summary>
    public double Gain { get; set; } = 1.0;
    /// <summary>Gets or sets the calibrated offset.</summary>
    public double Offset { get; set; } = 0.0;

    /// <summary>
    /// Converts a raw 10-bit ADC value to a calibrated sensor value using a
    /// linear calibration formula.
    /// </summary>
    public double GetValueFromRaw(double rawCanBusValue)
    {
        // A 10-bit count over a 5 V reference: 1024 counts equal 5 V. For example, a raw value of
        // 512 gives 2.5 V.
        var voltsRead = (rawCanBusValue * 5000.0 / 1024.0) / 1000.0;
        // Only the span ratio is used. MinVolt and MinVal do not shift the result, and Offset
        // provides the shift instead. If MaxVolt equals MinVolt, the result is infinite.
        var valueScaled = voltsRead * ((MaxVal - MinVal) / (MaxVolt - MinVolt));
        return valueScaled * Gain + Offset;
    }

    /// <summary>
    /// Serialises the sensor in the legacy sensor XML shape.
    /// </summary>
    public XElement ToXml() => new(
        "sensor",
        new XAttribute("num", Number),
        new XAttribute("name", SensorName),
        new XElement("Gain", Gain),
        new XElement("Offset", Offset),
        new XElement("MinVolt", MinVolt),
        new XElement("MaxVolt", MaxVolt),
        new XElement("MinVal", MinVal),
        new XElement("MaxVal", MaxVal));

    /// <summary>
    /// Creates a sensor from a sensor XML element.
    /// </summary>
    public static SensorConfiguration FromXml(XElement element)
    {
        var sensor = new SensorConfiguration();
        // Each field falls back to its default if it is missing or does not parse. The doubles are
        // parsed invariantly, the form ToXml writes them in.
        TryParse(element.Attribute("num")?.Value, v => sensor.Number = short.Parse(v));
        TryParse(element.Attribute("name")?.Value, v => sensor.SensorName = v);
        TryParse(element.Element("Gain")?.Value, v => sensor.Gain = double.Parse(v, CultureInfo.InvariantCulture));
        TryParse(element.Element("Offset")?.Value, v => sensor.Offset = double.Parse(v, CultureInfo.InvariantCulture));
        TryParse(element.Element("MinVolt")?.Value, v => sensor.MinVolt = double.Parse(v, CultureInfo.InvariantCulture));
        TryParse(element.Element("MaxVolt")?.Value, v => sensor.MaxVolt = double.Parse(v, CultureInfo.InvariantCulture));
        TryParse(element.Element("MinVal")?.Value, v => sensor.MinVal = double.Parse(v, CultureInfo.InvariantCulture));
        TryParse(element.Element("MaxVal")?.Value, v => sensor.MaxVal = double.Parse(v, CultureInfo.InvariantCulture));
        return sensor;
    }

    /// <summary>
    /// Returns the default pressure sensor.
    /// </summary>
    public static SensorConfiguration DefaultPressureSensor() => new()
    {
        Number = 1,
        SensorName = "Pressure",
        Offset = -4.1,
        MinVolt = 0.5,
        MaxVolt = 3.2,
        MinVal = 0.0,
        MaxVal = 20.0,
    };

    /// <summary>
    /// All exceptions from assign are swallowed, so one bad field never aborts loading the rest of
    /// the sensor.
    /// </summary>
    private static void TryParse(string? value, Action<string> assign)
    {
        if (!string.IsNullOrEmpty(value))
        {
            try { assign(value); }
            catch { /* keep parsed defaults */ }
        }
    }
}
