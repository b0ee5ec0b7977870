/*
 * Configuration store for app settings, bench setup, pump definitions, clients and sensors, each
 * saved through its own call.
 */
using System.Collections.Generic;
using ZALVOLIX.Models;

namespace ZALVOLIX.Services;

public interface IConfigurationService
{
    AppSettings Settings { get; }
    void SaveSettings();

    BenchConfiguration Bench { get; }
    void SaveBench();

    IReadOnlyList<string> GetPumpIds();
    PumpDefinition LoadPump(string pumpId);
    void SavePump(PumpDefinition pump);
    SortedDictionary<string, string> Clients { get; }
    void SaveClients();

    /// <summary>
    /// The result is nullable, so callers must handle a status ID that has no definition.
    /// </summary>
    PumpStatusDefinition? LoadPumpStatus(int statusId);
    void SaveSensors();
}
