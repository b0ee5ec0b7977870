/*
 * Exercises the app's CAN side over the simulated PCAN channel. Each test builds its services
 * through TestEnvironment and connects with the OEM token, puts bench or pump frames on the bus
 * with PutOnBus and checks the decoded values, or takes the adapter's frames with
 * TakeWrittenFrames and checks their bytes. The stub is one static channel, so Dispose hands it
 * back before the next test.
 */
using Peak.Can.Basic;
using ZALVOLIX.Infrastructure.Pcan;
using ZALVOLIX.Models;
using ZALVOLIX.Services.Impl;
using ZALVOLIX.ViewModels;
using ZALVOLIX.Infrastructure.Logging;

namespace ZALVOLIX.Tests;

/// <summary>
/// Jobs 1, 2, 3, 9 and 10: the start, the CAN link behind the OEM legitimation, live readings,
/// manual pump control and the bench relays, over the PCAN stand-in (stubs/PCANBasic.cs).
/// </summary>
public class CanTests : IDisposable
{
    private readonly AppLogger _log;
    private readonly ConfigurationService _config;
    private readonly PcanAdapter _can;
    private readonly BenchService _bench;

    public CanTests() => (_log, _config, _can, _bench) = TestEnvironment.Services();

    public void Dispose() => TestEnvironment.Release(_can, _bench);

    [Fact]
    public void Start_WritesBanner_LoadsSettingsBenchAndPumps_ConnectsAndReadsTheBench()
    {
        // The version given here is the one searched for in the log at the end, and the log folder
        // must hold exactly one file for Single to succeed.
        _log.WriteStartupBanner("1.0.0");
        // As MainViewModel.InitialiseAsync: pump list, bench parameters, connect.
        Assert.Equal(["0470504026", "0470506041"], _config.GetPumpIds());
        Assert.Equal(20, _config.Settings.RefreshBenchInterfaceMs);
        Assert.False(_config.Bench.ParametersByName[BenchParameterNames.Rpm].IsReceive);
        TestEnvironment.ConnectWithToken(_can, _config);

        // Bytes 0xEE, 0x02 give 0x02EE = 750, so the bench RPM is read low byte first.
        PCANBasic.PutOnBus(0x0D, 0xEE, 0x02);

        TestEnvironment.WaitUntil(() => _bench.ReadBenchParameter(BenchParameterNames.BenchRpm) == 750);
        string log = File.ReadAllText(Directory.GetFiles(TestEnvironment.LogFolder).Single());
        Assert.Contains("** STARTED 1.0.0 ", log);
    }

    [Fact]
    public void Connect_WithoutOemToken_FailsAndReleasesTheChannel()
    {
        _can.SetParameters(_config.Bench.ParametersById);

        // CarriesOemToken stays false, so the stub answers the OEM legitimation with
        // PCAN_ERROR_ILLPARAMVAL.
        Assert.False(_can.Connect());

        Assert.False(_can.IsConnected);
        // PCAN_ERROR_INITIALIZE shows the channel was uninitialized after the refusal rather than
        // left open.
        Assert.Equal(TPCANStatus.PCAN_ERROR_INITIALIZE, PCANBasic.GetStatus(_config.Bench.Channel));
    }

    [Fact]
    public void Disconnect_StopsReadingAndReleasesTheChannel()
    {
        TestEnvironment.ConnectWithToken(_can, _config);
        Assert.True(_can.IsConnected);

        // Connecting again while connected leaves one read thread.
        Assert.True(_can.Connect());
        TestEnvironment.WaitUntil(() => ReadThreads() == 1);

        _can.Disconnect();
        // The channel is uninitialized, so PutOnBus drops this frame and BenchRpm must stay 0.
        PCANBasic.PutOnBus(0x0D, 0xEE, 0x02);
        Thread.Sleep(50);

        Assert.False(_can.IsConnected);
        Assert.Equal(0, _bench.ReadBenchParameter(BenchParameterNames.BenchRpm));
        Assert.Equal(TPCANStatus.PCAN_ERROR_INITIALIZE, PCANBasic.GetStatus(_config.Bench.Channel));
    }

