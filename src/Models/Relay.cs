namespace ZALVOLIX.Models;

using System.Xml.Linq;

/// <summary>
/// Represents a controllable bench relay mapped to a CAN bit.
/// </summary>
public class Relay
{
    /// <summary>
    /// Energized relay state.
    /// </summary>
    public const bool On = true;

    /// <summary>
    /// De-energized relay state.
    /// </summary>
    public const bool Off = false;

    /// <summary>
    /// Initializes a relay definition.
    /// </summary>
    public Relay()
    {
    }

    /// <summary>
    /// Initializes a relay definition from explicit configuration values.
    /// </summary>
    public Relay(string name, uint messageId, int bit)
    {
        // State is not set here, so a new relay starts de-energised (false).
        Name = name;
        MessageId = messageId;
        Bit = bit;
    }

    /// <summary>
    /// Name is the key written to the "name" attribute of the relay table.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// MessageId is written in hex without a prefix, for example 416 becomes "1A0".
    /// </summary>
    public uint MessageId { get; set; }
    public int Bit { get; set; }
    public bool State { get; set; }

    /// <summary>
    /// Serialises the relay using the legacy XML relay table format.
    /// </summary>
    public XElement ToXml() => new(
        "Rele",
        new XAttribute("name", Name),
        new XAttribute("id", MessageId.ToString("X")),
        new XAttribute("bit", Bit));
}
