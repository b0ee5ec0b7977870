namespace ZALVOLIX.Models;

using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;

/// <summary>
/// Represents the evaluated result of a measured test parameter.
/// </summary>
public class TestResult
{
    /// <summary>
    /// Gets or sets all measurement samples for a completed result.
    /// </summary>
    public List<MeasurementSample> Samples { get; set; } = [];

    /// <summary>
    /// Gets or sets the arithmetic mean of the samples.
    /// </summary>
    public double Average { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the result passed tolerance evaluation.
    /// </summary>
    public bool Passed { get; set; }

    /// <summary>
    /// Gets or sets the test type, such as UP, PFP, or numeric.
    /// </summary>
    public string TestType { get; set; } = string.Empty;

    /// <summary>
    /// Appends a sample to the current result.
    /// </summary>
    public void AddSample(MeasurementSample sample) => Samples.Add(sample);

    /// <summary>
    /// Clears all stored samples.
    /// </summary>
    public void Clear() => Samples.Clear();

    /// <summary>
    /// Evaluates samples against a test specification.
    /// </summary>
    public void Evaluate(double expected, double tolerance, double upExtension = 0.0, double pfpExtension = 0.0)
    {
        // With no samples the result fails, and Average keeps its previous value.
        if (Samples.Count == 0)
        {
            Passed = false;
            return;
        }

        double sum = 0.0;
        foreach (var sample in Samples)
        {
            sum += sample.Value;
        }

        // Rounding to two decimals happens before the bound checks, so a value just outside a
        // bound can round inside it.
        Average = Math.Round(sum / Samples.Count, 2);

        if (TestType == Models.TestType.Up)
        {
            // UP and PFP scale the tolerance band outward by the extension factor. For example,
            // expected 10, tolerance 1 and extension 0.08 give 8.28 to 11.88.
            var upperBound = (expected + tolerance) * (1.0 + upExtension);
            var lowerBound = (expected - tolerance) * (1.0 - upExtension);
            Passed = Average >= lowerBound && Average <= upperBound;
        }
        else if (TestType == Models.TestType.Pfp)
        {
            var upperBound = (expected + tolerance) * (1.0 + pfpExtension);
            var lowerBound = (expected - tolerance) * (1.0 - pfpExtension);
            Passed = Average >= lowerBound && Average <= upperBound;
        }
        else
        {
            // Any other type uses a plain symmetric band of expected ± tolerance.
            Passed = Math.Abs(Average - expected) <= tolerance;
        }
    }

    /// <summary>
    /// The average and result are written with the current culture, but FromXml reads the average
    /// as invariant.
    /// </summary>
    internal XElement ToXml()
    {
        var resultElement = new XElement(
            TestDefinition.XmlResult,
            new XAttribute("average", Average),
            new XAttribute("result", Passed),
            new XAttribute("testtype", TestType));

        foreach (var sample in Samples)
        {
            resultElement.Add(sample.ToXml());
        }

        return resultElement;
    }

    /// <summary>
    /// Every child element is treated as a sample, whatever its name.
    /// </summary>
    internal static TestResult FromXml(XElement element)
    {
        var result = new TestResult
        {
            Passed = bool.Parse(element.Attribute("result")!.Value),
            Average = double.Parse(element.Attribute("average")!.Value, CultureInfo.InvariantCulture),
            TestType = element.Attribute("testtype")?.Value ?? string.Empty,
        };

        foreach (var measureElement in element.Elements())
        {
            result.Samples.Add(MeasurementSample.FromXml(measureElement));
        }

        return result;
    }
}
