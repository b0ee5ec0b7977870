namespace ZALVOLIX.Models;

using System.Collections.Generic;

/// <summary>
/// Defines the status-bit names and state descriptions for one model.
/// </summary>
public class PumpStatusDefinition
{
    /// <summary>Gets or sets the model identifier.</summary>
    public int Id { get; set; }
    /// <summary>Gets or sets the model name.</summary>
    public string Name { get; set; } = "-";
    /// <summary>Gets or sets the named status bits and their state descriptions.</summary>
    public List<StatusBit> Bits { get; set; } = [];
}

/// <summary>One status bit and its optional state descriptions.</summary>
public class StatusBit
{
    /// <summary>Gets or sets the status bit index.</summary>
    public int Bit { get; set; }
    /// <summary>Gets or sets a value indicating whether this configured bit is evaluated.</summary>
    public bool Enabled { get; set; } = true;
    /// <summary>Gets or sets the configured values and descriptions for this bit.</summary>
    public List<StatusBitValue> Values { get; set; } = [];
}

/// <summary>One status-bit value with its colour and description.</summary>
public class StatusBitValue
{
    /// <summary>Gets or sets the expected EMU status value.</summary>
    public int State { get; set; }
    /// <summary>Gets or sets the configured foreground colour.</summary>
    public string Color { get; set; } = "26C200";
    /// <summary>Gets or sets the user-facing status description.</summary>
    public string Description { get; set; } = string.Empty;
}
