namespace ZALVOLIX.Models;

using System.Globalization;
using System.Xml.Linq;

/// <summary>
/// Represents a configurable test parameter used in test phases.
/// </summary>
public class TestParameter
{
    /// <summary>
    /// Initializes a new test parameter.
    /// </summary>
    public TestParameter()
    {
    }

    /// <summary>
    /// Initializes a new test parameter with explicit values.
    /// </summary>
    public TestParameter(string name, double value, double tolerance)
    {
        Name = name;
        Value = value;
        Tolerance = tolerance;
    }

    /// <summary>
    /// Gets or sets the parameter name.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the target value.
    /// </summary>
    public double Value { get; set; }

    /// <summary>
    /// Gets or sets the tolerance allowed around the target value.
    /// </summary>
    public double Tolerance { get; set; }

    /// <summary>
    /// Gets or sets the evaluated test result attached to this parameter.
    /// </summary>
    public TestResult? Result { get; set; }

    /// <summary>
    /// Creates a copy of this parameter with the same name, value, and tolerance.
    /// </summary>
    public TestParameter Clone() => new(Name, Value, Tolerance);

    /// <summary>
    /// The parameter name becomes the element name, so it must be a valid XML name or XElement
    /// throws.
    /// </summary>
    internal XElement ToXml()
    {
        var element = new XElement(
            Name,
            new XAttribute("value", Value),
            new XAttribute("tolerance", Tolerance));

        // A parameter with no result is written without a Result child, which keeps configuration
        // files free of measurement data.
        if (Result != null)
        {
            element.Add(Result.ToXml());
        }

        return element;
    }

    /// <summary>
    /// The value and tolerance attributes are required and are read with the invariant culture.
    /// ToXml writes them with the current culture, so they only match under a culture that uses '.'
    /// as the decimal separator.
    /// </summary>
    internal static TestParameter FromXml(XElement element)
    {
        var parameter = new TestParameter(
            element.Name.LocalName,
            double.Parse(element.Attribute("value")!.Value, CultureInfo.InvariantCulture),
            double.Parse(element.Attribute("tolerance")!.Value, CultureInfo.InvariantCulture));

        // Only the first Result child is loaded.
        var resultElement = element.Element(TestDefinition.XmlResult);
        if (resultElement != null)
        {
            parameter.Result = TestResult.FromXml(resultElement);
        }

        return parameter;
    }
}
