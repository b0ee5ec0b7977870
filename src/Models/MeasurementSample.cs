using System.Globalization;
using System.Xml.Linq;

namespace ZALVOLIX.Models;

/// <summary>
/// One recorded measurement over a log session: a value plus its timestamp.
/// </summary>
public class MeasurementSample
{
    /// <summary>Sample value. Unconstrained — samples can be positive, zero or negative.</summary>
    public double Value { get; set; }

    /// <summary>Timestamp text stored with the sample.</summary>
    public string Timestamp { get; set; } = string.Empty;

    // -----------------------------------------------------------------------
    //  File round-trip
    // -----------------------------------------------------------------------
    internal XElement ToXml() => new(
        TestDefinition.XmlMeasure,
        new XAttribute("value", Value),
        new XAttribute("time", Timestamp));

    /// <summary>
    /// XAttribute writes the double with invariant formatting, so parsing with InvariantCulture
    /// reads it back under any locale. A missing value attribute throws, while a missing time
    /// attribute gives an empty timestamp.
    /// </summary>
    internal static MeasurementSample FromXml(XElement element) => new()
    {
        Value = double.Parse(element.Attribute("value")!.Value, CultureInfo.InvariantCulture),
        Timestamp = element.Attribute("time")?.Value ?? string.Empty,
    };
}
