/*
 * String keys for pump-side CAN parameters.
 */
namespace ZALVOLIX.Models;

/// <summary>
/// Canonical names for pump-side CAN parameters.
/// </summary>
public static class PumpParameterNames
{
    public const string MemoryRequest = "MemoryRequest";
    public const string Me            = "me";
    public const string Fbkw          = "FBKW";
    /// <summary>
    /// PreIn holds "mepi". Several members differ from their strings, so lookups depend on the
    /// string values.
    /// </summary>
    public const string PreIn         = "mepi";
    /// <summary>
    /// Same "RPM" text as BenchParameterNames.Rpm.
    /// </summary>
    public const string Rpm           = "RPM";
    public const string Temp          = "Temp";
    public const string Tein          = "Tein";
    public const string TestUnlock    = "TestUnlock";
    public const string TestImmo      = "TestImmo";
    public const string Status        = "Status";
    public const string Empf3         = "Empf3";
}
