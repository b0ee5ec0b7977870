/*
 * Encoder settings as doubles, grouped in three two-value pairs.
 */
namespace ZALVOLIX.Models;

/// <summary>
/// Encoder mode values.
/// </summary>
public static class EncoderMode
{
    /// <summary>
    /// 1.0 means ModeOn, Pumps4 or PositionAbsolute depending on the parameter it is written to.
    /// </summary>
    public const double ModeOn   = 1.0;
    public const double ModeOff  = 0.0;
    public const double Pumps4   = 1.0;
    public const double Pumps6   = 0.0;
    public const double PositionRelative = 0.0;
    public const double PositionAbsolute = 1.0;
}
