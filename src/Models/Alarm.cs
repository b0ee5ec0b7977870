namespace ZALVOLIX.Models;

using System.Xml.Linq;

/// <summary>
/// Represents a configurable intelligent pump alarm link.
/// </summary>
public class Alarm
{
    /// <summary>
    /// Gets or sets the alarm bit position in the pump status registers.
    /// </summary>
    public int Bit { get; set; }

    /// <summary>
    /// Gets or sets the user-facing alarm description.
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets a value indicating whether the alarm should stop the running test.
    /// </summary>
    public bool IsCritical { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the bench is currently detecting the alarm.
    /// </summary>
    public bool IsActive { get; set; }

    /// <summary>
    /// Serialises the alarm to the XML alarm table format.
    /// </summary>
    public XElement ToXml() => new(
        "Alarm",
        new XAttribute("bit", Bit),
        new XAttribute("desc", Description),
        new XAttribute("critical", IsCritical));

    /// <summary>
    /// Creates an alarm from an XML alarm table entry with legacy-compatible defaults.
    /// </summary>
    public static Alarm FromXml(XElement element) => new()
    {
        Bit = int.Parse(element.Attribute("bit")?.Value ?? "0"),
        Description = element.Attribute("desc")?.Value ?? string.Empty,
        IsCritical = bool.Parse(element.Attribute("critical")?.Value ?? "false"),
    };
}
