using CommunityToolkit.Mvvm.ComponentModel;

namespace ZALVOLIX.ViewModels;

/// <summary>
/// ViewModel for a single engine parameter indicator with tolerance-based colour coding.
/// </summary>
public sealed partial class GraphicIndicatorViewModel : ObservableObject
{
    [ObservableProperty]
    private string _parameterName = string.Empty;

    [ObservableProperty]
    private double _expectedValue;

    [ObservableProperty]
    private double _tolerance;

    [ObservableProperty]
    private double _currentValue;

    [ObservableProperty]
    private double _progressPercent;

    [ObservableProperty]
    private bool _isWithinTolerance = true;

    [ObservableProperty]
    private bool _hasValue;

    /// <summary>Minimum acceptable value for this parameter.</summary>
    public double MinBound => ExpectedValue - Tolerance;

    /// <summary>Maximum acceptable value for this parameter.</summary>
    public double MaxBound => ExpectedValue + Tolerance;

    /// <summary>Display text for the current value. Shows '---' when no value has been read.</summary>
    public string DisplayValue => HasValue ? CurrentValue.ToString("F1") : "---";

    partial void OnExpectedValueChanged(double value)
    {
        OnPropertyChanged(nameof(MinBound));
        OnPropertyChanged(nameof(MaxBound));
        // Bar position and the tolerance flag depend on the bounds, so they are refreshed when they
        // change, but only once a reading exists.
        if (HasValue) OnCurrentValueChanged(CurrentValue);
    }

    partial void OnToleranceChanged(double value)
    {
        OnPropertyChanged(nameof(MinBound));
        OnPropertyChanged(nameof(MaxBound));
        if (HasValue) OnCurrentValueChanged(CurrentValue);
    }

    partial void OnCurrentValueChanged(double value)
    {
        // The first reading marks the indicator as filled, even a reading of 0.
        HasValue = true;
        RecalculateProgress(value);
        IsWithinTolerance = Math.Abs(value - ExpectedValue) <= Tolerance;
        OnPropertyChanged(nameof(DisplayValue));
    }

    /// <summary>Calculates progress bar percentage where the tolerance zone occupies 60% of the bar width.</summary>
    private void RecalculateProgress(double value)
    {
        var toleranceValue = 2 * Tolerance;
        if (toleranceValue <= 0)
        { ProgressPercent = 50; return; }

        // The margin on each side leaves the tolerance band at 60% of the bar. Expected 10 and
        // tolerance 1 give a margin of 2/3 and a bar from about 8.33 to 11.67.
        var margin = (100.0 * toleranceValue / 60 - toleranceValue) / 2;
        var minVal = ExpectedValue - Tolerance - margin;
        var maxVal = ExpectedValue + Tolerance + margin;

        var range = maxVal - minVal;
        if (range <= 0) { ProgressPercent = 50; return; }

        var pct = ((value - minVal) / range) * 100.0;
        // The bar never drops below 5%, so a far-low reading still shows a sliver.
        ProgressPercent = Math.Clamp(pct, 5.0, 100.0);
    }

    /// <summary>Resets the indicator to its initial state.</summary>
    public void Reset()
    {
        // Setting CurrentValue fires the change handler, which sets HasValue to true. HasValue is
        // therefore cleared afterwards, and the order matters.
        CurrentValue = 0;
        ProgressPercent = 0;
        IsWithinTolerance = true;
        HasValue = false;
        OnPropertyChanged(nameof(DisplayValue));
    }
}
