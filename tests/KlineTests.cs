using ZALVOLIX.Infrastructure.Logging;
using ZALVOLIX.Models;
using ZALVOLIX.Services.Impl;

namespace ZALVOLIX.Tests;

/// <summary>
/// Jobs 5, 6 and 7 through KwpService as the app calls it, over the FTDI stand-in and the pump
/// control unit it plays (stubs/ftd2xx.c), whose state the test writes.
/// </summary>
public class KlineTests : IDisposable
{
    private static readonly string UnitFile = Path.Combine(AppContext.BaseDirectory, "ftd2xx_unit.txt");
    private readonly KwpService _kwp = new(new AppLogger());

    public KlineTests()
    {
        File.WriteAllLines(UnitFile,
        [
            "address F1",
            "ident 0470504026  ",
            "ident DR12345678",
            "ident SWV1-0101 ",
            "ident SWV2-0202 ",
            "ident PC-VP44-01",
            "fault 0209 23",
            "fault 04D2 01",
            // ROM pointer at 9FFE (low byte first) to the model index, 3 bytes before it
            "rom 9FFE 00 80",
            "rom 8003 41 42 43 31 32 33",
            // RAM pointer at 00C6 to the pump ID, 10 bytes before it
            "ram 00C6 0A 90",
            "rom 9000 30 34 37 30 35 30 34 30 32 36",
            "eeprom 0044 40 C0",
            "eeprom 0080 53 4E 31 32 33 34",
        ]);
    }

    public void Dispose() => File.Delete(UnitFile);

    private string Port => _kwp.DetectKLinePort()!;

    [Fact]
    public async Task ReadAllInfo_ReadsIdentificationPointersSerialDfiAndFaults()
    {
        var progress = new List<int>();
        _kwp.ProgressChanged += (percent, _) => progress.Add(percent);

        var info = await _kwp.ReadAllInfoAsync(Port, 0);

        Assert.Equal("1", info[KlineKeys.Result]);
        Assert.Equal("0470504026", info[KlineKeys.ModelReference]);
        Assert.Equal("DR12345678", info[KlineKeys.DataRecord]);
        Assert.Equal("SWV1-0101", info[KlineKeys.SwVersion1]);
        Assert.Equal("SWV2-0202", info[KlineKeys.SwVersion2]);
        Assert.Equal("PC-VP44-01", info[KlineKeys.PumpControl]);
        Assert.Equal("0470504026", info[KlineKeys.PumpId]);
        Assert.Equal("ABC123", info[KlineKeys.ModelIndex]);
        Assert.Equal("SN1234", info[KlineKeys.SerialNumber]);
        Assert.Equal("0.75", info[KlineKeys.Dfi]);
        Assert.Equal($"00521 status 23{Environment.NewLine}01234 status 01", info[KlineKeys.Errors]);
        Assert.Equal([10, 20, 30, 40, 60, 80, 90, 95], progress);
    }

    [Fact]
    public async Task ReadEcuInfoCustom_OfVersion2_StopsAtTheBlockCountAndTheSessionGoesOn()
    {
        // Version 2 reads five identification blocks and reads its pointers through RAM.
        var info = await _kwp.ReadAllInfoAsync(Port, 2);

        Assert.Equal("1", info[KlineKeys.Result]);
        Assert.Equal("PC-VP44-01", info[KlineKeys.PumpControl]);
        Assert.Equal("0470504026", info[KlineKeys.PumpId]);
    }

    [Fact]
    public async Task WriteDfi_ThenReadDfi_GiveBackTheWrittenAngle()
    {
        Assert.Equal("0.4921875", await _kwp.WriteDfiAsync(Port, 0.5f, 1));
        Assert.Equal("0.4921875", await _kwp.ReadDfiAsync(Port));

        // A request that encodes to 0 is written as 1, that is 3/256.
        Assert.Equal("0.01171875", await _kwp.WriteDfiAsync(Port, 0.001f, 2));
        Assert.Equal("0.01171875", await _kwp.ReadDfiAsync(Port));
    }

    [Fact]
    public async Task FaultCodes_AreListed_ThenClearedForTheNextSession()
    {
        Assert.Equal($"00521 status 23{Environment.NewLine}01234 status 01", await _kwp.ReadFaultCodesAsync(Port));

        Assert.Equal(KlineKeys.NoErrors, await _kwp.ClearFaultCodesAsync(Port));
        Assert.Equal(KlineKeys.NoErrors, await _kwp.ReadFaultCodesAsync(Port));
    }

    [Fact]
    public async Task ReadAllInfo_WithNoUnitAnswering_ReportsConnectError()
    {
        File.Delete(UnitFile);

        var info = await _kwp.ReadAllInfoAsync(Port, 0);

        Assert.Equal("0", info[KlineKeys.Result]);
        Assert.Contains("No byte came", info[KlineKeys.ConnectError]);
        // The DFI read fails too, and is not taken for a zero angle.
        Assert.True(double.IsNaN(await new CalibrationService(_kwp, new ConfigurationService(new AppLogger())).ReadDfiAsync()));
    }

    [Fact]
    public async Task ReadFaultCodes_OnAPortThatIsNoCable_ReturnsTheError()
    {
        Assert.Equal("KL5BAUD1", Port);

        Assert.StartsWith("Error:", await _kwp.ReadFaultCodesAsync("NO-SUCH-CABLE"));
    }
}