    [Fact]
    public void SendMessageById_PacksSendParametersAtTheirBytes_AndLeavesReceivedOnesOut()
    {
        TestEnvironment.ConnectWithToken(_can, _config);
        _bench.SetParameter(BenchParameterNames.EncoderResolution, 0x1234);
        _bench.SetParameter(BenchParameterNames.ElectronicMsg, 0x07);

        _can.SendMessageById(0x33);

        var frame = Assert.Single(PCANBasic.TakeWrittenFrames());
        Assert.Equal(0x33u, frame.ID);
        // 0x07 goes to byte 0 and 0x1234 to bytes 6 and 7, high byte first, with every other byte
        // 0.
        Assert.Equal(new byte[] { 0x07, 0, 0, 0, 0, 0, 0x12, 0x34 }, frame.DATA);
    }

    [Fact]
    public void LiveReadings_DecodeSlicesTemperaturesAndRpm_WithTheirRules()
    {
        // Type 0 reads bytes 0x2E, 0xE0 as 0x2EE0 = 12000 yet expects 750, while type 2 reads
        // bytes 2 and 3 as 0x02EE = 750 unchanged.
        var rpm0 = new CanBusParameter { Name = "RPM", ByteH = 0, ByteL = 1, Type = 0, IsReceive = true };
        var rpm2 = new CanBusParameter { Name = "RPM", ByteH = 2, ByteL = 3, Type = 2, IsReceive = true };
        var temp0 = new CanBusParameter { Name = "Temp", ByteH = 4, ByteL = 5, Type = 0, IsReceive = true };
        var temp1 = new CanBusParameter { Name = "BenchTemp", ByteH = 6, ByteL = 7, Type = 1, IsReceive = true };
        // Bytes 0x01, 0x2C give 300, expected as 300 − 273.15, Kelvin to Celsius.
        var temp2 = new CanBusParameter { Name = "Temp", ByteH = 0, ByteL = 1, Type = 2, IsReceive = true, P1 = 1, P4 = 1 };
        // ByteH 4 above ByteL 2 spans three bytes with byte 4 most significant: 0x12, 0x34, 0x56
        // gives 0x123456.
        var wide = new CanBusParameter { Name = "Wide", ByteH = 4, ByteL = 2, IsReceive = true, P1 = 1, P4 = 1 };
        var scaled = new CanBusParameter { Name = "Scaled", ByteH = 1, ByteL = 0, IsReceive = true, P1 = 1, P4 = 10, Alpha = 0.25 };
        foreach (var p in new[] { rpm0, rpm2, temp0, temp1 }) p.SetIdentityCalibration();
        _can.SetParameters(new() { [0x100] = [rpm0, rpm2, temp0, temp1], [0x101] = [temp2, wide], [0x102] = [scaled] });
        PCANBasic.CarriesOemToken = true;
        Assert.True(_can.Connect());

        PCANBasic.PutOnBus(0x100, 0x2E, 0xE0, 0x02, 0xEE, 0x11, 0x28, 0x50, 0x80);
        PCANBasic.PutOnBus(0x101, 0x01, 0x2C, 0x56, 0x34, 0x12);
        PCANBasic.PutOnBus(0x102, 0x0A, 0x00);

        // scaled is in the last frame queued, so its update flag means all three frames were
        // decoded.
        TestEnvironment.WaitUntil(() => scaled.NeedsUpdate);
        Assert.Equal(750, rpm0.Value);
        Assert.Equal(750, rpm2.Value);
        Assert.Equal(2.5, temp0.Value);
        Assert.Equal(25.5, temp1.Value);
        Assert.Equal(300 - 273.15, temp2.Value, 4);
        Assert.Equal(0x123456, wide.Value);
        // Receive calibration 10 × raw, smoothed a quarter of the way from 0.
        Assert.Equal(25, scaled.Value);
    }

    [Fact]
    public void LiveReadings_HoldBenchRpmOfOne_AndSuppressQDeliverySpikes()
    {
        var benchRpm = _config.Bench.ParametersByName[BenchParameterNames.BenchRpm];
        // Under 0x40, 0x02 decodes as 2, 0xF4, 0x01 as 0x01F4 = 500, and 0x03 as 3.
        var qDelivery = new CanBusParameter { Name = "QDelivery", ByteH = 1, ByteL = 0, IsReceive = true };
        qDelivery.SetIdentityCalibration();
        _config.Bench.ParametersById[0x40] = [qDelivery];
        TestEnvironment.ConnectWithToken(_can, _config);

        PCANBasic.PutOnBus(0x0D, 0xEE, 0x02);
        PCANBasic.PutOnBus(0x40, 0x02);
        TestEnvironment.WaitUntil(() => qDelivery.Value == 2);
        // BenchRPM 1 is held, and Pressure later in the same frame is still read.
        PCANBasic.PutOnBus(0x0D, 0x01, 0x00, 0x00, 0x00, 0x00, 0x07);
        PCANBasic.PutOnBus(0x40, 0xF4, 0x01);
        PCANBasic.PutOnBus(0x40, 0x03);
        // Waiting for 3 ensures the 500 frame queued before it was already read.
        TestEnvironment.WaitUntil(() => qDelivery.Value == 3);

        Assert.Equal(750, benchRpm.Value);
        Assert.Equal(7, _bench.ReadBenchParameter(BenchParameterNames.Pressure));
    }

