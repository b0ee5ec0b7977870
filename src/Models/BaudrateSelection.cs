namespace ZALVOLIX.Models;

/// <summary>
/// Baud rate selection values.
/// </summary>
public static class BaudrateSelection
{
    /// <summary>
    /// Typed double to match the value type of IBenchService.SetParameter.
    /// </summary>
    public const double Val250K = 0.0;
    public const double Val500K = 1.0;
}
