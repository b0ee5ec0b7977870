using System.Runtime.CompilerServices;
using Peak.Can.Basic;
using ZALVOLIX.Infrastructure.Logging;
using ZALVOLIX.Infrastructure.Pcan;
using ZALVOLIX.Services.Impl;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ZALVOLIX.Tests;

/// <summary>
/// The tests share the stand-ins and the files under the home folder, so they run one at a time,
/// in a home folder of their own.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), $"zalvolix-tests-{Environment.ProcessId}");
    public static string ConfigFolder => Path.Combine(Home, ".ZALVOLIX", "config");
    public static string LogFolder => Path.Combine(Home, ".ZALVOLIX", "log");

    [ModuleInitializer]
    internal static void UseOwnHome()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("USERPROFILE", Home);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Home, true);
    }

    /// <summary>An empty config folder, with the shipped pumps.xml and status.xml when asked.</summary>
    public static void ResetConfig(bool withSamples = true)
    {
        if (Directory.Exists(ConfigFolder)) Directory.Delete(ConfigFolder, true);
        Directory.CreateDirectory(ConfigFolder);
        if (!withSamples) return;
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "config")))
            File.Copy(file, Path.Combine(ConfigFolder, Path.GetFileName(file)));
    }

    /// <summary>The services as the app's start builds them, on a fresh config folder.</summary>
    public static (AppLogger Log, ConfigurationService Config, PcanAdapter Can, BenchService Bench) Services()
    {
        ResetConfig();
        var log = new AppLogger();
        var config = new ConfigurationService(log);
        var can = new PcanAdapter(config.Bench.Channel, TPCANBaudrate.PCAN_BAUD_500K, log);
        return (log, config, can, new BenchService(can, config, log));
    }

    /// <summary>Undoes Services and ConnectWithToken: senders stopped, channel released, no token.</summary>
    public static void Release(PcanAdapter can, BenchService bench)
    {
        bench.StopPumpSender();
        can.Dispose();
        PCANBasic.CarriesOemToken = false;
    }

    /// <summary>Connects as MainViewModel.ConnectCan does, on an adapter that carries the OEM token.</summary>
    public static void ConnectWithToken(PcanAdapter can, ConfigurationService config)
    {
        PCANBasic.CarriesOemToken = true;
        can.SetParameters(config.Bench.ParametersById);
        Assert.True(can.Connect());
        PCANBasic.TakeWrittenFrames();
    }

    public static void WaitUntil(Func<bool> condition, int timeoutMs = 5000)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(clock.ElapsedMilliseconds < timeoutMs, "condition not met in time");
            Thread.Sleep(5);
        }
    }
}
