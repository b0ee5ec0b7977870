using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZALVOLIX.Models;

namespace ZALVOLIX.ViewModels;

/// <summary>
/// State of one phase card: the definition (enabled / critical), mode-A live values and mode-B result.
/// </summary>
public sealed partial class PhaseCardViewModel : ObservableObject
{
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private bool _isCritical;
    [ObservableProperty] private bool _isEnabled = true;
    [ObservableProperty] private bool _isActive;
    [ObservableProperty] private bool _isPassed;
    [ObservableProperty] private bool _isFailed;
    [ObservableProperty] private string _resultText = string.Empty;
    [ObservableProperty] private bool _showOperationValues;

    /// <summary>Definition object this card mirrors; kept in sync when the operator toggles it.</summary>
    internal PhaseDefinition? Source { get; set; }

    /// <summary>Raised when the operator toggles enable so the VM can persist the setting.</summary>
    internal Action<PhaseCardViewModel>? EnabledChanged { get; set; }

    public ObservableCollection<OperationValueViewModel> OperationValues { get; } = new();
    public ObservableCollection<OperationValueViewModel> ReadyValues { get; } = new();
    public ObservableCollection<GraphicIndicatorViewModel> ResultIndicators { get; } = new();

    partial void OnIsEnabledChanged(bool value)
    {
        // Source is null when the card is not bound to a definition; the toggle then changes only
        // the card's own state.
        if (Source is not null) Source.Enabled = value;
        // The same rule as Reset: an enabled card shows a dash placeholder and a disabled card
        // shows "disabled".
        ResultText = value ? "–" : "disabled";
        // This runs after Source is updated, so the handler sees the new Enabled value when it
        // persists.
        EnabledChanged?.Invoke(this);
    }

    /// <summary>Clears the mode-B result and indicators for a fresh measurement cycle.</summary>
    public void Reset()
    {
        IsActive = false;
        IsPassed = false;
        IsFailed = false;
        // The enable flag survives a reset, so a disabled phase keeps its "disabled" text across
        // measurement cycles.
        ResultText = IsEnabled ? "–" : "disabled";
        foreach (var ind in ResultIndicators) ind.Reset();
    }
}
