using System.Globalization;
using ZALVOLIX.Services;

namespace ZALVOLIX.Services.Impl;

/// <summary>
/// The DFI EEPROM read and write commands over K-Line.
/// </summary>
public sealed class CalibrationService : ICalibrationService
{
    private readonly IKwpService _kwp;
    private readonly IConfigurationService _config;

    public CalibrationService(IKwpService kwpService, IConfigurationService configService)
    {
        _kwp = kwpService;
        _config = configService;
    }

    public async Task<double> ReadDfiAsync(CancellationToken ct = default)
    {
        string raw = await _kwp.ReadDfiAsync(Port, ct);
        // A reply that does not parse in invariant culture, such as the KWP service's error text,
        // reads as NaN, so a failure is never taken for a real zero.
        return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : double.NaN;
    }

    public async Task<double> WriteDfiAsync(double dfiDegrees, CancellationToken ct = default)
    {
        // PidLoopMs is passed as the version argument.
        int version = _config.Settings.PidLoopMs;
        string raw = await _kwp.WriteDfiAsync(Port, (float)dfiDegrees, version, ct);
        return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : double.NaN;
    }

    public async Task<double> WriteDfiAndRestartAsync(double dfiDegrees, CancellationToken ct = default)
    {
        int version = _config.Settings.PidLoopMs;
        string raw = await _kwp.WriteDfiAndRestartAsync(Port, (float)dfiDegrees, version, ct);
        return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : double.NaN;
    }

    /// <summary>
    /// If no K-line port is found, the empty string is still passed to the KWP call.
    /// </summary>
    private string Port => _kwp.DetectKLinePort() ?? string.Empty;
}
