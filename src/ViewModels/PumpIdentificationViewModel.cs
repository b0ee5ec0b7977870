/*
 * Lets the user pick a pump definition from the configured list, and reads identification data
 * from a K-Line device to show in bindable properties. Selecting an id loads its definition
 * through the configuration service and raises PumpChanged. ReadKlineAsync detects a port and
 * reads all info using the current pump's KWP version. It copies the values onto the UI thread and
 * may auto-select a matching id, which reloads CurrentPump. IsReading disables the read command
 * while a read runs. LoadPumpIds must run first, or auto-selection has no ids to match.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZALVOLIX.Models;
using ZALVOLIX.Services;

namespace ZALVOLIX.ViewModels;

public sealed partial class PumpIdentificationViewModel : ObservableObject
{
    private readonly IKwpService _kwp;
    private readonly IConfigurationService _config;
    private readonly IAppLogger _log;
    private const string LogId = "PumpIdentVM";

    /// <summary>
    /// Filled only by LoadPumpIds and searched by AutoSelectPumpByKlineId, so while it is empty no
    /// K-Line result can select a pump.
    /// </summary>
    public ObservableCollection<string> PumpIds { get; } = new();

    [ObservableProperty]
    private string? _selectedPumpId;

    [ObservableProperty]
    private PumpDefinition? _currentPump;

    [ObservableProperty]
    private int _progressPercent;

    [ObservableProperty]
    private string _progressMessage = string.Empty;

    /// <summary>
    /// Each change re-evaluates CanReadKline, so the read command is disabled for the duration of a
    /// read.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ReadKlineCommand))]
    private bool _isReading;

    // Live K-Line info (updated in real-time when K-Line is read)
    [ObservableProperty] private string _klineDfi = "-";
    [ObservableProperty] private string _klinePumpId = string.Empty;
    [ObservableProperty] private string _klineSerialNumber = string.Empty;
    [ObservableProperty] private string _klineModelRef = string.Empty;
    [ObservableProperty] private string _klineDataRecord = string.Empty;
    [ObservableProperty] private string _klinePumpControl = string.Empty;
    [ObservableProperty] private string _klineModelIndex = string.Empty;
    [ObservableProperty] private string _klineSwVersion1 = string.Empty;
    [ObservableProperty] private string _klineSwVersion2 = string.Empty;
    [ObservableProperty] private string _klineErrors = string.Empty;
    [ObservableProperty] private string _klineConnectError = string.Empty;

    public PumpIdentificationViewModel(IKwpService kwpService, IConfigurationService configService, IAppLogger logger)
    {
        _kwp = kwpService;
        _config = configService;
        _log = logger;

        // Subscribe to progress updates from KwpService
        _kwp.ProgressChanged += (pct, msg) =>
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                ProgressPercent = pct;
                ProgressMessage = msg;
            });
    }

    public event Action<PumpDefinition>? PumpChanged;

    public void LoadPumpIds()
    {
        PumpIds.Clear();
        foreach (string id in _config.GetPumpIds())
            PumpIds.Add(id);
    }

    partial void OnSelectedPumpIdChanged(string? value)
    {
        // A null or empty selection is ignored, so CurrentPump keeps the last loaded definition.
        if (string.IsNullOrEmpty(value)) return;
        LoadPump(value);
    }

    private void LoadPump(string pumpId)
    {
        var def = _config.LoadPump(pumpId);
        // An unknown id only logs a warning; CurrentPump and PumpChanged subscribers are left
        // untouched.
        if (def == null)
        {
            _log.Warning(LogId, $"Pump {pumpId} not found in database.");
            return;
        }
        CurrentPump = def;
        PumpChanged?.Invoke(def);
        _log.Info(LogId, $"Loaded pump: {pumpId}");
    }

    [RelayCommand(CanExecute = nameof(CanReadKline))]
    private async Task ReadKlineAsync()
    {
        // Port detection happens before IsReading is set, so a missing device returns without ever
        // disabling the command.
        string? port = _kwp.DetectKLinePort();
        if (string.IsNullOrEmpty(port))
        {
            System.Windows.Application.Current.Dispatcher.Invoke(
                () => KlineConnectError = "No K-Line device found");
            return;
        }

        // With no pump loaded, version 0 is passed to the service.
        int kwpVersion = CurrentPump?.KwpVersion ?? 0;
        IsReading = true;
        // The finally clears IsReading even if the read throws, so the command is enabled again.
        try
        {
            var info = await _kwp.ReadAllInfoAsync(port, kwpVersion);

            // A missing key leaves its variable null. Below, null becomes "-" for DFI and an empty
            // string for the rest, so values from an earlier read are cleared.
            info.TryGetValue(KlineKeys.Dfi, out string? dfi);
            info.TryGetValue(KlineKeys.Errors, out string? errors);
            info.TryGetValue(KlineKeys.PumpId, out string? pumpId);
            info.TryGetValue(KlineKeys.SerialNumber, out string? serial);
            info.TryGetValue(KlineKeys.ModelReference, out string? modelRef);
            info.TryGetValue(KlineKeys.ModelIndex, out string? modelIndex);
            info.TryGetValue(KlineKeys.SwVersion1, out string? sw1);
            info.TryGetValue(KlineKeys.SwVersion2, out string? sw2);
            info.TryGetValue(KlineKeys.DataRecord, out string? dataRecord);
            info.TryGetValue(KlineKeys.PumpControl, out string? pumpControl);
            info.TryGetValue(KlineKeys.ConnectError, out string? connectErr);
            info.TryGetValue(KlineKeys.Result, out string? result);

            // Update ViewModel properties live
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                KlineDfi = dfi ?? "-";
                KlineErrors = errors ?? string.Empty;
                KlinePumpId = pumpId ?? string.Empty;
                KlineSerialNumber = serial ?? string.Empty;
                KlineModelRef = modelRef ?? string.Empty;
                KlineModelIndex = modelIndex ?? string.Empty;
                KlineSwVersion1 = sw1 ?? string.Empty;
                KlineSwVersion2 = sw2 ?? string.Empty;
                KlineDataRecord = dataRecord ?? string.Empty;
                KlinePumpControl = pumpControl ?? string.Empty;
                KlineConnectError = connectErr ?? string.Empty;
            });

            // Auto-select the pump based on K-Line result
            if (result == "1" && !string.IsNullOrEmpty(pumpId))
            {
                // Setting SelectedPumpId runs OnSelectedPumpIdChanged, which loads the definition.
                // CurrentPump read below may therefore already be the newly matched pump, unless
                // the id was already selected.
                AutoSelectPumpByKlineId(pumpId);
            }

            var def = CurrentPump;
            // The raw dictionary goes to whichever pump is current after auto-selection. With none
            // loaded it is not stored.
            if (def != null) def.KlineInfo = info;
        }
        finally
        {
            IsReading = false;
        }
    }

    private bool CanReadKline() => !IsReading;

    /// <summary>
    /// An exact, case-sensitive match wins first. Otherwise the first list id that appears inside
    /// the K-Line id, ignoring case, is chosen in collection order: K-Line "ABC123-01" with list
    /// ["XYZ", "abc123"] selects "abc123".
    /// </summary>
    private void AutoSelectPumpByKlineId(string klinePumpId)
    {
        // Try exact match first
        if (PumpIds.Contains(klinePumpId))
        {
            System.Windows.Application.Current.Dispatcher.Invoke(
                () => SelectedPumpId = klinePumpId);
        }
        else
        {
            // Try partial match
            foreach (string id in PumpIds)
            {
                if (klinePumpId.Contains(id, StringComparison.OrdinalIgnoreCase))
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(
                        () => SelectedPumpId = id);
                    return;
                }
            }
            // Reached only when neither the exact nor the substring search matched, so the
            // selection stays as it was.
            _log.Warning(LogId, $"K-Line pump ID '{klinePumpId}' not found in pump database.");
        }
    }
}
