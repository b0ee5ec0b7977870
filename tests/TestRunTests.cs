/*
 * Runs the test panel, the bench test sequence and the immobilizer unlock against a simulated CAN
 * bus. Before each test, the constructor builds the services on a fresh config folder with the
 * sample files and connects with the OEM token. It then loads pump 0470504026, registers its
 * parameters with the adapter and makes it the active pump, and fills the panel from it.
 * BenchService's PhaseChanged and PhaseCompleted events drive the panel directly. Tests inject
 * bench and pump frames with PCANBasic.PutOnBus and read what was sent with TakeWrittenFrames.
 * Dispose stops the sender, frees the channel and clears the token, so no state carries into the
 * next test.
 */
using Peak.Can.Basic;
using ZALVOLIX.Infrastructure.Logging;
using ZALVOLIX.Infrastructure.Pcan;
using ZALVOLIX.Models;
using ZALVOLIX.Services.Impl;
using ZALVOLIX.ViewModels;

namespace ZALVOLIX.Tests;

/// <summary>
/// Jobs 8 and 14: choosing phases, the immobilizer unlock, running and stopping the test sequence,
/// with the bench and the pump played on the CAN stand-in.
/// </summary>
public class TestRunTests : IDisposable
{
    private readonly AppLogger _log;
    private readonly ConfigurationService _config;
    private readonly PcanAdapter _can;
    private readonly BenchService _bench;
    private readonly PumpDefinition _pump;
    /// <summary>
    /// Neither view model needs services; the results view is filled only from a TestFinished
    /// handler.
    /// </summary>
    private readonly TestPanelViewModel _panel = new();
    private readonly ResultDisplayViewModel _results = new();

    public TestRunTests()
    {
        (_log, _config, _can, _bench) = TestEnvironment.Services();
        // Connecting also drains the frames written so far, so later frame checks see only what
        // the test caused.
        TestEnvironment.ConnectWithToken(_can, _config);
        _pump = _config.LoadPump("0470504026")!;
        // The pump's own parameters are added next to the bench ones, so their frames are decoded
        // too.
        _can.AddParameters(_pump.ParametersById);
        _bench.SetActivePump(_pump);
        _panel.LoadAllTests(_pump);
        // Wired as MainViewModel wires them, less the dispatcher.
        _bench.PhaseChanged += _panel.SetActivePhase;
        _bench.PhaseCompleted += _panel.SetPhaseResult;
    }

    public void Dispose() => TestEnvironment.Release(_can, _bench);

    [Fact]
    public void TestPanel_ChoosesPhasesForTheRun()
    {
        var section = _panel.Tests[0];

        // With all phases on after loading, the first toggle turns every phase off in the model
        // itself.
        _panel.ToggleCheckAllCommand.Execute(null);
        Assert.All(_pump.Tests.SelectMany(t => t.Phases), p => Assert.False(p.Enabled));
        section.Phases[0].IsEnabled = true;
        Assert.False(section.AllPhasesChecked);
        // With only some phases on, the toggle turns all of them on.
        _panel.ToggleCheckAllCommand.Execute(null);
        Assert.True(section.AllPhasesChecked);
        // Unchecking the first section leaves test 0 with no active phase while test 1 keeps all
        // of its phases.
        section.AllPhasesChecked = false;
        _panel.ShowOperationValues = true;

        Assert.False(_pump.Tests[0].HasActivePhase());
        Assert.True(_pump.Tests[1].HasActivePhase());
        Assert.Equal("disabled", section.Phases[1].ResultText);
        Assert.True(section.Phases[2].ShowOperationValues);
        Assert.Equal(["RPM", "me", "FBKW", "mepi"], section.Phases[0].OperationValues.Select(v => v.Name));
        Assert.Equal(13, _pump.Tests[1].EstimatedTotalSeconds());

        // A definition with one phase on and the others off loads as it is.
        _pump.Tests[0].Phases[0].Enabled = true;
        // Reloading must not turn the other phases back on just because one phase is enabled.
        _panel.LoadAllTests(_pump);
        Assert.Equal([true, false, false], _pump.Tests[0].Phases.Select(p => p.Enabled));
        Assert.False(_panel.Tests[0].AllPhasesChecked);
    }

