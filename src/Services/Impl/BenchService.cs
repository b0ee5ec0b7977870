using ZALVOLIX.Models;
using ZALVOLIX.Services;

namespace ZALVOLIX.Services.Impl
{
    /// <summary>
    /// Drives the bench: parameter access, relays, the periodic pump senders and the test run,
    /// which runs as a background Task.
    /// </summary>
    public sealed class BenchService : IBenchService
    {
        /// <summary>
        /// Every CAN frame, relay mask and heartbeat built by this class goes out through this
        /// service; ReadParameter reads the values the CAN side fills in.
        /// </summary>
        private readonly ICanService _can;
        private readonly IConfigurationService _config;
        private readonly IAppLogger _log;

        private const string LogId = "BenchService";

        private PumpDefinition? _activePump;
        /// <summary>
        /// Linked to the caller's token in RunTestsAsync, so StopTests can cancel the run without
        /// owning the caller's source.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Set for the length of RunTestsAsync and cleared in its finally block, even on
        /// cancellation or an exception.
        /// </summary>
        private volatile bool _running;
        private double _temperatureSetpoint;
        private double _temperatureTolerance;
        /// <summary>
        /// Read by RunSingleTestAsync to choose the DFI auto-adjust path. Nothing shown here sets
        /// it, so it stays false unless set elsewhere.
        /// </summary>
        private volatile bool _autoDfiEnabled;

        // Continuous CAN send task.
        private Task? _pumpSendTask;
        /// <summary>
        /// Replaced on every start and disposed and nulled on stop; the task itself is never
        /// awaited.
        /// </summary>
        private CancellationTokenSource? _pumpSendCts;
        /// <summary>
        /// Volatile because the timer loop reads it on a pool thread while start and stop run on
        /// the caller's thread.
        /// </summary>
        private volatile bool _pumpSendingActive;

        // Target values driven by test phases; the background task moves current → target
        // each tick at a rate proportional to the parameter's Alpha, then sends.
        private double _targetMe;
        private double _targetFbkw;
        private double _targetPreIn;

        // MemoryRequest keepalive task — keeps the pump's memory bus active during a test.
        private Task? _memoryRequestTask;
        private CancellationTokenSource? _memoryRequestCts;
        private volatile bool _memoryRequestActive;

        // ElectronicMsg keepalive task — 1 Hz heartbeat.
        private Task? _electronicMsgTask;
        private CancellationTokenSource? _electronicMsgCts;
        private volatile bool _electronicMsgActive;

        /// <summary>Raised when a test run starts (bench relay ON).</summary>
        public event Action? TestStarted;

        /// <summary>(interrupted, allPassed) — raised when run ends.</summary>
        public event Action<bool, bool>? TestFinished;

        /// <summary>Raised at each phase transition.</summary>
        public event Action<string>? PhaseChanged;

        /// <summary>Raised for every verbose status message (phase progress, conditioning ticks).</summary>
        public event Action<string>? VerboseMessage;

        /// <summary>Raised when PSGSync is missing at a critical phase.</summary>
        public event Action? PsgSyncError;

        /// <summary>Raised when a Lock Angle fase is about to start.</summary>
        public event Action? LockAngleFaseReady;

        /// <summary>Raised when a PSG(0) fase is about to start.</summary>
        public event Action? PsgModeFaseReady;

        /// <summary>Raised when adjustable tolerance overrides are known (name, value, tol).</summary>
        public event Action<string, double, double>? ToleranceUpdated;

        /// <summary>Raised after each single phase completes (name, success).
        /// Distinguishes per-phase success from the sequence-level <see cref="TestFinished"/>.</summary>
        public event Action<string, bool>? PhaseCompleted;

        /// <summary>Raised when a pump control parameter (me / FBKW / mepi) has a new
        /// target value.</summary>
        public event Action<string, double>? PumpControlValueSet;

        public BenchService(ICanService canService, IConfigurationService configService, IAppLogger logger)
        {
            _can = canService;
            _config = configService;
            _log = logger;
        }

        // ── Active pump ──────────────────────────────────────────────────────

        public bool IsAutoDfiEnabled => _autoDfiEnabled;

        /// <summary>
        /// A null pump is accepted and clears the active pump; parameter reads then fall back to
        /// bench values or 0.
        /// </summary>
        public void SetActivePump(PumpDefinition pump)
        {
            _activePump = pump;
            _log.Debug(LogId, $"Active pump set: {pump?.Id ?? "(none)"}");
        }

