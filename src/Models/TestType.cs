/*
 * Short uppercase codes for test types, plus a general OTHER code.
 */
namespace ZALVOLIX.Models;

/// <summary>
/// Test type codes.
/// </summary>
public static class TestType
{
    public const string Dfi  = "DFI";
    public const string F    = "F";
    public const string Wl   = "WL";
    public const string Up   = "UP";
    public const string Pfp  = "PFP";
    public const string Svme = "SVME";
    public const string Other = "OTHER";
}
