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

    private void OnClientSelected(object sender, System.Windows.Controls.SelectionChangedEventArgs e) =>
        ((ReportViewModel)DataContext).SelectClient((string)((System.Windows.Controls.ListBox)sender).SelectedItem);
}
