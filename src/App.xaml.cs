using System.Reflection;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Peak.Can.Basic;
using ZALVOLIX.Infrastructure.Logging;
using ZALVOLIX.Infrastructure.Pcan;
using ZALVOLIX.Services;
using ZALVOLIX.Services.Impl;
using ZALVOLIX.ViewModels;

namespace ZALVOLIX;

/// <summary>
/// The start: builds the services, opens the main window on MainViewModel and initialises it.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// The logger exists before the provider, so the startup banner is written before any service
    /// is built and the footer can still be written after the provider is disposed.
    /// </summary>
    private readonly AppLogger _logger = new();
    private ServiceProvider? _services;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _logger.WriteStartupBanner(Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "?");

        var services = new ServiceCollection();
        services.AddSingleton<IAppLogger>(_logger);
        services.AddSingleton<IConfigurationService, ConfigurationService>();
        // A factory is used so the channel comes from the bench configuration when ICanService is
        // first resolved. The baud rate is fixed at 500K here, whatever the pump.
        services.AddSingleton<ICanService>(sp => new PcanAdapter(
            sp.GetRequiredService<IConfigurationService>().Bench.Channel,
            TPCANBaudrate.PCAN_BAUD_500K,
            sp.GetRequiredService<IAppLogger>()));
        services.AddSingleton<IKwpService, KwpService>();
        services.AddSingleton<IBenchService, BenchService>();
        services.AddSingleton<IPdfService, PdfService>();
        services.AddSingleton<IUnlockService, UnlockService>();
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<MainWindow>();
        _services = services.BuildServiceProvider();

        // The window is shown before InitialiseAsync runs, so it is on screen during
        // initialisation. OnStartup returns to the dispatcher at the await.
        _services.GetRequiredService<MainWindow>().Show();
        await _services.GetRequiredService<MainViewModel>().InitialiseAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposing the provider disposes the CAN adapter: its read thread stops and the channel
        // is released.
        _services?.Dispose();
        _logger.WriteShutdownFooter();
        base.OnExit(e);
    }
}
