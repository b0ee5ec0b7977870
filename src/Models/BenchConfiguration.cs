namespace ZALVOLIX.Models;

using System.Collections.Generic;

/// <summary>
/// Provides the global bench-wide CAN and relay configuration.
/// </summary>
public class BenchConfiguration
{
    /// <summary>
    /// Gets or sets the CAN channel used by the bench hardware.
    /// </summary>
    public ushort Channel { get; set; } = 81;

    /// <summary>
    /// Gets or sets all parameters by logical parameter name.
    /// </summary>
    public Dictionary<string, CanBusParameter> ParametersByName { get; set; } = [];

    /// <summary>
    /// Gets or sets all parameters grouped by CAN message identifier.
    /// </summary>
    public Dictionary<uint, List<CanBusParameter>> ParametersById { get; set; } = [];

    /// <summary>
    /// Gets or sets all configured relays by relay key.
    /// </summary>
    public Dictionary<string, Relay> Relays { get; set; } = [];
}