    [Fact]
    public void TestPanel_FollowsAPhaseNameRepeatedInALaterTest_OneCardAtATime()
    {
        // Giving a phase of the second test the same name as the first test's phase makes the name
        // match two cards.
        _pump.Tests[1].Phases[0].Name = "Idle delivery";
        _panel.LoadAllTests(_pump);
        var (first, later) = (_panel.Tests[0].Phases[0], _panel.Tests[1].Phases[0]);

        // As BenchService raises them for the first test's phase.
        _panel.SetActivePhase("Idle delivery");
        _panel.UpdateLiveIndicator("QOver", 31);
        _panel.SetPhaseResult("Idle delivery", true);

        Assert.Equal((true, 31.0), (first.IsPassed, first.ResultIndicators[1].CurrentValue));
        Assert.False(later.IsPassed || later.ResultIndicators[0].HasValue);
        // A second activation under the same name moves on to the later card and its test.
        _panel.SetActivePhase("Idle delivery");
        Assert.True(later.IsActive && _panel.Tests[1].IsActiveTest);
    }

    [Fact]
    public async Task RunTests_MeasuresTheEnabledPhase_AndShowsItsResults()
    {
        _panel.ToggleCheckAllCommand.Execute(null);
        _panel.Tests[0].Phases[0].IsEnabled = true;
        // With no conditioning and a one-second measurement, the run stays short.
        _pump.Tests[0].ConditioningTimeSec = 0;
        _pump.Tests[0].MeasurementTimeSec = 1;
        // The bench at 500 rpm, QOver 30 and QDelivery 12 (their calibrations invert the counts).
        PCANBasic.PutOnBus(0x0D, 0xF4, 0x01);
        // The frame is repeated so that values are still arriving through the measurement; the
        // wait makes sure QDelivery is already read before the run starts.
        for (int i = 0; i < 1000; i++)
            PCANBasic.PutOnBus(0x08, 0x68, 0x42, 0x00, 0xCF, 0x94, 0x02);
        TestEnvironment.WaitUntil(() => _bench.ReadBenchParameter(BenchParameterNames.QDelivery) > 11.9);
        var finished = new List<(bool Interrupted, bool Passed)>();
        // The results are loaded when the run finishes, so they hold the measured values.
        _bench.TestFinished += (interrupted, passed) =>
        {
            finished.Add((interrupted, passed));
            _results.LoadAllResults(_pump.Tests);
        };

        await _bench.RunTestsAsync(_pump, CancellationToken.None);

        Assert.Equal([(false, true)], finished);
        Assert.True(_panel.Tests[0].Phases[0].IsPassed);
        Assert.Equal("PASS", _panel.Tests[0].Phases[0].ResultText);
        Assert.True(_results.OverallPassed);
        Assert.Equal(["QDelivery", "QOver"], _results.Results.Select(r => r.ParameterName));
        // The average must be 12 to one decimal place.
        Assert.Equal(12, _results.Results[0].Average, 1);
        // Every measured phase ends with the bench back at 0 rpm.
        Assert.Contains(PCANBasic.TakeWrittenFrames(), f => f.ID == 0x0A);
    }

    [Fact]
    public async Task RunTests_ACriticalFailureHaltsItsTest_AndUpWidensItsBand()
    {
        // With zero times, each phase ends as soon as its speed is reached.
        foreach (var test in _pump.Tests) (test.ConditioningTimeSec, test.MeasurementTimeSec) = (0, 0);
        // The bench reaches each phase's speed; QOver 30, QDelivery 12 throughout.
        _bench.PhaseChanged += name =>
        {
            int rpm = (int)_pump.Tests.SelectMany(t => t.Phases).First(p => p.Name == name).GetRpmSetpoint()!.Value;
            PCANBasic.PutOnBus(0x0D, (byte)rpm, (byte)(rpm >> 8));
        };
        for (int i = 0; i < 1000; i++)
            PCANBasic.PutOnBus(0x08, 0x68, 0x42, 0x00, 0xCF, 0x94, 0x02);
        TestEnvironment.WaitUntil(() => _bench.ReadBenchParameter(BenchParameterNames.QDelivery) > 11.9);
        bool? passed = null;
        _bench.TestFinished += (_, allPassed) => passed = allPassed;

        await _bench.RunTestsAsync(_pump, CancellationToken.None);

        var wl = _panel.Tests[0].Phases;
        // The second phase's critical failure halts its test: the third phase is never run, and
        // its receive result stays null.
        Assert.Equal(["PASS", "FAIL", "–"], wl.Select(p => p.ResultText));
        Assert.Null(_pump.Tests[0].Phases[2].Receives[0].Result);
        // QOver 30 is outside 35 ± 4, but inside the band widened by the UP extension.
        Assert.Equal("PASS", _panel.Tests[1].Phases[0].ResultText);
        // One failed phase makes the whole run fail.
        Assert.False(passed);
    }

