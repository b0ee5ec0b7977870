using CommunityToolkit.Mvvm.ComponentModel;

namespace ZALVOLIX.ViewModels;

/// <summary>A live operation-variable value shown under a phase card (mode A).</summary>
public sealed partial class OperationValueViewModel : ObservableObject
{
    /// <summary>
    /// Name and Value raise change notifications, so a phase card's live readout updates as the
    /// measurement writes new values.
    /// </summary>
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private double _value;
}
