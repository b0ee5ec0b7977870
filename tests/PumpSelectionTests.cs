/*
 * Checks pump selection from the shipped database: what LoadPump returns for two known pump IDs
 * and an unknown one, and that swapping the active pump on a connected adapter routes frames to
 * the new pump's parameters.
 */
using Peak.Can.Basic;
using ZALVOLIX.Models;
using ZALVOLIX.Services.Impl;
using ZALVOLIX.Infrastructure.Pcan;
using ZALVOLIX.Infrastructure.Logging;

namespace ZALVOLIX.Tests;

/// <summary>
/// Job 4: choosing a pump from the shipped pump database (src/config).
/// </summary>
public class PumpSelectionTests : IDisposable
{
    private readonly AppLogger _log;
    private readonly ConfigurationService _config;
    private readonly PcanAdapter _can;
    private readonly BenchService _bench;

    public PumpSelectionTests() => (_log, _config, _can, _bench) = TestEnvironment.Services();

    public void Dispose() => TestEnvironment.Release(_can, _bench);

    [Fact]
    public void LoadPump_GivesParametersTests_WithWlMergedIntoF_AndTheStatusTables()
    {
        var first = _config.LoadPump("0470504026")!;
        var second = _config.LoadPump("0470506041")!;

        Assert.Equal(11, first.ParametersByName.Count);
        Assert.True(first.ParametersByName[PumpParameterNames.Rpm].IsReceive);
        Assert.False(first.ParametersByName[PumpParameterNames.TestUnlock].IsReceive);
        // Unlock type, pre-injection flag and lock angle come from the pump entry for 0470504026.
        Assert.Equal((1, true, 12.5), (first.UnlockType, first.HasPreInjection, first.LockAngle));
        Assert.Equal(["WL", "UP"], first.Tests.Select(t => t.Name));
        Assert.Equal(["Idle delivery", "Full load delivery", "Warm-up delivery"], first.Tests[0].Phases.Select(p => p.Name));
        Assert.Equal(TPCANBaudrate.PCAN_BAUD_500K, first.CanBaudrate);

        Assert.Equal(TPCANBaudrate.PCAN_BAUD_250K, second.CanBaudrate);
        Assert.Equal(["F", "PFP"], second.Tests.Select(t => t.Name));
        foreach (var pump in new[] { first, second })
        {
            // The Type of the Status and Empf3 parameters is used as the status table number, and
            // each pump's must name a table with bits.
            Assert.NotEmpty(_config.LoadPumpStatus(pump.ParametersByName[PumpParameterNames.Status].Type)!.Bits);
            Assert.NotEmpty(_config.LoadPumpStatus(pump.ParametersByName[PumpParameterNames.Empf3].Type)!.Bits);
        }
        Assert.Null(_config.LoadPump("NO-SUCH-PUMP"));
    }

    [Fact]
    public void ChoosingAnotherPump_DecodesSharedIdsIntoTheNewPump()
    {
        TestEnvironment.ConnectWithToken(_can, _config);
        var first = _config.LoadPump("0470504026")!;
        var second = _config.LoadPump("0470506041")!;
        // The steps of MainViewModel.OnPumpChanged, once per pump.
        _bench.SetActivePump(first);
        _can.AddParameters(first.ParametersById);
        _bench.SetActivePump(second);
        // The first pump's IDs are removed before the second's are added, so a frame on an ID both
        // share reaches only the new pump.
        _can.RemoveParameters(first.ParametersById);
        _can.AddParameters(second.ParametersById);

        PCANBasic.PutOnBus(0x302, 0x01);

        TestEnvironment.WaitUntil(() => _bench.ReadPumpParameter(PumpParameterNames.TestImmo) == 1);
        // The old pump's TestImmo staying 0 shows the frame on 0x302 was not decoded into it.
        Assert.Equal(0, first.ParametersByName[PumpParameterNames.TestImmo].Value);
    }
}
