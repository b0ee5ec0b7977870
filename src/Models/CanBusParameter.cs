namespace ZALVOLIX.Models;

using System;
using System.Globalization;
using System.Xml.Linq;

/// <summary>
/// Represents one calibrated CAN signal definition.
/// </summary>
public class CanBusParameter
{
    /// <summary>Gets or sets the CAN message identifier.</summary>
    public uint MessageId { get; set; }
    /// <summary>Gets or sets the high data byte index.</summary>
    public ushort ByteH { get; set; }
    /// <summary>Gets or sets the low data byte index.</summary>
    public ushort ByteL { get; set; }
    /// <summary>Gets or sets the first calibration coefficient.</summary>
    public double P1 { get; set; }
    /// <summary>Gets or sets the second calibration coefficient.</summary>
    public double P2 { get; set; }
    /// <summary>Gets or sets the third calibration coefficient.</summary>
    public double P3 { get; set; }
    /// <summary>Gets or sets the fourth calibration coefficient.</summary>
    public double P4 { get; set; }
    /// <summary>Gets or sets the fifth calibration coefficient.</summary>
    public double P5 { get; set; }
    /// <summary>Gets or sets the sixth calibration coefficient.</summary>
    public double P6 { get; set; }
    /// <summary>Gets or sets a value indicating whether calibration is disabled.</summary>
    public bool DisableCalibration { get; set; }
    /// <summary>Gets or sets the current logical parameter value.</summary>
    public double Value { get; set; }
    /// <summary>Gets or sets a value indicating whether this parameter must be transmitted.</summary>
    public bool NeedsUpdate { get; set; }
    /// <summary>Gets or sets a value indicating whether the parameter is received rather than sent.</summary>
    public bool IsReceive { get; set; }
    /// <summary>Gets or sets the legacy parameter identifier.</summary>
    public uint ID { get => MessageId; set => MessageId = value; }

    /// <summary>
    /// Converts the raw CAN reading to the calibrated logical value.
    /// </summary>
    public double GetTransformResult()
    {
        // Received signals run the inverse of the transmit formula below, so the raw CAN reading
        // in Value is turned back into a logical value. With identity calibration (P1=1, P4=1, the
        // rest 0) both branches return Value unchanged.
        if (IsReceive)
        {
            // The divisor can reach zero for some coefficient sets, and then the double result is
            // infinity or NaN rather than an exception.
            return (-P2 - P4 * P5 - P4 * P6 + (P4 * Value)) / (P1 + P3 * P5 + (P3 * P6) - (P3 * Value));
        }

        // Transmit form is (P1*v+P2)/(P3*v+P4)+P5+P6. For example, P1=2, P2=1, P3=0, P4=1 with v=3
        // gives 7.
        return ((P1 * Value) + P2) / ((P3 * Value) + P4) + P5 + P6;
    }

    /// <summary>
    /// Converts a logical value using transmit calibration.
    /// </summary>
    public double GetTransmitValue() => GetTransformResult();

    /// <summary>
    /// Defines identity calibration used for disabled parameters.
    /// </summary>
    public void SetIdentityCalibration()
    {
        // P1=1, P4=1 and everything else 0 makes both formulas return Value unchanged.
        P1 = 1.0;
        P2 = 0.0;
        P3 = 0.0;
        P4 = 1.0;
        P5 = 0.0;
        P6 = 0.0;
        DisableCalibration = true;
    }

    /// <summary>
    /// Creates a parameter from an XML CAN-bus element.
    /// </summary>
    public static CanBusParameter FromXml(XElement xe)
    {
        // busid is read as hex without a prefix, so "1A0" becomes 416; without busid, the "id" that
        // ToXml writes is read. A missing "send" attribute, or any value other than "true", makes
        // the parameter a received one.
        var parameter = new CanBusParameter
        {
            Name = xe.Name.LocalName,
            MessageId = uint.Parse(xe.Attribute("busid")?.Value ?? xe.Attribute("id")?.Value ?? "0", NumberStyles.HexNumber),
            ByteH = ushort.Parse(xe.Attribute("byteh")?.Value ?? "0"),
            ByteL = ushort.Parse(xe.Attribute("bytel")?.Value ?? "0"),
            Type = int.Parse(xe.Attribute("type")?.Value ?? "0"),
            IsReceive = !string.Equals(xe.Attribute("send")?.Value, "true", StringComparison.OrdinalIgnoreCase),
            Alpha = ParseDecimal(xe.Attribute("filter")?.Value, 1.0),
            DisableCalibration = string.Equals(xe.Attribute("disableparams")?.Value, "true", StringComparison.OrdinalIgnoreCase),
        };

        // With calibration disabled, any p1..p6 attributes present in the XML are ignored.
        if (parameter.DisableCalibration)
        {
            parameter.SetIdentityCalibration();
        }
        else
        {
            // The defaults P1=1 and P4=1 keep the divisor at 1 when attributes are missing, so a
            // partly specified element still behaves as identity.
            parameter.P1 = ParseDecimal(xe.Attribute("p1")?.Value, 1.0);
            parameter.P2 = ParseDecimal(xe.Attribute("p2")?.Value, 0.0);
            parameter.P3 = ParseDecimal(xe.Attribute("p3")?.Value, 0.0);
            parameter.P4 = ParseDecimal(xe.Attribute("p4")?.Value, 1.0);
            parameter.P5 = ParseDecimal(xe.Attribute("p5")?.Value, 0.0);
            parameter.P6 = ParseDecimal(xe.Attribute("p6")?.Value, 0.0);
        }

        return parameter;
    }

    /// <summary>
    /// Empty or missing text gives the fallback. Malformed text still throws a FormatException.
    /// </summary>
    private static double ParseDecimal(string? value, double fallback)
    {
        if (string.IsNullOrEmpty(value))
        {
            return fallback;
        }

        // A comma decimal separator is accepted, so "0,5" parses as 0.5 whatever the machine
        // culture is.
        return double.Parse(value.Replace(',', '.'), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Serialises the parameter to its XML element.
    /// </summary>
    public XElement ToXml()
    {
        // This writes the bench form that ConfigurationService reads back: the identifier as "id"
        // and the send flag. FromXml reads it back too, with the type.
        var element = new XElement(
            Name,
            new XAttribute("id", MessageId.ToString("X")),
            new XAttribute("send", !IsReceive),
            new XAttribute("type", Type),
            new XAttribute("byteh", ByteH),
            new XAttribute("bytel", ByteL),
            new XAttribute("filter", Alpha),
            new XAttribute("disableparams", DisableCalibration));

        // Coefficients are left out when calibration is disabled. On reload, the disableparams
        // flag restores identity calibration.
        if (!DisableCalibration)
        {
            element.Add(
                new XAttribute("p1", P1),
                new XAttribute("p2", P2),
                new XAttribute("p3", P3),
                new XAttribute("p4", P4),
                new XAttribute("p5", P5),
                new XAttribute("p6", P6));
        }

        return element;
    }

    /// <summary>
    /// Gets or sets the logical parameter name.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the logical parameter type code.
    /// </summary>
    public int Type { get; set; } = 0;

    /// <summary>
    /// Gets or sets the low-pass coefficient used by selected signals.
    /// </summary>
    public double Alpha { get; set; } = 1.0;
}
