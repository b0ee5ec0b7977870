using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using ZALVOLIX.Models;
using ZALVOLIX.Services;
using ZALVOLIX.ViewModels;
using ZALVOLIX.ViewModels.Dialogs;
using ZALVOLIX.Views.Dialogs;

namespace ZALVOLIX;

/// <summary>
/// The main window on MainViewModel. The code-behind opens the dialogs and runs the bench
/// parameter editor, which bindings can't do.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _main;
    private readonly IKwpService _kwp;
    private readonly IConfigurationService _config;
    private readonly BenchConfigViewModel _benchParameter = new();
    private ProgressDialog? _klineProgress;

    public MainWindow(MainViewModel main, IKwpService kwpService, IConfigurationService configService)
    {
        InitializeComponent();
        _main = main;
        _kwp = kwpService;
        _config = configService;
        DataContext = main;
        BenchParameterEditor.DataContext = _benchParameter;
        // The list holds the bench parameter objects themselves, so Apply changes what the
        // configuration holds. Saving the settings keeps the change.
        BenchParameterList.ItemsSource = _config.Bench.ParametersByName.Values;
        main.PumpIdentification.PropertyChanged += OnPumpIdentificationChanged;
    }

    private void OnReportClick(object sender, RoutedEventArgs e)
    {
        // The dialog starts from the current operator and client, so OK keeps what isn't changed.
        var report = new ReportViewModel(_config) { OperatorName = _main.OperatorName };
        report.SelectClient(_main.ClientName);
        new ReportDialog(report) { Owner = this }.ShowDialog();
        // Closing without accepting leaves the operator and client as they were.
        if (!report.Accepted) return;
        _main.OperatorName = report.OperatorName;
        _main.ClientName = report.SelectedClientName;
    }

    private void OnKlineErrorsClick(object sender, RoutedEventArgs e)
    {
        var errors = new KlineErrorsViewModel(_kwp, _config, _main.PumpIdentification.KlineErrors);
        new KlineErrorsDialog(errors) { Owner = this }.ShowDialog();
    }

    /// <summary>Shows the K-Line service's progress while the K-Line read runs.</summary>
    private void OnPumpIdentificationChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(PumpIdentificationViewModel.IsReading)) return;
        if (_main.PumpIdentification.IsReading)
        {
            // Subscribed only while a read runs and removed when IsReading turns false, so
            // progress outside a read reaches no dialog.
            _kwp.ProgressChanged += OnKlineProgress;
            // Show, not ShowDialog: the dialog is modeless, so the read keeps running, and the
            // dialog is closed when IsReading turns false.
            _klineProgress = new ProgressDialog(new ProgressViewModel { Title = "Reading K-Line" }) { Owner = this };
            _klineProgress.Show();
        }
        else
        {
            _kwp.ProgressChanged -= OnKlineProgress;
            _klineProgress?.Close();
            _klineProgress = null;
        }
    }

    private void OnKlineProgress(int percent, string message) =>
        Dispatcher.Invoke(() => (_klineProgress?.DataContext as ProgressViewModel)?.Update(percent, message));

    private void OnBenchParameterSelected(object sender, SelectionChangedEventArgs e)
    {
        if (BenchParameterList.SelectedItem is CanBusParameter parameter)
            _benchParameter.LoadParameter(parameter);
    }

    private void OnApplyBenchParameterClick(object sender, RoutedEventArgs e)
    {
        if (BenchParameterList.SelectedItem is not CanBusParameter parameter) return;
        // False means a field did not parse. The warning tells the operator the parameter was not
        // applied.
        if (!_benchParameter.ApplyToParameter(parameter))
            MessageBox.Show("A field does not hold a valid number; the parameter was not applied.",
                "Bench parameter", MessageBoxButton.OK, MessageBoxImage.Warning);
        else
            MessageBox.Show($"{parameter.Name} applied. Save settings to keep it.",
                "Bench parameter", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
