/*
 * Reads and clears fault codes over a detected K-Line port and shows the text that the service
 * returns. Each command first resolves the port and then sets IsBusy, which disables both commands
 * until the finally block clears it and resets the progress fields. Progress events from the
 * service are passed to the UI dispatcher and stored in ProgressPercent and ProgressMessage. The
 * handler is attached in the constructor and removed only by Close, which then raises
 * RequestClose.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZALVOLIX.Services;

namespace ZALVOLIX.ViewModels.Dialogs;

/// <summary>
/// ViewModel for the K-Line errors dialog.
/// Reads and clears fault codes; all I/O is routed through IKwpService.
/// </summary>
public sealed partial class KlineErrorsViewModel : ObservableObject
{
    private readonly IKwpService _kwp;
    private readonly IConfigurationService _config;

    public event Action? RequestClose;

    // ── Observable state ────────────────────────────────────────────────────

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ReadErrorsCommand))]
    [NotifyCanExecuteChangedFor(nameof(ClearErrorsCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private string _errorText = string.Empty;

    [ObservableProperty]
    private int _progressPercent;

    [ObservableProperty]
    private string _progressMessage = string.Empty;

    // ── Constructor ─────────────────────────────────────────────────────────

    public KlineErrorsViewModel(
        IKwpService   kwpService,
        IConfigurationService configService,
        string        initialErrors = "")
    {
        _kwp    = kwpService;
        _config = configService;
        ErrorText = initialErrors;
        _kwp.ProgressChanged += OnProgress;
    }

    // ── Commands ────────────────────────────────────────────────────────────

    [RelayCommand(CanExecute = nameof(CanOperate))]
    private async Task ReadErrorsAsync()
    {
        var port = GetPort();
        if (port is null) return;
        IsBusy = true;
        // ErrorText takes whatever string the service returns; if the call throws, the finally
        // block still clears the busy state and the exception leaves the command.
        try   { ErrorText = await _kwp.ReadFaultCodesAsync(port); }
        finally { IsBusy = false; ProgressPercent = 0; ProgressMessage = string.Empty; }
    }

    [RelayCommand(CanExecute = nameof(CanOperate))]
    private async Task ClearErrorsAsync()
    {
        var port = GetPort();
        if (port is null) return;
        IsBusy = true;
        try
        {
            // The clear result is shown only until the follow-up read overwrites it, so the dialog
            // ends on the current fault list.
            ErrorText = await _kwp.ClearFaultCodesAsync(port);
            // Re-read to confirm clear
            ErrorText = await _kwp.ReadFaultCodesAsync(port);
        }
        finally { IsBusy = false; ProgressPercent = 0; ProgressMessage = string.Empty; }
    }

    [RelayCommand]
    private void Close()
    {
        _kwp.ProgressChanged -= OnProgress;
        RequestClose?.Invoke();
    }

    // ── Helpers ─────────────────────────────────────────────────────────────

    private bool CanOperate() => !IsBusy;

    /// <summary>Auto-detects the K-Line port. Shows a warning if not found.</summary>
    private string? GetPort()
    {
        var detected = _kwp.DetectKLinePort();
        // A null or empty detection result counts as no port, so the warning is shown and the
        // command returns before IsBusy is set.
        if (!string.IsNullOrEmpty(detected)) return detected;

        MessageBox.Show(
            "K-Line device not found. Check that the FTDI adapter is connected.",
            "K-Line Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        return null;
    }

    private void OnProgress(int pct, string msg)
        => System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            ProgressPercent = pct;
            ProgressMessage  = msg;
        });
}
