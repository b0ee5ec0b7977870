/*
 * Shows a ProgressViewModel as its DataContext and hooks no close event.
 */
using ZALVOLIX.ViewModels.Dialogs;

namespace ZALVOLIX.Views.Dialogs;

public partial class ProgressDialog
{
    public ProgressDialog(ProgressViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }
}
