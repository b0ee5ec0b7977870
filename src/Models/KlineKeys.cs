/*
 * Dictionary keys for K-line read results, followed by two text values used as messages.
 */
namespace ZALVOLIX.Models;

/// <summary>
/// Key names returned by IKwpService.ReadAllInfoAsync().
/// </summary>
public static class KlineKeys
{
    public const string PumpId        = "pumpID";
    public const string SerialNumber  = "SerialNumber";
    public const string ModelReference = "ModelReference";
    public const string PumpControl   = "PumpControl";
    public const string ModelIndex    = "ModelIndex";
    public const string DataRecord    = "DataRecord";
    public const string SwVersion1    = "SWV1";
    public const string SwVersion2    = "SWV2";
    public const string Dfi           = "dfi";
    public const string Errors        = "ErrorCodes";
    public const string Result        = "result";

    /// <summary>
    /// NoErrors and ConnectError are message text, not keys. Comparing a result string against them
    /// tells an empty fault list from a failed connection.
    /// </summary>
    public const string NoErrors      = "No fault codes";
    public const string ConnectError  = "CON ERROR";
}
