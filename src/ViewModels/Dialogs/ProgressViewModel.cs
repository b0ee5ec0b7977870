/*
 * Holds the title, percent and message for a progress dialog; Update sets the percent and message
 * together from one report and leaves the title as it is.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZALVOLIX.ViewModels.Dialogs;

public sealed partial class ProgressViewModel : ObservableObject
{
    [ObservableProperty] private string _title = string.Empty;
    [ObservableProperty] private int _progressPercent;
    [ObservableProperty] private string _verboseMessage = string.Empty;

    public void Update(int percent, string message)
    {
        ProgressPercent = percent;
        VerboseMessage = message;
    }
}
