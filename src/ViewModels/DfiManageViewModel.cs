/*
 * Lets a WPF view read and write a DFI value through a K-Line service. Each command first detects
 * the port, and shows a warning and stops if none is found. Otherwise it sets IsBusy, which
 * disables both commands, listens to the service's progress events for the length of the call, and
 * parses the returned string to update the value. SetDfi keeps CurrentDfi and the slider position
 * in step, and the value written comes from the slider, not from CurrentDfi.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZALVOLIX.Services;

namespace ZALVOLIX.ViewModels;

/// <summary>
/// ViewModel for DFI management via K-Line protocol.
/// Handles reading and writing DFI values to/from the ECU connected
/// through a K-Line adapter using KW1281 communication.
/// </summary>
public sealed partial class DfiManageViewModel : ObservableObject
{
    private readonly IKwpService _kwp;
    private readonly IConfigurationService _config;
    private const string LogId = "DfiManageViewModel";

    [ObservableProperty]
    private double _currentDfi;

    [ObservableProperty]
    private int _versionIndex = 1;

    /// <summary>
    /// Slider position in hundredths of a DFI unit, so 150 stands for 1.50; a change also raises a
    /// notice for SliderDfiValue.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SliderDfiValue))]
    private int _sliderRaw;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ReadDfiCommand))]
    [NotifyCanExecuteChangedFor(nameof(WriteDfiCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isAutoMode = true;

    [ObservableProperty]
    private int _progressPercent;

    [ObservableProperty]
    private string _progressMessage = string.Empty;

    public DfiManageViewModel(IKwpService kwpService, IConfigurationService configService)
    {
        _kwp = kwpService;
        _config = configService;
    }

    /// <summary>Slider-derived DFI value with 0.01 precision.</summary>
    public double SliderDfiValue => Math.Round(SliderRaw / 100.0, 2);

    /// <summary>Sets the DFI value on UI thread with 0.01 precision.</summary>
    public void SetDfi(double dfi)
    {
        var rounded = Math.Round(dfi, 2);
        // Runs through the dispatcher so the bound properties are set on the UI thread. For
        // example, 1.234 rounds to 1.23 and gives a slider position of 123.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            CurrentDfi = rounded;
            SliderRaw = (int)Math.Round(rounded * 100);
        });
    }

    [RelayCommand(CanExecute = nameof(CanOperate))]
    private async Task ReadDfiAsync()
    {
        var port = _kwp.DetectKLinePort();
        if (string.IsNullOrEmpty(port))
        {
            System.Windows.MessageBox.Show(
                "K-Line device not found. Check that the FTDI adapter is connected.",
                "K-Line Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        IsBusy = true;
        _kwp.ProgressChanged += OnProgress;
        try
        {
            var dfiStr = await _kwp.ReadDfiAsync(port);
            // The invariant culture makes a "." decimal parse the same on any locale. A reply that
            // cannot be parsed leaves the shown value unchanged.
            if (double.TryParse(dfiStr, NumberStyles.Any, CultureInfo.InvariantCulture, out var val))
                SetDfi(val);
        }
        finally
        {
            // Unsubscribing in finally, even when the service throws, keeps the handler from being
            // attached again on each run.
            _kwp.ProgressChanged -= OnProgress;
            IsBusy = false;
            ProgressPercent = 0;
            ProgressMessage = string.Empty;
        }
    }

    [RelayCommand(CanExecute = nameof(CanOperate))]
    private async Task WriteDfiAsync()
    {
        var port = _kwp.DetectKLinePort();
        if (string.IsNullOrEmpty(port))
        {
            System.Windows.MessageBox.Show(
                "K-Line device not found. Check that the FTDI adapter is connected.",
                "K-Line Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // Read before the call starts, so the value and version sent are the ones shown when the
        // command began.
        var value = (float)SliderDfiValue;
        var version = VersionIndex;

        IsBusy = true;
        _kwp.ProgressChanged += OnProgress;
        try
        {
            var dfiStr = await _kwp.WriteDfiAsync(port, value, version);
            if (double.TryParse(dfiStr, NumberStyles.Any, CultureInfo.InvariantCulture, out var val))
                SetDfi(val);
        }
        finally
        {
            _kwp.ProgressChanged -= OnProgress;
            IsBusy = false;
            ProgressPercent = 0;
            ProgressMessage = string.Empty;
        }
    }

    private bool CanOperate() => !IsBusy;

    /// <summary>
    /// Progress events are passed through the dispatcher before the bound properties change.
    /// </summary>
    private void OnProgress(int pct, string msg) =>
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            ProgressPercent = pct;
            ProgressMessage = msg;
        });
}
