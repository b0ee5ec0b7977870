using ZALVOLIX.ViewModels.Dialogs;

namespace ZALVOLIX.Views.Dialogs;

public partial class ReportDialog
{
    public ReportDialog(ReportViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        // The view model closes the window by raising RequestClose, so it never needs a reference
        // to the view.
        vm.RequestClose += Close;
    }

    /// <summary>Refreshing the client list clears the selection; that keeps the name typed.</summary>
    private void OnClientSelected(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (((System.Windows.Controls.ListBox)sender).SelectedItem is string name)
            ((ReportViewModel)DataContext).SelectClient(name);
    }
}
