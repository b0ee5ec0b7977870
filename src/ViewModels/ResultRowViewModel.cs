/*
 * Holds one result row for display: phase and parameter names, target, tolerance and measured
 * average, plus a pass flag that ResultLabel turns into "PASS" or "FAIL".
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZALVOLIX.ViewModels;

public sealed partial class ResultRowViewModel : ObservableObject
{
    [ObservableProperty] private string _phaseName = string.Empty;
    [ObservableProperty] private string _parameterName = string.Empty;
    [ObservableProperty] private double _target;
    [ObservableProperty] private double _tolerance;
    [ObservableProperty] private double _average;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ResultLabel))]
    private bool _passed;

    /// <summary>
    /// Computed from Passed, whose change notification also announces this label.
    /// </summary>
    public string ResultLabel => Passed ? "PASS" : "FAIL";
}
