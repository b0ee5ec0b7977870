using System.Diagnostics;
using ZALVOLIX.Models;

namespace ZALVOLIX.Services.Impl;

/// <summary>
/// Immobilizer unlock over CAN: the bench sends the pump's TestUnlock parameter, set to the pump's
/// unlock type, until the pump answers through its TestImmo parameter.
/// </summary>
public sealed class UnlockService : IUnlockService
{
    /// <summary>How long the pump is given to answer.</summary>
    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(10);
    private const string LogId = "UnlockService";

    private readonly ICanService _can;
    private readonly IConfigurationService _config;
    private readonly IAppLogger _log;

    public event Action<string>? StatusChanged;
    public event Action<bool>? UnlockCompleted;

    public UnlockService(ICanService canService, IConfigurationService configService, IAppLogger logger)
    {
        _can = canService;
        _config = configService;
        _log = logger;
    }

    public async Task UnlockAsync(PumpDefinition pump, CancellationToken ct)
    {
        // Without TestUnlock there is nothing to send. The unlock fails at once, and both events
        // are still raised.
        if (!pump.ParametersByName.TryGetValue(PumpParameterNames.TestUnlock, out var unlock))
        {
            Finish(false, $"Immobilizer unlock failed: pump {pump.Id} has no {PumpParameterNames.TestUnlock} parameter.");
            return;
        }
        // TestImmo may be missing. Then answered stays false and the loop runs to the timeout.
        pump.ParametersByName.TryGetValue(PumpParameterNames.TestImmo, out var immo);

        StatusChanged?.Invoke($"Immobilizer unlock (type {pump.UnlockType})...");
        // Setting the value puts the unlock type into the frame that SendMessageById packs for
        // this parameter's message.
        unlock.Value = pump.UnlockType;
        // At least 1 ms, so a zero or negative setting still waits between sends.
        int intervalMs = Math.Max(1, _config.Settings.RefreshPumpRequestMs);
        var clock = Stopwatch.StartNew();
        bool answered = false;
        try
        {
            while (!answered && clock.Elapsed < AnswerTimeout)
            {
                _can.SendMessageById(unlock.MessageId);
                await Task.Delay(intervalMs, ct);
                // Checked after the delay, so each send gives the pump one interval to answer. Any
                // nonzero TestImmo counts as an answer.
                answered = immo is not null && immo.Value != 0;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported through Finish, so UnlockCompleted fires with false instead
            // of the exception reaching the caller.
            Finish(false, "Immobilizer unlock cancelled.");
            return;
        }

        Finish(answered, answered ? "Immobilizer unlocked." : "Immobilizer unlock failed: the pump did not answer.");
    }

    private void Finish(bool unlocked, string message)
    {
        if (unlocked) _log.Info(LogId, message);
        else _log.Warning(LogId, message);
        StatusChanged?.Invoke(message);
        UnlockCompleted?.Invoke(unlocked);
    }
}
