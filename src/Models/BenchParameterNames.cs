/*
 * String keys for bench-side CAN parameters, so every caller uses the same spelling.
 */
namespace ZALVOLIX.Models;

/// <summary>
/// Canonical names for bench-side CAN parameters.
/// </summary>
public static class BenchParameterNames
{
    /// <summary>
    /// Same "RPM" text as PumpParameterNames.Rpm, so a single dictionary keyed by name alone could
    /// not hold both.
    /// </summary>
    public const string Rpm             = "RPM";
    public const string Counter         = "Counter";
    public const string BaudRate        = "BaudRate";
    public const string BenchRpm        = "BenchRPM";
    public const string BenchCounter    = "BenchCounter";
    /// <summary>
    /// The member name and the string differ: Temp holds "BenchTemp". Lookups match on the string.
    /// </summary>
    public const string Temp            = "BenchTemp";
    public const string TempIn          = "T-in";
    public const string TempOut         = "T-out";
    public const string Temp4           = "T4";
    public const string QDelivery       = "QDelivery";
    public const string QOver           = "QOver";
    public const string ElectronicMsg   = "ElectronicMsg";
    public const string EncoderResolution = "EncoderResolution";
    public const string PsgEncoderValue = "PSGEncoderValue";
    public const string PsgEncoderWorking = "PSGEncoderWorking";
    /// <summary>
    /// The stored strings use the spelling "Inyector", and matching depends on that exact text.
    /// </summary>
    public const string InjEncoderValue = "InyectorEncoderValue";
    public const string InjEncoderWorking = "InyectorEncoderWorking";
    public const string ManualEncoderValue = "ManualEncoderValue";
    public const string Alarms          = "Alarms";
    public const string Pressure        = "Pressure";
    /// <summary>
    /// The stored text is "AnalogicSensor2", which differs from the member name.
    /// </summary>
    public const string AnalogSensor2   = "AnalogicSensor2";
}