        // ── Parameter access ─────────────────────────────────────────────────

        public double ReadBenchParameter(string parameterName)
        {
            // A missing name reads as 0, so a typo looks like a real zero reading, not an error.
            return _config.Bench.ParametersByName.TryGetValue(parameterName, out var p) ? p.Value : 0;
        }

        public double ReadPumpParameter(string parameterName)
        {
            return _activePump != null && _activePump.ParametersByName.TryGetValue(parameterName, out var p) ? p.Value : 0;
        }

        /// <summary>
        /// Pump parameters win over bench parameters with the same name when reading.
        /// </summary>
        public double ReadParameter(string parameterName)
        {
            if (_activePump != null && _activePump.ParametersByName.TryGetValue(parameterName, out var p))
                return p.Value;
            if (_config.Bench.ParametersByName.TryGetValue(parameterName, out var b))
                return b.Value;
            return 0;
        }

        /// <summary>
        /// The lookup order is the reverse of ReadParameter: bench first, then pump. A name defined
        /// in both is written on the bench but still read from the pump. Unknown names are ignored
        /// without notice.
        /// </summary>
        public void SetParameter(string parameterName, double value)
        {
            if (_config.Bench.ParametersByName.TryGetValue(parameterName, out var b))
                b.Value = value;
            else if (_activePump != null && _activePump.ParametersByName.TryGetValue(parameterName, out var p))
                p.Value = value;
        }

        public void SendParameters(uint messageId)
        {
            _can.SendMessageById(messageId);
        }

        // ── High-level helpers ────────────────────────────────────────────────

        /// <summary>
        /// Caps the requested RPM at the security limit, converts it to the bench
        /// drive voltage and sends the RPM frame.
        /// </summary>
        public void SetRpm(double rpm)
        {
            // Cap at the configured security limit.
            double capped = Math.Min(rpm, _config.Settings.SecurityRpmLimit);
            // The cast truncates, so 1499.9 RPM is looked up as 1499. A negative request is not
            // raised to zero here.
            double volts = RpmVoltageRelation.VoltageForRpm(
                (int)capped, _config.Settings.Relations);

            // The RPM parameter holds the drive voltage, not the speed.
            SetParameter(BenchParameterNames.Rpm, volts);
            // If RPM is not configured, SetParameter wrote nothing and frame 0x0A is sent with
            // whatever it already holds.
            SendParameters(_config.Bench.ParametersByName.TryGetValue(BenchParameterNames.Rpm, out var rpmParam)
                ? rpmParam.MessageId : 0x0A);

            _log.Debug(LogId, $"SetRpm({capped}) → voltage={volts:F3}V");
        }

        public bool SetTemperatureSetpoint(double setpointCelsius, double toleranceCelsius)
        {
            _temperatureSetpoint = setpointCelsius;
            _temperatureTolerance = toleranceCelsius;
            // The return value tells the caller whether to skip the temperature wait. The setpoint
            // and tolerance are only stored here.
            return _config.Settings.DefaultIgnoreTin;
        }

        /// <summary>
        /// Set a single relay's state and retransmit the full bit mask for its
        /// CAN message: all relays with the same MessageId are aggregated into
        /// one 8-byte payload.
        /// </summary>
        public void SetRelay(string relayName, bool state)
        {
            // Unknown relay names are ignored and nothing is sent.
            if (!_config.Bench.Relays.TryGetValue(relayName, out var relay)) return;
            relay.State = state;
            TransmitRelayMask(relay.MessageId);
        }

        private void TransmitRelayMask(uint messageId)
        {
            // The mask is rebuilt from every relay on this message ID, so one relay change never
            // clears the others. Bits must be 0–63; bit 9, for example, ends up in data[1] bit 1.
            long mask = 0;
            foreach (var r in _config.Bench.Relays.Values)
                if (r.MessageId == messageId && r.State)
                    mask |= 1L << r.Bit;

            var data = new byte[8];
            // Little-endian: the low byte of the mask goes into data[0].
            for (int i = 0; i < 8; i++) data[i] = (byte)((mask >> (i * 8)) & 0xFF);
            _can.SendRawMessage(messageId, data);
        }

        // ── Continuous async pump CAN sender ─────────────────────────────────

