/*
 * Asynchronous pump unlock that reports progress text through StatusChanged and the outcome as a
 * bool through UnlockCompleted.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZALVOLIX.Models;

namespace ZALVOLIX.Services;

public interface IUnlockService
{
    event Action<string>? StatusChanged;
    event Action<bool>? UnlockCompleted;

    Task UnlockAsync(PumpDefinition pump, CancellationToken ct);
}
