namespace ZALVOLIX.Models;

using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

/// <summary>
/// Represents a single phase within a pump test.
/// </summary>
public class PhaseDefinition
{
    /// <summary>
    /// Gets or sets the phase name shown by the bench.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets a value indicating whether this phase is executed when its parent test starts.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Gets or sets a value indicating whether the phase passed. New phases start as passed.
    /// </summary>
    public bool Success { get; set; } = true;

    /// <summary>
    /// Gets or sets a value indicating whether this phase is critical.
    /// </summary>
    public bool IsCritical { get; set; }

    /// <summary>
    /// Gets or sets the phase order within its test.
    /// </summary>
    public int Order { get; set; }

    /// <summary>
    /// Gets or sets the readiness criteria.
    /// </summary>
    public List<TestParameter> Readies { get; set; } = [];

    /// <summary>
    /// Gets or sets the command output or target parameters.
    /// </summary>
    public List<TestParameter> Sends { get; set; } = [];

    /// <summary>
    /// Gets or sets the measured input parameters.
    /// </summary>
    public List<TestParameter> Receives { get; set; } = [];

    /// <summary>
    /// Gets or sets status bit indexes recorded for this phase.
    /// </summary>
    public List<int> ErrorBits { get; set; } = [];

    /// <summary>
    /// Gets the RPM send parameter when the phase configures one.
    /// </summary>
    public TestParameter? GetRpmSetpoint() => this.Sends.FirstOrDefault(tp => tp.Name == BenchParameterNames.Rpm);

    /// <summary>
    /// Records a reported status bit once.
    /// </summary>
    public void RecordErrorBit(int bit)
    {
        // Duplicate bits are ignored, and the list keeps first-report order.
        if (!this.ErrorBits.Contains(bit))
        {
            this.ErrorBits.Add(bit);
        }
    }

    /// <summary>
    /// Clears transient results for a repeated execution or a cancelled run.
    /// Configured ranges and setpoints remain intact.
    /// </summary>
    public void ClearResults()
    {
        // The received results, the pass flag and the recorded status bits are reset, so a rerun
        // starts as a new phase does.
        foreach (var parameter in this.Receives)
        {
            parameter.Result = null;
        }

        this.Success = true;
        this.ErrorBits.Clear();
    }

    /// <summary>
    /// A null Receives list counts as having no results.
    /// </summary>
    internal bool ReceiveResults() => this.Receives?.Count > 0;

    internal XElement ToXml()
    {
        // Enabled and Success are not written, so every phase loads back as enabled and passed.
        var element = new XElement(
            TestDefinition.XmlPhase,
            new XAttribute("name", this.Name),
            new XAttribute("critica", this.IsCritical),
            new XAttribute("orden", this.Order));

        // Empty sections are left out. FromXml then leaves the matching list empty.
        if (this.Readies.Count > 0)
        {
            var ready = new XElement(TestDefinition.XmlReady);
            foreach (var parameter in this.Readies)
            {
                ready.Add(parameter.ToXml());
            }

            element.Add(ready);
        }

        if (this.Sends.Count > 0)
        {
            var sends = new XElement(TestDefinition.XmlSends);
            foreach (var parameter in this.Sends)
            {
                sends.Add(parameter.ToXml());
            }

            element.Add(sends);
        }

        if (this.Receives.Count > 0)
        {
            var receives = new XElement(TestDefinition.XmlReceives);
            foreach (var parameter in this.Receives)
            {
                // Null entries in Receives are skipped, while Readies and Sends do not check for
                // null.
                if (parameter != null)
                {
                    receives.Add(parameter.ToXml());
                }
            }

            element.Add(receives);
        }

        return element;
    }

    internal static PhaseDefinition FromXml(XElement element)
    {
        // The name, critica and orden attributes are required, and a missing one throws.
        var phase = new PhaseDefinition
        {
            Name = element.Attribute("name")!.Value,
            IsCritical = bool.Parse(element.Attribute("critica")!.Value),
            Order = int.Parse(element.Attribute("orden")!.Value),
        };

        // Child elements with unknown names are ignored, and each section type may appear more
        // than once. Entries from repeated sections are appended in document order.
        foreach (var child in element.Elements())
        {
            if (child.Name.LocalName == TestDefinition.XmlReady)
            {
                foreach (var readyElement in child.Elements())
                {
                    phase.Readies.Add(TestParameter.FromXml(readyElement));
                }

                continue;
            }

            if (child.Name.LocalName == TestDefinition.XmlSends)
            {
                foreach (var sendElement in child.Elements())
                {
                    phase.Sends.Add(TestParameter.FromXml(sendElement));
                }

                continue;
            }

            if (child.Name.LocalName == TestDefinition.XmlReceives)
            {
                foreach (var receiveElement in child.Elements())
                {
                    phase.Receives.Add(TestParameter.FromXml(receiveElement));
                }
            }
        }

        return phase;
    }
}
