/*
 * K-line operations addressed to a named serial port, each asynchronous and cancellable. The
 * contract also offers port detection, progress reporting and events that ask for the pump to be
 * disconnected or reconnected.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZALVOLIX.Services;

public interface IKwpService
{
    event Action<int, string>? ProgressChanged;

    Task<Dictionary<string, string>> ReadAllInfoAsync(string port, int pumpVersion, CancellationToken ct = default);
    Task<string> ReadFaultCodesAsync(string port, CancellationToken ct = default);
    Task<string> ClearFaultCodesAsync(string port, CancellationToken ct = default);
    Task<string> ReadDfiAsync(string port, CancellationToken ct = default);
    /// <summary>
    /// Unlike ICalibrationService, DFI is passed here as a float and comes back as a string result.
    /// </summary>
    Task<string> WriteDfiAsync(string port, float dfi, int version, CancellationToken ct = default);
    Task<string> WriteDfiAndRestartAsync(string port, float dfi, int version, CancellationToken ct = default);
    string DetectKLinePort();

    event Action? PumpDisconnectRequested;
    event Action? PumpReconnectRequested;
}
