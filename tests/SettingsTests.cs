/*
 * Checks that settings, sensors, clients and bench parameters written by ConfigurationService are
 * read back equal by a fresh instance. It also covers the bench parameter editor's load, apply and
 * save cycle and the logger's daily file. The two culture tests switch CurrentCulture to one that
 * writes a decimal comma and restore it in a finally block, so later tests keep the original
 * culture. Each culture test first empties the config folder through TestEnvironment, so only what
 * the test itself saves is read back.
 */
using System.Globalization;
using ZALVOLIX.Infrastructure.Logging;
using ZALVOLIX.Models;
using ZALVOLIX.Services.Impl;
using ZALVOLIX.ViewModels;

namespace ZALVOLIX.Tests;

/// <summary>
/// Jobs 13, 15 and 16: saving settings, sensors, clients and the bench, reading them back at the
/// next start, the bench parameter editor, and the daily log.
/// </summary>
public class SettingsTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own logger.
    /// </summary>
    private readonly AppLogger _log = new();

    [Fact]
    public void SaveSettings_AreReadBackEqual_UnderADecimalCommaCulture()
    {
        var culture = CultureInfo.CurrentCulture;
        // In es-ES the decimal separator is a comma, so a culture-bound number format in saving or
        // reading would change values such as 0.12 and 7.25.
        CultureInfo.CurrentCulture = new CultureInfo("es-ES");
        try
        {
            // Without samples the first service starts from its defaults, not from files left by
            // an earlier test.
            TestEnvironment.ResetConfig(withSamples: false);
            var config = new ConfigurationService(_log);
            config.Settings.CompanyName = "Bombas Sur";
            config.Settings.TempMax = 50;
            config.Settings.ToleranceUpExtension = 0.12;
            config.Settings.LastRotationDirection = 2;
            // The read-back pairs 300 rpm with 0.18 and 600 with 0.05, so the constructor takes
            // the voltage first.
            config.Settings.Relations = [new RpmVoltageRelation(0.18, 300), new RpmVoltageRelation(0.05, 600)];
            config.Settings.Sensors[1] = SensorConfiguration.DefaultPressureSensor();
            config.Settings.Sensors[2] = new SensorConfiguration { Number = 2, SensorName = "Flow", Gain = 1.5, MaxVal = 7.25 };
            config.Clients["Acme"] = "555 123";

            // As MainViewModel.SaveSettings.
            config.SaveSettings();
            // The bench is written by its own call, apart from SaveSettings.
            config.SaveBench();
            // A second service sees only what the two save calls put on disk.
            var next = new ConfigurationService(_log);

            Assert.Equal(("Bombas Sur", 50, 0.12, (short)2), (next.Settings.CompanyName, next.Settings.TempMax, next.Settings.ToleranceUpExtension, next.Settings.LastRotationDirection));
            Assert.Equal([(300, 0.18), (600, 0.05)], next.Settings.Relations.Select(r => (r.Rpm, r.Voltage)));
            Assert.Equivalent(config.Settings.Sensors, next.Settings.Sensors);
            // A negative fractional value from the default pressure sensor, checked by value as
            // well as by equivalence.
            Assert.Equal(-4.1, next.Settings.Sensors[1].Offset);
            Assert.Equal("555 123", next.Clients["Acme"]);
            foreach (var saved in config.Bench.ParametersByName.Values)
                Assert.Equivalent(saved, next.Bench.ParametersByName[saved.Name]);
            Assert.False(next.Bench.ParametersByName[BenchParameterNames.Rpm].IsReceive);
            Assert.Equal(config.Bench.Relays.Keys, next.Bench.Relays.Keys);
            // Without config.xml the sensors are still read from their own file.
            File.Delete(Path.Combine(TestEnvironment.ConfigFolder, "config.xml"));
            // The sensors still match after config.xml is gone, so they come from a separate file.
            Assert.Equivalent(config.Settings.Sensors, new ConfigurationService(_log).Settings.Sensors);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void BenchParameterEditor_AppliesTheFields_AndSaveSettingsKeepsThem_UnderADecimalCommaCulture()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("es-ES");
        try
        {
            TestEnvironment.ResetConfig(withSamples: false);
            var config = new ConfigurationService(_log);
            var qDelivery = config.Bench.ParametersByName[BenchParameterNames.QDelivery];
            // This snapshot lets the test prove that loading and applying with no edits leaves
            // every field as it was.
            string unchanged = qDelivery.ToXml().ToString();
            var editor = new BenchConfigViewModel();
            editor.LoadParameter(qDelivery);
            Assert.True(editor.ApplyToParameter(qDelivery));
            Assert.Equal(unchanged, qDelivery.ToXml().ToString());

            var qOver = config.Bench.ParametersByName[BenchParameterNames.QOver];
            editor.LoadParameter(qOver);
            // The message id loads as hex without a prefix, and P2 keeps a decimal point despite
            // the es-ES culture.
            Assert.Equal(("8", "2", "0", "0.51"), (editor.MessageIdHex, editor.ByteH, editor.ByteL, editor.P2));

            editor.MessageIdHex = "1A";
            editor.ByteH = "4";
            editor.P2 = "0.6";
            Assert.True(editor.ApplyToParameter(qOver));
            // Only these accepted edits are saved; nothing is saved after the refused applies
            // below.
            config.SaveBench();
            editor.P3 = "x";

            // "x" is not a number, so the whole apply is refused.
            Assert.False(editor.ApplyToParameter(qOver));
            // A typed decimal comma is refused, not read as a thousands separator.
            editor.P3 = "1,5";
            Assert.False(editor.ApplyToParameter(qOver));
            // The reloaded QOver holds the edits from the accepted apply, with P3 still at its
            // saved 1E-06.
            var saved = new ConfigurationService(_log).Bench.ParametersByName[BenchParameterNames.QOver];
            Assert.Equal((0x1Au, (ushort)4, 0.6, 1E-06), (saved.MessageId, saved.ByteH, saved.P2, saved.P3));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void Log_AppendsTaggedLinesToTheDailyFile_AndTheShutdownFooter()
    {
        // The level is written as a three-letter tag and the source in upper case, followed by
        // "->".
        _log.Warning("PcanAdapter", "bus heavy");
        _log.Debug("BenchService", "tick");
        _log.WriteShutdownFooter();

        // The log file is named after the current local date.
        string file = Path.Combine(TestEnvironment.LogFolder, $"LOG_{DateTime.Now:yyyy_MM_dd}.txt");
        string text = File.ReadAllText(file);
        Assert.Matches(@"\[\d\d:\d\d:\d\d\] \[WAR\] PCANADAPTER-> bus heavy", text);
        Assert.Contains("[DBG] BENCHSERVICE-> tick", text);
        Assert.Contains("-- STOPPED ", text);
    }
}