    [Fact]
    public async Task StopTests_InterruptsTheRun_AndStopsTheBench()
    {
        // No bench speed comes, so the first phase waits for its rpm until stopped.
        var finished = new TaskCompletionSource<(bool, bool)>();
        // TrySetResult keeps only the first finish if the event fires again.
        _bench.TestFinished += (interrupted, passed) => finished.TrySetResult((interrupted, passed));
        var run = _bench.RunTestsAsync(_pump, CancellationToken.None);
        // The blocking wait runs on the thread pool so the test thread stays free. A status equal
        // to the first phase's name shows the run has reached it.
        await Task.Run(() => TestEnvironment.WaitUntil(() => _panel.StatusText == "Idle delivery", 10000));

        _bench.StopTests();
        await run;

        Assert.Equal((true, false), await finished.Task);
        Assert.False(_panel.Tests[0].Phases[0].IsPassed || _panel.Tests[0].Phases[0].IsFailed);
        // A 0x0A frame with both first bytes zero sets the bench back to 0 rpm.
        Assert.Contains(PCANBasic.TakeWrittenFrames(), f => f.ID == 0x0A && f.DATA[0] == 0 && f.DATA[1] == 0);

        // A run ended by the caller's token instead also stops the bench after its phase's speed.
        _config.Settings.Relations = [new RpmVoltageRelation(3, 500)];
        var caller = new CancellationTokenSource();
        // Cancelling on the "Revving" message ends the run after the speed setpoint has gone out.
        _bench.VerboseMessage += message => { if (message.Contains("Revving")) caller.Cancel(); };
        await _bench.RunTestsAsync(_pump, caller.Token);
        Assert.Equal([3, 0], PCANBasic.TakeWrittenFrames().Where(f => f.ID == 0x0A).Select(f => (int)f.DATA[0]));
    }

    [Fact]
    public async Task Unlock_SendsTheUnlockType_UntilThePumpAnswers()
    {
        var unlock = new UnlockService(_can, _config, _log);
        var outcome = new List<bool>();
        var status = new List<string>();
        unlock.UnlockCompleted += outcome.Add;
        unlock.StatusChanged += status.Add;
        var unlockFrames = new List<byte[]>();
        // The pump answers once it has seen its unlock type.
        var pumpSide = Task.Run(() => TestEnvironment.WaitUntil(() =>
        {
            // Each poll drains the written frames and keeps the data of those on 0x202. After two
            // of them the pump answers once on 0x302.
            unlockFrames.AddRange(PCANBasic.TakeWrittenFrames().Where(f => f.ID == 0x202).Select(f => f.DATA));
            if (unlockFrames.Count < 2) return false;
            PCANBasic.PutOnBus(0x302, 0x01);
            return true;
        }));

        await unlock.UnlockAsync(_pump, CancellationToken.None);
        await pumpSide;

        Assert.Equal([true], outcome);
        // Every unlock frame carries the same eight bytes.
        Assert.All(unlockFrames, data => Assert.Equal(new byte[] { 1, 0, 0, 0, 0, 0, 0, 0 }, data));
        Assert.Equal("Immobilizer unlocked.", status.Last());
    }

    [Fact]
    public async Task Unlock_FailsWithoutAnswer_OnCancel_AndForAPumpWithoutTestUnlock()
    {
        var unlock = new UnlockService(_can, _config, _log);
        var outcome = new List<bool>();
        unlock.UnlockCompleted += outcome.Add;

        // Nothing answers on 0x302, so this first call fails after its own wait. The second is
        // cancelled after 300 ms.
        await unlock.UnlockAsync(_pump, CancellationToken.None);
        await unlock.UnlockAsync(_pump, new CancellationTokenSource(300).Token);
        // Without a TestUnlock parameter the unlock must fail at once; the clock times only this
        // call.
        _pump.ParametersByName.Remove(PumpParameterNames.TestUnlock);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        await unlock.UnlockAsync(_pump, CancellationToken.None);

        Assert.Equal([false, false, false], outcome);
        Assert.True(clock.ElapsedMilliseconds < 1000);
    }
}
