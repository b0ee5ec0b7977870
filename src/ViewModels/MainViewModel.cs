/*
 * Coordinates the test-bench window: it connects the CAN adapter, brings bench, unlock and KWP
 * service events onto the UI thread, and polls bench and pump readings on a dispatcher timer.
 * Choosing a pump swaps the CAN parameters registered for the previous pump, changes the bit rate
 * when the new pump needs another one, resets the displays and restarts the periodic senders.
 * Starting a test runs the immobilizer unlock when the pump needs one, then the bench sequence,
 * whose TestStarted and TestFinished events set IsTestRunning, start and stop the pump sender and
 * load the results. IsTestRunning and IsCanConnected decide whether the start, stop and report
 * commands can run. InitialiseAsync loads the pump IDs, connects and starts the refresh timer.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZALVOLIX.Models;
using ZALVOLIX.Services;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Threading;
using Peak.Can.Basic;

namespace ZALVOLIX.ViewModels
{
    public sealed partial class MainViewModel : ObservableObject
    {
        // ── Services ─────────────────────────────────────────────
        private readonly ICanService _can;
        private readonly IBenchService _bench;
        private readonly IConfigurationService _config;
        private readonly IPdfService _pdf;
        private readonly IUnlockService _unlock;
        private readonly IAppLogger _log;

        /// <summary>
        /// Tag passed as the source in every log call made by this class.
        /// </summary>
        private const string LogId = "MainViewModel";

        // ── Sub-ViewModels ───────────────────────────────────────
        public PumpIdentificationViewModel PumpIdentification { get; }
        public TestPanelViewModel TestPanel { get; } = new();
        public ResultDisplayViewModel ResultDisplay { get; } = new();
        public DfiManageViewModel DfiViewModel { get; }
        /// <summary>
        /// Assigned once in the constructor. Handlers reach it with ?. and OnPumpChanged uses !.
        /// </summary>
        public PumpControlViewModel? PumpControl { get; private set; }
        public StatusDisplayViewModel StatusDisplay1 { get; } = new();
        public StatusDisplayViewModel StatusDisplay2 { get; } = new();

        // ── Observable properties ────────────────────────────────
        [ObservableProperty] private string _canStatusText = "Disconnected";
        /// <summary>
        /// CanStartTest reads this flag, so each change makes the Start command check again whether
        /// it can run.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(StartTestCommand))]
        private bool _isCanConnected;
        [ObservableProperty] private double _benchRpm;
        [ObservableProperty] private double _tempIn;
        [ObservableProperty] private double _tempOut;
        [ObservableProperty] private double _temp4;
        [ObservableProperty] private double _qDelivery;
        [ObservableProperty] private double _qOver;
        [ObservableProperty] private double _pressure;
        [ObservableProperty] private double _psgEncoderValue;
        [ObservableProperty] private double _pumpRpm;
        [ObservableProperty] private double _pumpTemp;
        [ObservableProperty] private double _pumpMe;
        [ObservableProperty] private double _pumpFbkw;
        [ObservableProperty] private double _pumpTein;
        [ObservableProperty] private bool _isBenchConnected;
        [ObservableProperty] private bool _isPumpConnected;
        [ObservableProperty] private bool _isOilCirculating;
        /// <summary>
        /// The start, stop and report conditions all read this flag, so a change updates the
        /// enabled state of all three commands.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(StartTestCommand))]
        [NotifyCanExecuteChangedFor(nameof(StopTestCommand))]
        [NotifyCanExecuteChangedFor(nameof(GenerateReportCommand))]
        private bool _isTestRunning;
        [ObservableProperty] private bool _lastTestSuccess;
        [ObservableProperty] private string _currentPhaseName = string.Empty;
        [ObservableProperty] private string _verboseStatus = string.Empty;
        [ObservableProperty] private string _operatorName = string.Empty;
        [ObservableProperty] private string _clientName = string.Empty;
        /// <summary>
        /// Starts true, turns false when a run begins, and turns true again only after
        /// GenerateReport writes a file.
        /// </summary>
        [ObservableProperty] private bool _isTestSaved = true;

        // ── Convenience ──────────────────────────────────────────
        public PumpDefinition? CurrentPump => PumpIdentification.CurrentPump;

        /// <summary>
        /// A new source is created for each run. StopTest cancels it, and a cancel that arrives
        /// during the unlock step ends the run before the bench sequence starts.
        /// </summary>
        private System.Threading.CancellationTokenSource? _testCts;

        // The pump whose CAN parameters are registered, and the bit rate in use (the app starts the
        // adapter at 500K).
        private PumpDefinition? _pumpOnCan;
        private TPCANBaudrate _canBaudrate = TPCANBaudrate.PCAN_BAUD_500K;

        // Refresh timer
        private DispatcherTimer? _refreshTimer;

        /// <summary>
        /// Service events can be raised off the UI thread, so each handler goes through
        /// Dispatcher.Invoke before it touches bound properties or sub-view-models. Invoke is
        /// synchronous, so the thread that raised the event waits until the UI work is done.
        /// </summary>
        public MainViewModel(
            ICanService canService,
            IKwpService kwpService,
            IBenchService benchService,
            IConfigurationService configService,
            IPdfService pdfService,
            IUnlockService unlockService,
            IAppLogger logger)
        {
            _can = canService;
            _bench = benchService;
            _config = configService;
            _pdf = pdfService;
            _unlock = unlockService;
            _log = logger;

            // ── Create sub-VMs with DI services so they can start their own senders ──
            PumpIdentification = new PumpIdentificationViewModel(kwpService, configService, logger);
            DfiViewModel = new DfiManageViewModel(kwpService, configService);
            PumpControl = new PumpControlViewModel(benchService);

            // Wire sub-VM events to MainViewModel orchestration
            PumpIdentification.PumpChanged += OnPumpChanged;

            // Values that the running test sets are copied into the manual pump-control panel so
            // it shows the same setpoints.
            _bench.PumpControlValueSet += (name, val) =>
                Application.Current.Dispatcher.Invoke(() => PumpControl?.SetValueFromTest(name, val));

            // Wire service events to ViewModel
            _can.StatusChanged += (msg, ok) => Application.Current.Dispatcher.Invoke(() =>
            {
                CanStatusText = msg;
                IsCanConnected = ok;
            });

            _bench.TestStarted += OnTestStarted;
            _bench.TestFinished += OnTestFinished;
            _bench.PhaseChanged += phase => Application.Current.Dispatcher.Invoke(() =>
            {
                CurrentPhaseName = phase;
                TestPanel.SetActivePhase(phase);
            });
            _bench.VerboseMessage += msg => Application.Current.Dispatcher.Invoke(() =>
            {
                VerboseStatus = msg;
                TestPanel.StatusText = msg;
            });
            _bench.PsgSyncError += () =>
                Application.Current.Dispatcher.Invoke(() => ShowPsgSyncError());
            _bench.PhaseCompleted += (phase, passed) =>
                Application.Current.Dispatcher.Invoke(() => TestPanel.SetPhaseResult(phase, passed));

            // The third argument of ToleranceUpdated is ignored; only the parameter name and value
            // reach the live indicator.
            _bench.ToleranceUpdated += (paramName, value, _) =>
                Application.Current.Dispatcher.Invoke(() =>
                    TestPanel.UpdateLiveIndicator(paramName, value));

            _unlock.StatusChanged += msg =>
                Application.Current.Dispatcher.Invoke(() => VerboseStatus = msg);

            // KWP disconnect and reconnect requests switch the Electronic relay off and on.
            kwpService.PumpDisconnectRequested += OnKwpDisconnectPump;
            kwpService.PumpReconnectRequested += OnKwpReconnectPump;
        }

        
        /// <summary>
        /// A null selection returns at once, so the previous pump stays registered on CAN and its
        /// senders keep running. Otherwise the senders are stopped before the active pump changes
        /// and started again at the end, once the new parameters, bit rate and displays are in
        /// place.
        /// </summary>
        private void OnPumpChanged(PumpDefinition? pump)
        {
            if (pump is null) return;

            _bench.StopMemoryRequestSender();
            _bench.StopPumpSender();
            _bench.SetActivePump(pump);

            TestPanel.LoadAllTests(pump);
            // The previous pump's IDs go first, or its parameter objects would keep the new pump's
            // frames.
            if (_pumpOnCan != null) _can.RemoveParameters(_pumpOnCan.ParametersById);
            _can.AddParameters(pump.ParametersById);
            _pumpOnCan = pump;
            // A pump on another bit rate is heard only once the bench and the adapter switch to it.
            if (pump.CanBaudrate != _canBaudrate
                && _config.Bench.ParametersByName.TryGetValue(BenchParameterNames.BaudRate, out var baudRate))
            {
                // Example: the adapter runs at 500K and a 250K pump is chosen. The bench BaudRate
                // parameter is set to Val250K, the adapter switches using that parameter's
                // MessageId, and _canBaudrate becomes 250K, so a later 250K pump skips this block.
                // Any rate other than 250K maps to Val500K. If the bench has no BaudRate
                // parameter, nothing switches and _canBaudrate stays as it was.
                _bench.SetParameter(BenchParameterNames.BaudRate, pump.CanBaudrate == TPCANBaudrate.PCAN_BAUD_250K
                    ? BaudrateSelection.Val250K : BaudrateSelection.Val500K);
                _can.SwitchBaudrate(pump.CanBaudrate, baudRate.MessageId);
                _canBaudrate = pump.CanBaudrate;
            }

            PumpControl!.IsPreInVisible = pump.HasPreInjection;
            PumpControl!.IsEnabled = true;
            PumpControl!.Reset();

            // Both displays are cleared. Each one is then drawn with a zero word, using the
            // definition loaded for the parameter's Type, only when the pump has that parameter;
            // otherwise it stays blank.
            StatusDisplay1.Reset();
            StatusDisplay2.Reset();
            if (pump.ParametersByName.TryGetValue(PumpParameterNames.Status, out var statusParam))
            {
                var statusDef = _config.LoadPumpStatus(statusParam.Type);
                if (statusDef != null) StatusDisplay1.UpdateStatusWord(statusDef, 0);
            }
            if (pump.ParametersByName.TryGetValue(PumpParameterNames.Empf3, out var empf3Param))
            {
                var empf3Def = _config.LoadPumpStatus(empf3Param.Type);
                if (empf3Def != null) StatusDisplay2.UpdateStatusWord(empf3Def, 0);
            }
            // The pump sender is not restarted here. OnTestStarted starts it and OnTestFinished
            // stops it.
            _bench.StartElectronicMsgSender();
            _bench.StartMemoryRequestSender();

            // CurrentPump belongs to PumpIdentification, so no property change here re-checks
            // these commands; they are told to re-check by hand.
            StartTestCommand.NotifyCanExecuteChanged();
            GenerateReportCommand.NotifyCanExecuteChanged();
        }

        // ── Connect / Disconnect CAN ─────────────────────────────
        [RelayCommand]
        private void ConnectCan()
        {
            // The bench parameter map is registered before the adapter opens. The status text
            // comes from Connect's return value, and StatusChanged can overwrite it later.
            _can.SetParameters(_config.Bench.ParametersById);
            bool ok = _can.Connect();
            CanStatusText = ok ? "Connected" : "Connection failed";
            IsCanConnected = ok;
        }

        [RelayCommand]
        private void DisconnectCan()
        {
            // All three periodic senders are stopped before the adapter closes.
            _bench.StopElectronicMsgSender();
            _bench.StopMemoryRequestSender();
            _bench.StopPumpSender();
            _can.Disconnect();
            IsCanConnected = false;
            CanStatusText = "Disconnected";
        }

        // ── Start Test ───────────────────────────────────────────
        [RelayCommand(CanExecute = nameof(CanStartTest))]
        private async Task StartTestAsync()
        {
            if (CurrentPump is null) return;

            // IsTestRunning is set before the unlock, so Start is disabled and Stop is enabled
            // while the unlock runs.
            _testCts = new System.Threading.CancellationTokenSource();
            IsTestRunning = true;
            IsTestSaved = false;

            // Immobilizer unlock
            if (CurrentPump.UnlockType != 0)
            {
                VerboseStatus = "Immobilizer unlock in progress...";
                try { await _unlock.UnlockAsync(CurrentPump, _testCts.Token); }
                catch (Exception ex)
                {
                    // An unlock that throws ends the run as a stop during unlock does.
                    _log.Error(LogId, $"Unlock: {ex.Message}");
                    _testCts.Cancel();
                }
                // If the operator stopped the test during unlock, the bench sequence is skipped and
                // no TestFinished will come, so the run ends here.
                if (_testCts.Token.IsCancellationRequested)
                {
                    IsTestRunning = false;
                    return;
                }
            }

            // IsTestRunning is not cleared here. The bench's TestFinished event clears it through
            // OnTestFinished.
            await _bench.RunTestsAsync(CurrentPump, _testCts.Token);
        }

        /// <summary>
        /// Example: with a pump selected and CAN connected, Start is enabled only while no test is
        /// running. If any of the three conditions fails, it is disabled.
        /// </summary>
        private bool CanStartTest() =>
            CurrentPump != null && !IsTestRunning && IsCanConnected;

        [RelayCommand(CanExecute = nameof(CanStopTest))]
        private void StopTest()
        {
            // The bench is told to stop and the token is cancelled, so Stop works both during the
            // unlock and during the bench sequence.
            _bench.StopTests();
            _testCts?.Cancel();
        }

        private bool CanStopTest() => IsTestRunning;

        // ── Relay toggles ────────────────────────────────────────
        [RelayCommand]
        private void ToggleElectronic() => ToggleRelay(RelayNames.Electronic);
        [RelayCommand]
        private void ToggleOilPump() => ToggleRelay(RelayNames.OilPump);
        [RelayCommand]
        private void ToggleDepositCooler() => ToggleRelay(RelayNames.DepositCooler);
        [RelayCommand]
        private void ToggleDepositHeater() => ToggleRelay(RelayNames.DepositHeater);

        /// <summary>
        /// Reads the relay's stored state and asks the bench for the opposite state. A name that is
        /// not in the bench configuration does nothing.
        /// </summary>
        private void ToggleRelay(string name)
        {
            if (!_config.Bench.Relays.TryGetValue(name, out var relay)) return;
            _bench.SetRelay(name, !relay.State);
        }

        // ── Generate PDF Report ──────────────────────────────────
        [RelayCommand(CanExecute = nameof(CanGenerateReport))]
        private void GenerateReport()
        {
            if (CurrentPump is null) return;
            try
            {
                // The report goes to the user's Desktop folder and then opens in the shell's
                // default viewer. If GenerateReport throws, IsTestSaved stays false. If only the
                // viewer fails to start, the file is already marked saved but the error box still
                // appears.
                string outputDir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                string path = _pdf.GenerateReport(
                    CurrentPump, OperatorName, ClientName, outputDir);
                _log.Info(LogId, $"Report saved: {path}");
                IsTestSaved = true;
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                _log.Error(LogId, $"GenerateReport: {ex.Message}");
                MessageBox.Show($"Failed to generate report:\n{ex.Message}",
                    "Report Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Needs a selected pump that has at least one test and no run in progress.
        /// </summary>
        private bool CanGenerateReport() =>
            CurrentPump != null && !IsTestRunning && CurrentPump.Tests.Count > 0;

        // ── Save settings ────────────────────────────────────────
        [RelayCommand]
        private void SaveSettings()
        {
            // Writes the application settings and the bench configuration as two separate saves.
            _config.SaveSettings();
            _config.SaveBench();
        }

        // ── Initialise on startup ────────────────────────────────
        public async Task InitialiseAsync()
        {
            // Connect's result is not read here, so CanStatusText and IsCanConnected change at
            // startup only if the CAN service raises StatusChanged. The method awaits an
            // already-completed task, so it finishes synchronously.
            PumpIdentification.LoadPumpIds();
            _can.SetParameters(_config.Bench.ParametersById);
            _can.Connect();
            StartRefreshTimer();
            _log.Info(LogId, "MainViewModel initialised.");
            await Task.CompletedTask;
        }

        // ── Refresh timer ────────────────────────────────────────
        private void StartRefreshTimer()
        {
            // The interval comes from settings in milliseconds. DispatcherTimer ticks run on the
            // UI thread, so the tick handler sets bound properties without Dispatcher.Invoke.
            _refreshTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(_config.Settings.RefreshBenchInterfaceMs)
            };
            _refreshTimer.Tick += OnRefreshTick;
            _refreshTimer.Start();
        }

        /// <summary>
        /// Bench readings are read on every tick. Pump readings are read only while a pump is
        /// selected; with no pump they keep their last values.
        /// </summary>
        private void OnRefreshTick(object? sender, EventArgs e)
        {
            // Bench parameters (always polled from CAN)
            BenchRpm = _bench.ReadBenchParameter(BenchParameterNames.BenchRpm);
            TempIn = _bench.ReadBenchParameter(BenchParameterNames.TempIn);
            TempOut = _bench.ReadBenchParameter(BenchParameterNames.TempOut);
            Temp4 = _bench.ReadBenchParameter(BenchParameterNames.Temp4);
            QDelivery = _bench.ReadBenchParameter(BenchParameterNames.QDelivery);
            QOver = _bench.ReadBenchParameter(BenchParameterNames.QOver);
            // The active phase's indicators show the measured values; with no active phase they are
            // dropped.
            TestPanel.UpdateLiveIndicator(BenchParameterNames.QDelivery, QDelivery);
            TestPanel.UpdateLiveIndicator(BenchParameterNames.QOver, QOver);
            Pressure = _bench.ReadBenchParameter(BenchParameterNames.Pressure);
            PsgEncoderValue = _bench.ReadBenchParameter(BenchParameterNames.PsgEncoderValue);

            // Pump parameters (only if a pump is loaded)
            if (CurrentPump != null)
            {
                PumpRpm = _bench.ReadPumpParameter(PumpParameterNames.Rpm);
                PumpTemp = _bench.ReadPumpParameter(PumpParameterNames.Temp);
                PumpMe = _bench.ReadPumpParameter(PumpParameterNames.Me);
                PumpFbkw = _bench.ReadPumpParameter(PumpParameterNames.Fbkw);
                PumpTein = _bench.ReadPumpParameter(PumpParameterNames.Tein);

                // Update status displays if flagged
                if (CurrentPump.ParametersByName.TryGetValue(PumpParameterNames.Status, out var statusParam)
                    && statusParam.NeedsUpdate)
                {
                    var statusDef = _config.LoadPumpStatus(statusParam.Type);
                    if (statusDef != null)
                        StatusDisplay1.UpdateStatusWord(statusDef, (int)statusParam.Value);
                    statusParam.NeedsUpdate = false;
                }

                if (CurrentPump.ParametersByName.TryGetValue(PumpParameterNames.Empf3, out var empf3Param)
                    && empf3Param.NeedsUpdate)
                {
                    var empf3Def = _config.LoadPumpStatus(empf3Param.Type);
                    if (empf3Def != null)
                        StatusDisplay2.UpdateStatusWord(empf3Def, (int)empf3Param.Value);
                    empf3Param.NeedsUpdate = false;
                }
            }
        }

        // ── Event handlers ───────────────────────────────────────
        private void OnTestStarted()
        {
            // Repeats the running state that StartTestAsync set, clears the results from the
            // previous run and starts the pump sender for the length of the test.
            Application.Current.Dispatcher.Invoke(() =>
            {
                IsTestRunning = true;
                VerboseStatus = "Test started...";
                TestPanel.IsRunning = true;
                TestPanel.ResetResults();
                ResultDisplay.Clear();
                PumpControl?.Reset();
                _bench.StartPumpSender();
                _log.Info(LogId, "Test sequence started.");
            });
        }

        private void OnTestFinished(bool interrupted, bool success)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                IsTestRunning = false;
                // Example: interrupted=true with success=true gives LastTestSuccess false and the
                // text "Test stopped."; interrupted=false with success=false gives "FAIL". Results
                // are loaded only when the run was not interrupted.
                LastTestSuccess = !interrupted && success;
                VerboseStatus = interrupted ? "Test stopped."
                              : success ? "PASS" : "FAIL";
                TestPanel.IsRunning = false;
                _bench.StopPumpSender();
                StartTestCommand.NotifyCanExecuteChanged();
                StopTestCommand.NotifyCanExecuteChanged();
                if (!interrupted && CurrentPump != null)
                    ResultDisplay.LoadAllResults(CurrentPump.Tests);
                _log.Info(LogId, $"Test finished — interrupted={interrupted}, success={success}");
            });
        }

        /// <summary>
        /// Switches off the Electronic relay, which powers down the pump electronics while KWP asks
        /// for it. The matching reconnect handler below switches it back on.
        /// </summary>
        private void OnKwpDisconnectPump() =>
            Application.Current.Dispatcher.Invoke(() =>
            {
                _bench.SetRelay(RelayNames.Electronic, Relay.Off);
            });

        private void OnKwpReconnectPump() =>
            Application.Current.Dispatcher.Invoke(() =>
            {
                _bench.SetRelay(RelayNames.Electronic, Relay.On);
            });

        /// <summary>
        /// The message box is modal and runs inside Dispatcher.Invoke, so the thread that raised
        /// PsgSyncError waits until the operator closes it.
        /// </summary>
        private static void ShowPsgSyncError() =>
            MessageBox.Show("PSG sync pulse not detected. Check encoder connection.",
                "PSG Error", MessageBoxButton.OK, MessageBoxImage.Warning);

    }
}
