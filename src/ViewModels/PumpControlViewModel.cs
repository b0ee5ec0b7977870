using CommunityToolkit.Mvvm.ComponentModel;
using ZALVOLIX.Models;
using ZALVOLIX.Services;

namespace ZALVOLIX.ViewModels;

/// <summary>
/// Pump parameter sliders: each has a live value, a learned min, a learned max and an increment step.
/// </summary>
public sealed partial class PumpControlViewModel : ObservableObject
{
    private readonly IBenchService _bench;
    /// <summary>
    /// While this is true, value changes update the sliders without calling the bench, so values
    /// coming from the bench or a reset are not sent back.
    /// </summary>
    private bool _suppressSend;

    [ObservableProperty] private double _fbkwValue;
    [ObservableProperty] private double _fbkwMin;
    [ObservableProperty] private double _fbkwMax = 100;
    [ObservableProperty] private double _fbkwStep = 10;

    [ObservableProperty] private double _meValue;
    [ObservableProperty] private double _meMin;
    [ObservableProperty] private double _meMax = 100;
    [ObservableProperty] private double _meStep = 10;

    [ObservableProperty] private double _preInValue;
    [ObservableProperty] private double _preInMin;
    [ObservableProperty] private double _preInMax = 100;
    [ObservableProperty] private double _preInStep = 10;

    [ObservableProperty] private bool _isPreInVisible;
    [ObservableProperty] private bool _isEnabled;

    public PumpControlViewModel(IBenchService bench)
    {
        _bench = bench;
    }

    partial void OnFbkwValueChanged(double value)
    {
        if (!_suppressSend) _bench.SetPumpControlValue(PumpParameterNames.Fbkw, value);
    }

    partial void OnMeValueChanged(double value)
    {
        if (!_suppressSend) _bench.SetPumpControlValue(PumpParameterNames.Me, value);
    }

    partial void OnPreInValueChanged(double value)
    {
        if (!_suppressSend) _bench.SetPumpControlValue(PumpParameterNames.PreIn, value);
    }

    /// <summary>
    /// Applies a value the measurement drove onto the matching slider without echoing it back
    /// to the bench, widening the learned min/max when the value goes out of range.
    /// </summary>
    public void SetValueFromTest(string paramName, double value)
    {
        // Raised before any property is assigned, because setting MeValue, FbkwValue or PreInValue
        // would otherwise call SetPumpControlValue.
        _suppressSend = true;
        try
        {
            switch (paramName)
            {
                case PumpParameterNames.Me:
                    // A value above the max cannot also be below the min, so only one bound
                    // widens. For example, 130 with range 0–100 gives 0–130.
                    if (value > MeMax) { MeMax = value; }
                    else if (value < MeMin) { MeMin = value; }
                    // The value is assigned after the bound widens, so it never lies outside the
                    // range the slider shows.
                    MeValue = value;
                    break;
                case PumpParameterNames.Fbkw:
                    if (value > FbkwMax) { FbkwMax = value; }
                    else if (value < FbkwMin) { FbkwMin = value; }
                    FbkwValue = value;
                    break;
                case PumpParameterNames.PreIn:
                    if (value > PreInMax) { PreInMax = value; }
                    else if (value < PreInMin) { PreInMin = value; }
                    PreInValue = value;
                    break;
            }
        }
        finally
        {
            // This runs in finally, so a throwing property handler cannot leave sending switched
            // off.
            _suppressSend = false;
        }
    }

    /// <summary>Resets values, learned min/max and the increment steps back to their 0–100 / 10 defaults.</summary>
    public void Reset()
    {
        // A reset must not push zeros to the bench; only the operator's own slider moves are sent.
        _suppressSend = true;
        try
        {
            FbkwValue = 0; FbkwMin = 0; FbkwMax = 100; FbkwStep = 10;
            MeValue = 0; MeMin = 0; MeMax = 100; MeStep = 10;
            PreInValue = 0; PreInMin = 0; PreInMax = 100; PreInStep = 10;
        }
        finally
        {
            _suppressSend = false;
        }
    }
}
