/*
 * Asynchronous DFI read and write, each cancellable. Both write variants return a double, and one
 * also restarts after writing.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ZALVOLIX.Services;

public interface ICalibrationService
{
    Task<double> ReadDfiAsync(CancellationToken ct = default);
    Task<double> WriteDfiAsync(double dfiDegrees, CancellationToken ct = default);
    Task<double> WriteDfiAndRestartAsync(double dfiDegrees, CancellationToken ct = default);
}