        public void SetPumpControlValue(string parameterName, double targetValue)
        {
            // Without an active pump the target is dropped and the sender is not started.
            if (_activePump == null) return;

            switch (parameterName)
            {
                case PumpParameterNames.Me:   _targetMe = targetValue;    break;
                // FBKW is set at once instead of ramped, because PumpSendTick only resends its
                // frame and never moves its value.
                case PumpParameterNames.Fbkw: _targetFbkw = targetValue;
                    if (_activePump.ParametersByName.TryGetValue(PumpParameterNames.Fbkw, out var fbkw))
                        fbkw.Value = targetValue;
                    break;
                case PumpParameterNames.PreIn: _targetPreIn = targetValue; break;
            }

            // Calling this again while the sender runs returns early, so each send only updates
            // the target.
            StartPumpSender();
        }

        /// <summary>
        /// Async background loop: periodic timer drives ramping from
        /// current → target for me/FBKW/mepi and sends each frame.
        /// </summary>
        public void StartPumpSender()
        {
            // The check and the set are two steps, so two threads calling at once could each start
            // a loop.
            if (_pumpSendingActive) return;
            _pumpSendingActive = true;
            _pumpSendCts = new CancellationTokenSource();
            var ct = _pumpSendCts.Token;
            // A zero or negative setting is raised to 1 ms, because PeriodicTimer rejects a zero
            // period.
            int intervalMs = Math.Max(1, _config.Settings.RefreshPumpParamsMs);

            _pumpSendTask = Task.Run(async () =>
            {
                using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(intervalMs));
                try
                {
                    // Checking the flag as well as the token ends the loop on the next tick even
                    // if a later start has replaced the token source.
                    while (_pumpSendingActive && await timer.WaitForNextTickAsync(ct))
                        PumpSendTick();
                }
                catch (OperationCanceledException) { }
            }, ct);
        }

        public void StopPumpSender()
        {
            _pumpSendingActive = false;
            // Cancelling before Dispose lets the pending WaitForNextTickAsync end with
            // OperationCanceledException, which the loop catches.
            _pumpSendCts?.Cancel();
            _pumpSendCts?.Dispose();
            _pumpSendCts = null;
        }

        private void PumpSendTick()
        {
            if (_activePump == null) return;

            // Ramp each parameter's current value toward its target and send,
            // deduplicating when multiple parameters share the same CAN message ID.
            if (_activePump.ParametersByName.TryGetValue(PumpParameterNames.Me, out var me))
            {
                // me closes a fraction of 0.2 × Alpha of the gap on each tick. With Alpha 0.5,
                // value 0 and target 10, the values are 1.0, 1.9, 2.71 and so on, approaching the
                // target but never overshooting it.
                double step = me.Alpha * 0.2;
                me.Value = Ramp(me.Value, _targetMe, step);
                _can.SendMessageById(me.MessageId);
            }

            if (_activePump.ParametersByName.TryGetValue(PumpParameterNames.Fbkw, out var fbkw))
            {
                // When FBKW shares me's frame, the me send has already carried it.
                if (me == null || fbkw.MessageId != me.MessageId)
                    _can.SendMessageById(fbkw.MessageId);
            }

            if (_activePump.HasPreInjection &&
                _activePump.ParametersByName.TryGetValue(PumpParameterNames.PreIn, out var mepi))
            {
                // mepi ramps at the full Alpha with no 0.2 factor, so with the same Alpha it moves
                // five times faster than me.
                mepi.Value = Ramp(mepi.Value, _targetPreIn, mepi.Alpha);
                _can.SendMessageById(mepi.MessageId);
            }
        }

        /// <summary>
        /// Moves the value by rate × the gap to the target, rounded to 4 decimals. Once that move
        /// rounds to nothing the value takes the target, so it settles exactly on it.
        /// </summary>
        private static double Ramp(double value, double target, double rate)
        {
            double next = Math.Round(value + rate * (target - value), 4);
            return next == value ? target : next;
        }

