/*
 * Contract for the test bench. It reads and writes named bench and pump parameters and sends them
 * as CAN messages by ID. It sets speed, temperature setpoint, relays and DFI. It runs a pump's
 * test sequence asynchronously and raises events for start, phase changes, phase completion,
 * finish, sync errors and tolerance updates.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZALVOLIX.Models;

namespace ZALVOLIX.Services;

public interface IBenchService
{
    event Action? TestStarted;
    event Action<bool, bool>? TestFinished;
    event Action<string>? PhaseChanged;
    event Action<string>? VerboseMessage;
    event Action? PsgSyncError;
    event Action<string, bool>? PhaseCompleted;

    void   SetActivePump(PumpDefinition pump);
    double ReadBenchParameter(string parameterName);
    double ReadPumpParameter(string parameterName);
    double ReadParameter(string parameterName);
    void   SetParameter(string parameterName, double value);
    void   SendParameters(uint messageId);
    void   SetPumpControlValue(string parameterName, double targetValue);
    void   StartPumpSender();
    void   StopPumpSender();
    void   StartMemoryRequestSender();
    void   StopMemoryRequestSender();
    void   StartElectronicMsgSender();
    void   StopElectronicMsgSender();
    event Action<string, double>? PumpControlValueSet;
    void   SetRpm(double rpm);
    bool   SetTemperatureSetpoint(double setpointCelsius, double toleranceCelsius);
    void   SetRelay(string relayName, bool state);
    /// <summary>
    /// A run can be halted either through the CancellationToken or through StopTests.
    /// </summary>
    Task   RunTestsAsync(PumpDefinition pump, CancellationToken ct);
    void   StopTests();
    event Action? LockAngleFaseReady;
    event Action? PsgModeFaseReady;
    bool   IsAutoDfiEnabled { get; }
    void   SetDfi(double dfi);
    event Action<string, double, double>? ToleranceUpdated;
}