    [Fact]
    public void StatusWord_ColoursItsBitsFromTheTable_AndReportsEnabledErrorBits()
    {
        var status = _config.LoadPumpStatus(1)!;
        var display = new StatusDisplayViewModel();
        var errors = new List<int>();
        display.ErrorBitDetected += errors.Add;

        // 0b0110 sets bits 1 and 2 and clears bit 0; only bit 1 is reported as an error.
        display.UpdateStatusWord(status, 0b0110);

        Assert.Equal("Table 1 – Pump status", display.Title);
        Assert.Equal(("#26C200", "Supply voltage OK"), (display.Bits[0].Color, display.Bits[0].Description));
        Assert.Equal(("#FF0000", "Solenoid valve fault"), (display.Bits[1].Color, display.Bits[1].Description));
        Assert.Equal(("#26C200", "Pre-injection on"), (display.Bits[2].Color, display.Bits[2].Description));
        Assert.Equal("Bit 4", display.Bits[4].Description);
        Assert.Equal([1], errors);
        Assert.Null(_config.LoadPumpStatus(9));
    }

    [Fact]
    public void Relays_SendTheWholeMaskOfTheirMessage()
    {
        TestEnvironment.ConnectWithToken(_can, _config);

        // Each call writes the whole mask on 0x0F: OilPump on sets 0x10 in byte 0, DepositCooler
        // adds 0x01 in byte 1, OilPump off clears byte 0 only, and the unknown name writes
        // nothing.
        _bench.SetRelay(RelayNames.OilPump, true);
        _bench.SetRelay(RelayNames.DepositCooler, true);
        _bench.SetRelay(RelayNames.OilPump, false);
        _bench.SetRelay("NoSuchRelay", true);

        var frames = PCANBasic.TakeWrittenFrames();
        Assert.All(frames, f => Assert.Equal(0x0Fu, f.ID));
        Assert.Equal([0x10, 0x10, 0x00], frames.Select(f => f.DATA[0]));
        Assert.Equal([0x00, 0x01, 0x01], frames.Select(f => f.DATA[1]));
    }

    [Fact]
    public void PumpControl_SlidersRampThePumpFrames_AndTestValuesAreNotSentBack()
    {
        var pump = _config.LoadPump("0470504026")!;
        TestEnvironment.ConnectWithToken(_can, _config);
        _can.AddParameters(pump.ParametersById);
        _bench.SetActivePump(pump);
        var control = new PumpControlViewModel(_bench);

        // Frames on 0x200 carry me low byte first in bytes 0 and 1 and fbkw in byte 2.
        control.FbkwValue = 10;
        control.MeValue = 40;
        var seen = new List<int>();
        TestEnvironment.WaitUntil(() =>
        {
            var frames = PCANBasic.TakeWrittenFrames().Where(f => f.ID == 0x200).ToList();
            seen.AddRange(frames.Select(f => f.DATA[0] | f.DATA[1] << 8));
            return frames.Any(f => (f.DATA[0] | f.DATA[1] << 8) == 40 && f.DATA[2] == 10);
        });
        Assert.True(seen.First() < 39, "me ramps up towards its target");

        // A test value raises MeMax to 130 but is not sent, so frames keep 40 in byte 0.
        control.SetValueFromTest("me", 130);
        Thread.Sleep(50);

        Assert.Equal(130, control.MeMax);
        Assert.All(PCANBasic.TakeWrittenFrames().Where(f => f.ID == 0x200), f => Assert.Equal(40, f.DATA[0]));
    }

    /// <summary>The process's threads named as the adapter names its read thread.</summary>
    private static int ReadThreads() => Directory.GetDirectories("/proc/self/task").Count(task =>
    {
        // A thread ending between the listing and this read removes its directory, so the read
        // fails and is not counted.
        try { return File.ReadAllText(Path.Combine(task, "comm")).Trim() == "CAN-Read"; }
        catch (IOException) { return false; }
    });
}