        /// <summary>
        /// Starts a background task that periodically sends the MemoryRequest message.
        /// Keeps the pump's memory bus alive during test runs.
        /// </summary>
        public void StartMemoryRequestSender()
        {
            if (_memoryRequestActive) return;
            // Does nothing if the pump defines no MemoryRequest, so the caller need not check
            // first.
            if (_activePump == null || !_activePump.ParametersByName.ContainsKey(PumpParameterNames.MemoryRequest)) return;

            _memoryRequestActive = true;
            _memoryRequestCts = new CancellationTokenSource();
            var ct = _memoryRequestCts.Token;
            int intervalMs = Math.Max(1, _config.Settings.RefreshPumpRequestMs);

            _memoryRequestTask = Task.Run(async () =>
            {
                using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(intervalMs));
                try
                {
                    while (_memoryRequestActive && await timer.WaitForNextTickAsync(ct))
                    {
                        // Looked up on every tick, so a pump switched during a run is used from
                        // the next tick on.
                        if (_activePump?.ParametersByName.TryGetValue(PumpParameterNames.MemoryRequest, out var memReqParam) == true)
                        {
                            _can.SendMessageById(memReqParam.MessageId);
                        }
                    }
                }
                catch (OperationCanceledException) { }
            }, ct);

            _log.Debug(LogId, "MemoryRequest sender started.");
        }

        public void StopMemoryRequestSender()
        {
            _memoryRequestActive = false;
            _memoryRequestCts?.Cancel();
            _memoryRequestCts?.Dispose();
            _memoryRequestCts = null;
            _log.Debug(LogId, "MemoryRequest sender stopped.");
        }

        /// <summary>
        /// Start a 1 Hz heartbeat that sends the ElectronicMsg CAN frame. The frame
        /// carries the encoder resolution and keeps flowing until the sender is stopped.
        /// </summary>
        public void StartElectronicMsgSender()
        {
            if (_electronicMsgActive) return;
            _electronicMsgActive = true;
            _electronicMsgCts = new CancellationTokenSource();
            var ct = _electronicMsgCts.Token;

            _electronicMsgTask = Task.Run(async () =>
            {
                // The period is fixed at 1 s and does not come from settings.
                using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(1000));
                try
                {
                    while (_electronicMsgActive && await timer.WaitForNextTickAsync(ct))
                        ElectronicMsgTick();
                }
                catch (OperationCanceledException) { }
            }, ct);

            _log.Debug(LogId, "ElectronicMsg keepalive sender started.");
        }

        public void StopElectronicMsgSender()
        {
            _electronicMsgActive = false;
            _electronicMsgCts?.Cancel();
            _electronicMsgCts?.Dispose();
            _electronicMsgCts = null;
            _log.Debug(LogId, "ElectronicMsg keepalive sender stopped.");
        }

        private void ElectronicMsgTick()
        {
            // Without an ElectronicMsg definition each tick sends nothing, but the timer keeps
            // running.
            if (!_config.Bench.ParametersByName.TryGetValue(BenchParameterNames.ElectronicMsg, out var em))
                return;

            // Payload: byte[0]=1, EncoderResolution at its configured high/low bytes.
            var data = new byte[8];
            data[0] = 1;
            if (_config.Bench.ParametersByName.TryGetValue(BenchParameterNames.EncoderResolution, out var enc))
            {
                int res = _config.Settings.EncoderResolution;
                // ByteH and ByteL must each be 0–7. Only the low 16 bits of the resolution are
                // sent; 2048, for example, gives high 0x08 and low 0x00.
                data[enc.ByteH] = (byte)((res & 0xFF00) >> 8);
                data[enc.ByteL] = (byte)(res & 0xFF);
            }
            _can.SendRawMessage(em.MessageId, data);
        }

        // ── DFI control ───────────────────────────────────────────────────────

        /// <summary>
        /// DFI writes are handled by the KWP service; this only logs the request.
        /// </summary>
        public void SetDfi(double dfi)
        {
            // Only logs the value. No frame or KWP write is made, so the DFI auto-adjust loop
            // changes nothing on the pump.
            _log.Debug(LogId, $"SetDfi({dfi:F4}) — forwarded to KWP service via event.");
        }

        // ── Test execution ────────────────────────────────────────────────────

        public async Task RunTestsAsync(PumpDefinition pump, CancellationToken ct)
        {
            _running = true;
            // Replaced on each run, which disposes the previous run's source and so its
            // registration on that caller's token. A second concurrent run would overwrite the
            // source that StopTests cancels.
            _cts?.Dispose();
            _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

            try
            {
                TestStarted?.Invoke();

                // Stabilisation delay
                await Task.Delay(2000, _cts.Token);

                bool overallSuccess = true;
                TestDefinition? lastTest = null;

                foreach (var test in pump.Tests)
                {
                    if (_cts.Token.IsCancellationRequested) break;
                    // Tests with no active phase are skipped and do not count toward the result.
                    if (!test.HasActivePhase()) continue;

                    lastTest = test;
                    bool testSuccess = await RunSingleTestAsync(test, pump, _cts.Token);
                    overallSuccess &= testSuccess;

                    // ShouldHaltOnFailure always returns false, so this never breaks the loop.
                    if (!testSuccess && ShouldHaltOnFailure(test))
                        break;
                }

                bool wasInterrupted = _cts.Token.IsCancellationRequested;
                // An interrupted run is always reported as not passed.
                TestFinished?.Invoke(wasInterrupted, !wasInterrupted && overallSuccess);
            }
            catch (OperationCanceledException)
            {
                // A run ended by the caller's token, not StopTests, stops the bench motor here.
                SetRpm(0);
                TestFinished?.Invoke(true, false);
            }
            catch (Exception ex)
            {
                _log.Error(LogId, $"RunTestsAsync exception: {ex}");
                SetRpm(0);
                TestFinished?.Invoke(true, false);
            }
            finally
            {
                _running = false;
            }
        }

        public void StopTests()
        {
            _cts?.Cancel();
            // Stops the bench motor at once instead of waiting for the phase loop to notice
            // cancellation.
            SetRpm(0);
            _log.Info(LogId, "Test sequence stopped by operator.");
        }

        // ── Private ───────────────────────────────────────────────────────────

        private async Task<bool> RunSingleTestAsync(TestDefinition test, PumpDefinition pump, CancellationToken ct)
        {
            bool success = true;

            foreach (var phase in test.Phases)
            {
                // The first disabled phase ends the test, so later phases do not run even if they
                // are enabled.
                if (!phase.Enabled || ct.IsCancellationRequested) break;

                // Fire phase-transition event
                PhaseChanged?.Invoke(phase.Name);

                // Results are cleared before any gate, so a phase that fails early does not keep
                // results from an earlier run.
                phase.Success = true;
                phase.ClearResults();
                phase.ErrorBits.Clear();

                // PSGSync gate
                if (!phase.Name.Contains("Lock Angle") && test.Name == TestType.Svme &&
                    ReadBenchParameter(BenchParameterNames.PsgEncoderWorking) == 0)
                {
                    VerboseMessage?.Invoke($"{phase.Name} — PSG Sync Pulse Error");
                    PsgSyncError?.Invoke();
                    // The PSG error aborts the whole test without SetRpm(0) or PhaseCompleted.
                    return false;
                }

                // Rev-up wait
                var rpmSetpoint = phase.GetRpmSetpoint();
                if (rpmSetpoint != null)
                {
                    SetRpm(rpmSetpoint.Value);
                    VerboseMessage?.Invoke($"{phase.Name} — Revving to {rpmSetpoint.Value} RPM...");

                    // Returns without throwing when cancelled, so the ThrowIfCancellationRequested
                    // below is what stops the phase.
                    await WaitForParameter(BenchParameterNames.BenchRpm, rpmSetpoint.Value, rpmSetpoint.Tolerance, ct);
                    // Settling time after the target speed is reached.
                    await Task.Delay(2000, ct);
                }

                ct.ThrowIfCancellationRequested();

                // Send pump parameters
                var sw = System.Diagnostics.Stopwatch.StartNew();
                VerboseMessage?.Invoke($"{phase.Name} — Sending pump parameters...");

                foreach (var send in phase.Sends)
                {
                    ct.ThrowIfCancellationRequested();

                    if (send.Name == BenchParameterNames.Rpm)
                    {
                        // Handled above by SetRpm
                    }
                    else if (send.Name == PumpParameterNames.Me || send.Name == PumpParameterNames.Fbkw || send.Name == PumpParameterNames.PreIn)
                    {
                        // Ramp-tracked parameters: go through SetPumpControlValue so the
                        // background sender drives current → target.
                        SetPumpControlValue(send.Name, send.Value);
                        PumpControlValueSet?.Invoke(send.Name, send.Value);
                    }
                    else
                    {
                        // Single-send parameters — direct current value set
                        SetParameter(send.Name, send.Value);
                    }
                }

                // Send the frame of the first bench parameter among the sends
                foreach (var send in phase.Sends)
                {
                    // These were already handled by SetRpm or the pump sender.
                    if (send.Name is BenchParameterNames.Rpm or PumpParameterNames.Me or PumpParameterNames.Fbkw or PumpParameterNames.PreIn) continue;
                    if (_config.Bench.ParametersByName.TryGetValue(send.Name, out var param))
                    {
                        // Only the first bench frame is sent. Single-send parameters on other
                        // message IDs are set but not transmitted here.
                        SendParameters(param.MessageId);
                        break;
                    }
                }

                // Temperature setpoint from the first Ready entry of the phase.
                if (phase.Readies.Count > 0)
                {
                    // Only the first Ready entry is used, and its Name is waited on as a
                    // temperature reading.
                    var tempReady = phase.Readies[0];
                    bool ignoreTin = SetTemperatureSetpoint(tempReady.Value, tempReady.Tolerance);
                    if (!ignoreTin)
                    {
                        VerboseMessage?.Invoke($"{phase.Name} — Adjusting temperature...");
                        await WaitForParameter(tempReady.Name, tempReady.Value, tempReady.Tolerance, ct);
                    }
                }

                // QDelivery/QOver ToleranceUpdated
                foreach (var recv in phase.Receives)
                {
                    if (recv.Name is BenchParameterNames.QDelivery or BenchParameterNames.QOver)
                        ToleranceUpdated?.Invoke(recv.Name, recv.Value, recv.Tolerance);
                }

                sw.Stop();

                // Conditioning
                long conditioningRemainMs = test.ConditioningTimeSec * 1000 - sw.ElapsedMilliseconds;
                _log.Debug(LogId, $"{phase.Name}: conditioning remaining={conditioningRemainMs}ms");
                for (int i = 0; i * 1000 < conditioningRemainMs; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    // The countdown is truncated, so it shows 25 first even though 26 waits
                    // follow.
                    int remaining = (int)(conditioningRemainMs / 1000) - i;
                    VerboseMessage?.Invoke($"{phase.Name} — Conditioning... {remaining}s");
                    await Task.Delay(1000, ct);
                }

                ct.ThrowIfCancellationRequested();

                // Special phase handling
                if (phase.Name.Contains("Lock Angle"))
                {
                    // Wait for the operator to capture the Lock Angle
                    VerboseMessage?.Invoke($"{phase.Name} — Acquiring Lock Angle...");
                    LockAngleFaseReady?.Invoke();
                    await Task.Delay(200, ct);
                    // Lock Angle and PSG phases skip measurement, PhaseCompleted and the RPM
                    // reset, and stay marked as passed.
                    continue;
                }

                // Matching is by substring, so any phase name containing "Fase" takes this path.
                if (phase.Name.Contains("Fase") || phase.Name.Contains("PSG(0)"))
                {
                    // PSG mode phases
                    VerboseMessage?.Invoke($"{phase.Name} — PSG Mode...");
                    PsgModeFaseReady?.Invoke();
                    await Task.Delay(4000, ct);
                    continue;
                }

                // Measurement + evaluation
                if (test.Name == TestType.Dfi && _autoDfiEnabled)
                {
                    phase.Success = await RunDfiAutoAdjustAsync(test, phase, ct);
                }
                else
                {
                    phase.Success = await MeasurePhaseAsync(test, phase, ct);
                }

                success &= phase.Success;

                // Announce the terminal state for the phase row.
                PhaseCompleted?.Invoke(phase.Name, phase.Success);

                if (phase.IsCritical && !phase.Success)
                {
                    SetRpm(0);
                    VerboseMessage?.Invoke($"CRITICAL failure in {phase.Name} — test halted.");
                    return false;
                }

                // The bench stops after every measured phase, so each phase starts again from
                // rest.
                SetRpm(0); // cool down between phases
            }

            return success;
        }

        /// <summary>
        /// Collects measurements at MeasurementsPerSecond rate for MeasurementTimeSec,
        /// then evaluates against tolerance with T.INT.+PFP extensions.
        /// </summary>
        private async Task<bool> MeasurePhaseAsync(TestDefinition test, PhaseDefinition phase, CancellationToken ct)
        {
            VerboseMessage?.Invoke($"{phase.Name} — Collecting measurements...");
            foreach (var recv in phase.Receives)
                recv.Result = new TestResult { TestType = test.Name };

            long measureMs = test.MeasurementTimeSec * 1000;
            // Rates under 0.1 per second are raised to 0.1, giving one sample every 10 s at most.
            // At 4 per second the wait is 250 ms.
            int sleepMs = (int)(1000.0 / Math.Max(test.MeasurementsPerSecond, 0.1));

            var timer = System.Diagnostics.Stopwatch.StartNew();
            // The condition is "less than or equal" and the wait comes after sampling, so a
            // 0-second window still takes one sample.
            while (timer.ElapsedMilliseconds <= measureMs)
            {
                ct.ThrowIfCancellationRequested();

                foreach (var recv in phase.Receives)
                {
                    var sample = new MeasurementSample
                    {
                        Value = ReadParameter(recv.Name),
                        Timestamp = DateTime.Now.ToString(TestDefinition.TimestampFormat),
                    };
                    // Safe to dereference because a Result was created for every receive above.
                    recv.Result!.AddSample(sample);
                }

                await Task.Delay(sleepMs, ct);
            }

            // Evaluate
            bool phaseSuccess = true;
            foreach (var recv in phase.Receives)
            {
                recv.Result!.Evaluate(
                    recv.Value,
                    recv.Tolerance,
                    _config.Settings.ToleranceUpExtension,
                    _config.Settings.TolerancePfpExtension);
                // A phase with no receives passes.
                phaseSuccess &= recv.Result.Passed;
            }

            return phaseSuccess;
        }

        /// <summary>
        ///   1. Measure the phase once.
        ///   2. If the first receive's average is within tolerance of its target,
        ///      report its pass state.
        ///   3. Otherwise compute sendDfi from the target, the model's offset from the measurement
        ///      and the last error, clamp it to ±1.45, write it, condition and
        ///      measure again until within tolerance or cancelled.
        /// </summary>
        private async Task<bool> RunDfiAutoAdjustAsync(
            TestDefinition test, PhaseDefinition phase, CancellationToken ct)
        {
            // First measurement establishes the baseline for the adjustment loop.
            await MeasurePhaseAsync(test, phase, ct);

            // A phase with no receives cannot be adjusted, so it fails here, unlike in
            // MeasurePhaseAsync.
            if (phase.Receives.Count == 0) return false;

            var target = phase.Receives[0];
            if (target.Result is null ||
                Math.Abs(target.Result.Average - target.Value) <= target.Tolerance)
            {
                return target.Result?.Passed ?? false;
            }

            double initialDfi = ReadParameter("dfi");

            // displacement (mm³) = 15.5 × dfi(°) + 32.3
            double modelDisplacement = 15.5d * initialDfi + 32.3d;
            // The offset between the model and the measured delivery is taken once and kept for
            // every pass.
            double modelOffset  = modelDisplacement - target.Result.Average;
            double lastError    = 0d;

            // There is no limit on passes. Only reaching tolerance or cancellation ends the loop.
            while (!ct.IsCancellationRequested)
            {
                if (Math.Abs(target.Result.Average - target.Value) <= target.Tolerance)
                    break;

                // Inverse of the model above, with the last residual error added as a correction.
                double sendDfi = (target.Value + modelOffset - 32.3d + lastError) / 15.5d;

                // Physical envelope: ±1.45 °.
                sendDfi = Math.Clamp(sendDfi, -1.45d, 1.45d);

                VerboseMessage?.Invoke($"{phase.Name} — Writing DFI: {sendDfi:F4}°");
                SetDfi(sendDfi);

                for (int i = 0; i < test.ConditioningTimeSec; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    VerboseMessage?.Invoke($"{phase.Name} — Conditioning... {test.ConditioningTimeSec - i}s");
                    // Each conditioning step waits the 1 s that the countdown shows.
                    await Task.Delay(1000, ct);
                }

                await MeasurePhaseAsync(test, phase, ct);
                lastError = target.Value - target.Result.Average;
            }

            return target.Result?.Passed ?? false;
        }

        /// <summary>
        /// Has no timeout; a value that never reaches tolerance blocks until cancelled. Polls every
        /// 5 ms.
        /// </summary>
        private async Task WaitForParameter(string name, double target, double tolerance, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                double current = ReadParameter(name);
                if (Math.Abs(current - target) <= tolerance) return;
                await Task.Delay(5, ct);
            }
        }

        // A failed test does not halt the run; the remaining tests continue.
        private static bool ShouldHaltOnFailure(TestDefinition test) => false;
    }
}
