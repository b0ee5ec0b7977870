namespace ZALVOLIX.Models;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

/// <summary>
/// A named test made up of ordered phases, with timing shared by every phase.
/// </summary>
public class TestDefinition
{
    /// <summary>
    /// These element names make up the XML schema. Renaming them breaks reading of files already
    /// saved.
    /// </summary>
    internal const string XmlTest = "Test";
    internal const string XmlPhase = "Fase";
    internal const string XmlSends = "Sends";
    internal const string XmlReady = "Ready";
    internal const string XmlReceives = "Receives";
    internal const string XmlResult = "Result";
    internal const string XmlMeasure = "Measure";

    /// <summary>
    /// Gets or sets the ordered list of test phases.
    /// </summary>
    public List<PhaseDefinition> Phases { get; set; } = [];

    /// <summary>
    /// Gets or sets the conditioning duration in seconds.
    /// </summary>
    public int ConditioningTimeSec { get; set; }

    /// <summary>
    /// Gets or sets the measurement duration in seconds.
    /// </summary>
    public int MeasurementTimeSec { get; set; }

    /// <summary>
    /// Gets or sets the samples per second.
    /// </summary>
    public double MeasurementsPerSecond { get; set; }

    /// <summary>
    /// Gets or sets the test name shown by the bench.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// The XML date and time format.
    /// </summary>
    public const string TimestampFormat = "yyyy/MM/dd/ HH:mm:ss";

    /// <summary>
    /// Gets or sets the presentation order for this test.
    /// </summary>
    public int Order { get; set; }

    /// <summary>
    /// Gets a value indicating whether at least one phase is enabled for execution.
    /// </summary>
    public bool HasActivePhase() => Phases.Any(p => p.Enabled);

    /// <summary>
    /// Gets a value indicating whether any phase has result acquisition configured.
    /// </summary>
    public bool HasResults() => Phases.Any(p => p.ReceiveResults());

    /// <summary>
    /// Calculates the estimated total execution time in seconds.
    /// </summary>
    public int EstimatedTotalSeconds()
    {
        // Each enabled phase counts conditioning plus measurement plus a fixed 5 s allowance. For
        // example, two enabled phases with 10 s and 20 s give 70.
        var totalSec = 0;
        foreach (var phase in Phases)
        {
            if (phase.Enabled)
            {
                totalSec += ConditioningTimeSec + MeasurementTimeSec + 5;
            }
        }

        return totalSec;
    }

    /// <summary>
    /// Serialises the full test definition to XML.
    /// </summary>
    public XElement ToXml()
    {
        var element = new XElement(
            XmlTest,
            new XAttribute("name", Name),
            new XAttribute("Tacond", ConditioningTimeSec),
            new XAttribute("Tmeasur", MeasurementTimeSec),
            new XAttribute("MeasurePerSecond", MeasurementsPerSecond),
            new XAttribute("orden", Order));

        foreach (var phase in Phases)
        {
            element.Add(phase.ToXml());
        }

        return element;
    }

    /// <summary>
    /// Creates a test definition from XML, including its phases.
    /// </summary>
    public static TestDefinition FromXml(XElement element)
    {
        // Every attribute is required. A missing one throws NullReferenceException. Only
        // MeasurePerSecond is parsed as invariant, and the integers use the current culture.
        var testDef = new TestDefinition
        {
            Name = element.Attribute("name")!.Value,
            ConditioningTimeSec = int.Parse(element.Attribute("Tacond")!.Value),
            MeasurementTimeSec = int.Parse(element.Attribute("Tmeasur")!.Value),
            MeasurementsPerSecond = double.Parse(element.Attribute("MeasurePerSecond")!.Value, CultureInfo.InvariantCulture),
            Order = int.Parse(element.Attribute("orden")!.Value),
        };

        // Phases are added in document order, and Order is not used to sort them.
        foreach (var phaseElement in element.Elements(XmlPhase))
        {
            testDef.Phases.Add(PhaseDefinition.FromXml(phaseElement));
        }

        return testDef;
    }
}
