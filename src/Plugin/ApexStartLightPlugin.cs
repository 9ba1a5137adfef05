/*
 * Bridges SimHub game telemetry to a USB-serial start-light device. Each DataUpdate reads a frame
 * through SimHubPropertyReader and picks the first adapter whose Supports accepts the game name.
 * It turns that adapter's snapshot into a display state with ApexRaceStateResolver and sends
 * changes through ApexSerialTransport. Start signals drive StartSequenceController, whose
 * StateRequested callbacks write start lights straight to the transport while DataUpdate holds
 * back live output; a five-second green hold follows Go. A timed test mode, guarded by
 * _testModeLock and a tick deadline, lets the settings UI drive the device and blocks live sends
 * until it expires or is exited. Init must run before DataUpdate, and End runs its teardown once.
 */
using GameReaderCommon;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;
using APEX.Motorsport.StartLight.SimHub.Core;
using APEX.Motorsport.StartLight.SimHub.Diagnostics;
using APEX.Motorsport.StartLight.SimHub.Games;
using APEX.Motorsport.StartLight.SimHub.Serial;
using APEX.Motorsport.StartLight.SimHub.Settings;
using APEX.Motorsport.StartLight.SimHub.Start;
using APEX.Motorsport.StartLight.SimHub.UI;
using SimHub.Plugins;

namespace APEX.Motorsport.StartLight.SimHub.Plugin
{
    [PluginDescription("Production USB-Serial integration for Redline Devices Start Light Mini")]
    [PluginAuthor("Redline Devices")]
    [PluginName("APEX Start Light")]
    public sealed class ApexStartLightPlugin : IPlugin, IDataPlugin, IWPFSettingsV2
    {
        private readonly SimHubPropertyReader _properties = new SimHubPropertyReader();
        /// <summary>
        /// Order matters: DataUpdate takes the first adapter whose Supports returns true. Each
        /// adapter is a single long-lived instance, so its internal state survives between frames
        /// of the same game.
        /// </summary>
        private readonly IGameAdapter[] _adapters = new IGameAdapter[] { new IRacingAdapter(), new AccAdapter(), new AssettoCorsaAdapter() };
        /// <summary>
        /// Guards _testModeTimeout and _manualStartTest, and the writes to _testModeUntilUtcTicks
        /// that go with them, so EnterTestMode, ExitTestMode and the timeout task swap them as one
        /// unit.
        /// </summary>
        private readonly object _testModeLock = new object();
        private ApexRaceStateResolver _resolver;
        private StartSequenceController _start;
        private ApexSerialTransport _transport;
        private IPluginLogger _logger;
        private SettingsStore _settingsStore;
        private IGameAdapter _activeAdapter;
        /// <summary>
        /// The previous start signal, so HandleStartSignal acts only when the signal changes.
        /// </summary>
        private ApexStartSignal _lastStartSignal;
        private bool _wasGameRunning;
        /// <summary>
        /// End of the forced green after Go; default(DateTime) means no hold is active.
        /// </summary>
        private DateTime _startGreenUntilUtc;
        /// <summary>
        /// Set when a warning cuts the green hold short; green is then stripped from snapshots
        /// until _suppressGreenUntilUtc has passed and the game stops reporting green.
        /// </summary>
        private bool _suppressGreenUntilClear;
        private DateTime _suppressGreenUntilUtc;
        /// <summary>
        /// True after a critical warning cancelled the start sequence. It is cleared by Ready, Go,
        /// GoCompleteSequence, Hidden or any reset.
        /// </summary>
        private bool _startPhaseInterrupted;
        private CancellationTokenSource _testModeTimeout;
        private CancellationTokenSource _manualStartTest;
        /// <summary>
        /// Test-mode deadline in UTC ticks, read and written with Interlocked so TestModeActive
        /// needs no lock; 0 means inactive.
        /// </summary>
        private long _testModeUntilUtcTicks;
        private ApexDisplayState _testDisplayState;
        /// <summary>
        /// Becomes 1 once End starts; DataUpdate checks it so no frame runs during or after
        /// shutdown.
        /// </summary>
        private int _ended;
        public PluginManager PluginManager { get; set; }
        public string LeftMenuTitle { get { return "APEX Start Light"; } }
        public ImageSource PictureIcon { get { return null; } }
        public PluginSettings Settings { get; private set; }
        public string CurrentGame { get; private set; } = "—";
        public string CurrentSession { get; private set; } = "—";
        public string CurrentAdapter { get { return _activeAdapter?.DisplayName ?? "None"; } }
        public string CurrentState { get; private set; } = ApexDisplayState.None.ToString();
        public bool GameConnected { get; private set; }
        public bool TelemetryActive { get; private set; }
        public GameCapabilities CurrentCapabilities { get { return BuildCurrentCapabilities(); } }
        public ApexSerialTransport Transport { get { return _transport; } }
        /// <summary>
        /// True only while the current time is before the stored deadline, so the mode lapses on
        /// its own even if the timeout task never runs.
        /// </summary>
        public bool TestModeActive { get { return DateTime.UtcNow.Ticks < Interlocked.Read(ref _testModeUntilUtcTicks); } }

        public void Init(PluginManager pluginManager)
        {
            PluginManager = pluginManager;
            _properties.SetManager(pluginManager);
            _logger = new PluginLogger(message => global::SimHub.Logging.Current.Info(message), message => global::SimHub.Logging.Current.Error(message));
            // Settings load from the newer key, then fall back to the older key, then to defaults;
            // they are saved only under the newer key.
            _settingsStore = new SettingsStore(() => this.ReadCommonSettings("ASL_SP_002.Settings", () => this.ReadCommonSettings("ASL_SP_001.Settings", () => new PluginSettings())), value => this.SaveCommonSettings("ASL_SP_002.Settings", value), _logger);
            Settings = _settingsStore.Load();
            _logger.DebugEnabled = Settings.DebugLogging;
            Settings.PropertyChanged += OnSettingsChanged;
            _resolver = new ApexRaceStateResolver(TimeSpan.FromMilliseconds(120));
            _start = new StartSequenceController(StartSequenceController.StandardStepInterval, _logger);
            // Subscribed before any frame arrives so controller-driven start lights always reach
            // the transport.
            _start.StateRequested += OnStartStateRequested;
            _transport = new ApexSerialTransport(new SystemSerialConnectionFactory(), _logger);
            _transport.ConnectionEstablished += OnTransportConnectionEstablished;
            // Port policy and brightness are applied before the first RequestConnect so the first
            // attempt uses the saved settings.
            ApplyConnectionSettings();
            _transport.RequestConnect();
            AttachStatusProperties();
            _logger.Info("Connection policy: Auto Detect=" + Settings.AutoDetect + ", Auto Reconnect=" + Settings.AutoReconnect + ", last APEX port=" + (string.IsNullOrWhiteSpace(Settings.LastSuccessfulPort) ? "none" : Settings.LastSuccessfulPort) + ".");
            _logger.Info("APEX Start Light plugin v2.1.22 started (ASL_SP_002).");
        }

        public void DataUpdate(PluginManager pluginManager, ref GameData data)
        {
            try
            {
                if (Volatile.Read(ref _ended) != 0) return;
                // The manager is reset every frame from the argument SimHub passes in.
                _properties.SetManager(pluginManager);
                var frame = _properties.Read(ref data);
                CurrentGame = string.IsNullOrWhiteSpace(frame.GameName) ? "—" : frame.GameName;
                CurrentSession = string.IsNullOrWhiteSpace(frame.SessionName) ? "—" : frame.SessionName;
                GameConnected = frame.GameRunning;
                TelemetryActive = frame.TelemetryActive;
                // With no game or no telemetry, output is reset only on the running-to-stopped
                // edge, not on every idle frame.
                if (!frame.GameRunning || !frame.TelemetryActive)
                {
                    if (_wasGameRunning) ResetForGameEnd();
                    _wasGameRunning = false;
                    return;
                }
                _wasGameRunning = true;
                IGameAdapter adapter = null;
                for (var i = 0; i < _adapters.Length; i++)
                {
                    if (_adapters[i].Supports(frame.GameName)) { adapter = _adapters[i]; break; }
                }
                // Also runs with null for an unsupported game, which clears output and leaves
                // _activeAdapter null so later frames stop at the next line.
                if (!ReferenceEquals(adapter, _activeAdapter)) SwitchAdapter(adapter);
                if (_activeAdapter == null) return;
                var snapshot = _activeAdapter.Update(frame, _properties, Settings);
                var testModeActive = TestModeActive;
                // Start signals are ignored during test mode, so a test cannot be interrupted by
                // the game's start phase.
                if (!testModeActive) HandleStartSignal(snapshot.StartSignal, frame.TimestampUtc);
                // While start sync is on and a sequence runs or Ready/Set is seen, the frame ends
                // here so live output cannot overwrite the start lights. The first critical
                // warning cancels the sequence and sets _startPhaseInterrupted; from then on
                // frames fall through to normal live resolution.
                if (!testModeActive && Settings.StartSync && (_start.IsRunning || snapshot.StartSignal == ApexStartSignal.Ready || snapshot.StartSignal == ApexStartSignal.Set))
                {
                    if (!_startPhaseInterrupted)
                    {
                        if (StartSequenceController.HasCriticalInterruption(snapshot.Signals))
                        {
                            _startPhaseInterrupted = true;
                            _start.Cancel(false);
                            _logger.Info("Start sequence interrupted by a live race warning.");
                        }
                        else
                        {
                            return;
                        }
                    }
                }
                // HandleStartSignal has already consumed the start signal, so the snapshot
                // reaching the resolver always carries None.
                snapshot.StartSignal = ApexStartSignal.None;
                var greenHoldActive = !testModeActive && frame.TimestampUtc < _startGreenUntilUtc;
                // A warning during the hold ends it early. Example: Go at t=0 holds green until
                // t=5 s; a yellow at t=2 s moves t=5 s into _suppressGreenUntilUtc and stops the
                // forced green.
                if (greenHoldActive && HasStartGreenInterrupt(snapshot.Signals))
                {
                    _suppressGreenUntilUtc = _startGreenUntilUtc;
                    _startGreenUntilUtc = default(DateTime);
                    _suppressGreenUntilClear = true;
                    _resolver.CancelGreenLatch();
                    greenHoldActive = false;
                }
                if (_suppressGreenUntilClear)
                {
                    // Presence is tested before stripping, so suppression clears only on a frame
                    // at or after the deadline in which the game itself no longer reports green.
                    var greenFlagPresent = snapshot.Has(ApexRaceSignal.Green);
                    if (greenFlagPresent) snapshot.Signals &= ~ApexRaceSignal.Green;
                    if (frame.TimestampUtc >= _suppressGreenUntilUtc && !greenFlagPresent)
                    {
                        _suppressGreenUntilClear = false;
                        _suppressGreenUntilUtc = default(DateTime);
                    }
                }
                // During the hold, green is forced into the snapshot even if the game has not
                // raised it.
                if (greenHoldActive) snapshot.Signals |= ApexRaceSignal.Green;
                // The hold passes a fixed five seconds to the resolver; otherwise the user's
                // GreenDurationSeconds applies.
                var greenDuration = greenHoldActive
                    ? TimeSpan.FromSeconds(5)
                    : TimeSpan.FromSeconds(Settings.GreenDurationSeconds);
                var transition = _resolver.Resolve(snapshot, greenDuration);
                CurrentState = testModeActive ? "TEST: " + _testDisplayState : transition.Current.ToString();
                if (transition.Changed)
                {
                    _logger.Info("State changed: " + transition.Previous + " -> " + transition.Current + ".");
                    // In test mode the resolver still tracks live transitions but nothing is sent,
                    // so RestoreLiveOutput can later push the current state.
                    if (!testModeActive)
                    {
                        if (transition.Immediate) _transport.SendLiveImmediate(transition.Current);
                        else _transport.SendState(transition.Current);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from reading, adapters or the resolver is logged and swallowed so
                // the next frame still runs.
                if (_logger != null) _logger.Error("DataUpdate recovered from an adapter or resolver error.", ex);
            }
        }

        public Control GetWPFSettingsControl(PluginManager pluginManager) { return new SettingsControl(this); }

        public void End(PluginManager pluginManager)
        {
            // Only the first caller gets 0 back; later calls return at once.
            if (Interlocked.Exchange(ref _ended, 1) != 0) return;
            try
            {
                // Unsubscribing first means the LastSuccessfulPort write below does not route back
                // through OnSettingsChanged into the transport.
                if (Settings != null) Settings.PropertyChanged -= OnSettingsChanged;
                if (Settings != null && _transport != null && !string.IsNullOrWhiteSpace(_transport.LastKnownPort)) Settings.LastSuccessfulPort = _transport.LastKnownPort;
                if (_settingsStore != null) _settingsStore.Save(Settings);
                if (_start != null) _start.Cancel(false);
                ExitTestMode(false);
                // The OFF state is queued before the transport is disposed; its own try keeps a
                // send failure from skipping disposal.
                try { if (_transport != null) _transport.SendImmediate(ApexDisplayState.None); } catch (Exception ex) { if (_logger != null) _logger.Warning("OFF queue failed during shutdown: " + ex.Message); }
                if (_start != null) _start.Dispose();
                if (_transport != null) _transport.Dispose();
                if (_logger != null) _logger.Info("APEX Start Light plugin stopped.");
            }
            catch (Exception ex) { if (_logger != null) _logger.Error("Plugin shutdown recovered from an error.", ex); }
            finally { _logger?.Dispose(); }
        }

        /// <summary>
        /// Returns an empty array before Init has created the transport.
        /// </summary>
        public string[] GetAvailablePorts() { return _transport?.AvailablePorts ?? new string[0]; }
        /// <summary>
        /// Connection settings are reapplied first so a manual connect uses the current UI values.
        /// </summary>
        public void Connect() { ApplyConnectionSettings(); _transport.RequestConnect(); }
        public void Disconnect() { _transport.Disconnect(); }
        public Task<bool> TestConnectionAsync(CancellationToken token) { return _transport.TestConnectionAsync(token); }
        /// <summary>
        /// Any running start sequence is cancelled and the test window is (re)started before the
        /// chosen state is sent.
        /// </summary>
        public void BeginTest(ApexDisplayState state) { _start.Cancel(false); EnterTestMode(); _testDisplayState = state; CurrentState = "TEST: " + state; _transport.BeginTestOutput(state); }
        public void StopTest() { ExitTestMode(true); }
        /// <summary>
        /// Plays StartLight1..StartLight5 at the standard interval, then StartGo. EnterTestMode cancels any
        /// earlier manual run before this one registers its own source.
        /// </summary>
        public async Task PlayFullStartTestAsync(CancellationToken token)
        {
            _start.Cancel(false);
            EnterTestMode();
            CancellationTokenSource sequence;
            lock (_testModeLock)
            {
                // Linked to the caller's token, so either the caller or a later EnterTestMode or
                // ExitTestMode, which cancel _manualStartTest, stops this run.
                _manualStartTest = CancellationTokenSource.CreateLinkedTokenSource(token);
                sequence = _manualStartTest;
            }
            _transport.BeginTestOutput(ApexDisplayState.StartArmed);
            try
            {
                for (var value = (int)ApexDisplayState.StartLight1; value <= (int)ApexDisplayState.StartLight5; value++)
                {
                    // A cancelled token makes this check or Task.Delay throw
                    // OperationCanceledException, which leaves through the finally block to the
                    // caller.
                    sequence.Token.ThrowIfCancellationRequested();
                    var state = (ApexDisplayState)value;
                    _testDisplayState = state; CurrentState = "TEST: " + state;
                    _transport.SendTestStep(state);
                    await Task.Delay(StartSequenceController.StandardStepInterval, sequence.Token).ConfigureAwait(false);
                }
                _testDisplayState = ApexDisplayState.StartGo; CurrentState = "TEST: " + ApexDisplayState.StartGo;
                _transport.SendTestStep(ApexDisplayState.StartGo);
            }
            finally
            {
                // Clears the field only if it still holds this run's source; a newer run may
                // already have replaced it.
                lock (_testModeLock) { if (ReferenceEquals(_manualStartTest, sequence)) _manualStartTest = null; }
                sequence.Dispose();
            }
        }
        /// <summary>
        /// Entering test mode keeps live output from overwriting the developer command until the
        /// window ends.
        /// </summary>
        public void SendDeveloperCommand(string command) { EnterTestMode(); _transport.BeginDeveloperTestCommand(command); }

        public string GetDiagnosticsText()
        {
            // The transport is read once into a local so every line of the report uses the same
            // instance.
            var transport = _transport;
            return "APEX Start Light v2.1.22\r\n" +
                   "Device connected: " + (transport?.IsConnected == true ? "Yes" : "No") + "\r\n" +
                   "COM port: " + transport?.ConnectedPort + "\r\n" +
                   "Game connected: " + GameConnected + "\r\nTelemetry active: " + TelemetryActive + "\r\n" +
                   "Game: " + CurrentGame + "\r\nSession: " + CurrentSession + "\r\nAdapter: " + CurrentAdapter + "\r\n" +
                   "ACC start sync enabled: " + (Settings.DerivedStartAcc ? "Yes" : "No") + "\r\n" + GetAccStartDiagnosticsText() +
                   "APEX state: " + CurrentState + "\r\nLast command: " + transport?.LastCommand + "\r\n" +
                   "Brightness: " + Settings.GlobalBrightness + " / 255\r\nLast heartbeat (UTC): " + FormatHeartbeat(transport?.LastHeartbeatUtc ?? default(DateTime)) + "\r\n" +
                   "Last error: " + transport?.LastError + "\r\nReconnects: " + (transport?.ReconnectCount ?? 0) + "\r\n\r\n" +
                   (_logger?.GetRecentText() ?? string.Empty);
        }

        private string GetAccStartDiagnosticsText()
        {
            // ACC details are added only when the game name matches either ACC spelling, ignoring
            // case.
            if (!string.Equals(CurrentGame, "AssettoCorsaCompetizione", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(CurrentGame, "ACC", StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }
            var bindings = Settings.ExtendedProperties;
            return "ACC position raw: " + ReadDiagnosticProperty(bindings.AccNormalizedCarPosition) + "\r\n" +
                   "ACC track length raw: " + ReadDiagnosticProperty(bindings.AccTrackSplineLength) + "\r\n" +
                   "ACC broadcasting track metres raw: " + ReadDiagnosticProperty("DataCorePlugin.GameRawData.Track.TrackMeters") + "\r\n" +
                   "ACC race position raw: " + ReadDiagnosticProperty(bindings.AccPlayerPosition) + "\r\n" +
                   "ACC distance traveled raw: " + ReadDiagnosticProperty(bindings.AccDistanceTraveled) + "\r\n" +
                   "ACC global red raw: " + ReadDiagnosticProperty(bindings.AccGlobalRed) + "\r\n" +
                   "ACC global green raw: " + ReadDiagnosticProperty(bindings.AccGlobalGreen) + "\r\n";
        }

        private string ReadDiagnosticProperty(string path)
        {
            object value;
            // Both a missing property and a null value report "unavailable".
            if (!_properties.TryGet(path, out value) || value == null) return "unavailable";
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "unavailable";
        }

        private void HandleStartSignal(ApexStartSignal signal, DateTime now)
        {
            // Repeats are ignored. _lastStartSignal updates even when StartSync is off, so turning
            // sync on mid-phase does not replay the current signal.
            if (signal == _lastStartSignal) return;
            _lastStartSignal = signal;
            if (!Settings.StartSync) return;
            // Ready starts a fresh start phase, clearing any interruption, green hold, suppression
            // and resolver green latch.
            if (signal == ApexStartSignal.Ready)
            {
                _startPhaseInterrupted = false;
                _startGreenUntilUtc = default(DateTime);
                _suppressGreenUntilClear = false;
                _suppressGreenUntilUtc = default(DateTime);
                _resolver.CancelGreenLatch();
            }
            // For the adapter with Id "iracing", Ready starts a timed run at the iRacing step
            // interval. Otherwise the signal is passed to Handle, but after an interruption only
            // Go, GoCompleteSequence and Hidden get through.
            if (signal == ApexStartSignal.Ready && string.Equals(_activeAdapter?.Id, "iracing", StringComparison.OrdinalIgnoreCase))
                _start.Begin(StartSequenceController.IRacingStepInterval);
            else if (!_startPhaseInterrupted || signal == ApexStartSignal.Go || signal == ApexStartSignal.GoCompleteSequence || signal == ApexStartSignal.Hidden)
                _start.Handle(signal);
            if (signal == ApexStartSignal.Go || signal == ApexStartSignal.GoCompleteSequence)
            {
                _startPhaseInterrupted = false;
                // Only Go opens the five-second hold here, timed from the frame timestamp;
                // OnStartStateRequested also opens one when the controller emits StartGo.
                if (signal == ApexStartSignal.Go) _startGreenUntilUtc = now.AddSeconds(5);
                _suppressGreenUntilClear = false;
                _suppressGreenUntilUtc = default(DateTime);
            }
            else if (signal == ApexStartSignal.Hidden)
            {
                _startPhaseInterrupted = false;
                // Hiding the start lights re-sends the resolver's current state at once so the
                // device shows live flags again.
                _transport.SendImmediate(_resolver.Current);
                _logger.Info("Start lights hidden; live output restored: " + _resolver.Current + ".");
            }
        }

        /// <summary>
        /// Any one of these bits, for example a single SpotterLeft, counts as a reason to end the
        /// green hold.
        /// </summary>
        private static bool HasStartGreenInterrupt(ApexRaceSignal signals)
        {
            var interrupts = ApexRaceSignal.LocalYellow | ApexRaceSignal.WavingYellow | ApexRaceSignal.DoubleYellow | ApexRaceSignal.FullCourseYellow | ApexRaceSignal.SafetyCar | ApexRaceSignal.VirtualSafetyCar | ApexRaceSignal.Blue | ApexRaceSignal.Red | ApexRaceSignal.White | ApexRaceSignal.Checkered | ApexRaceSignal.Black | ApexRaceSignal.Penalty | ApexRaceSignal.Repair | ApexRaceSignal.Disqualified | ApexRaceSignal.Debris | ApexRaceSignal.OneLapToGreen | ApexRaceSignal.PitLimiterWarning | ApexRaceSignal.SpotterLeft | ApexRaceSignal.SpotterRight | ApexRaceSignal.SpotterBoth;
            return (signals & interrupts) != 0;
        }

        /// <summary>
        /// Called by StartSequenceController for each step. StartGo opens the green hold from the
        /// wall clock; in test mode the step is dropped.
        /// </summary>
        private void OnStartStateRequested(ApexDisplayState state)
        {
            if (TestModeActive) return;
            if (state == ApexDisplayState.StartGo) _startGreenUntilUtc = DateTime.UtcNow.AddSeconds(5);
            CurrentState = state.ToString();
            _transport.SendImmediate(state);
        }

        /// <summary>
        /// Resets the old adapter and every piece of start, green and test state, clears the
        /// device, then installs the new adapter, which may be null.
        /// </summary>
        private void SwitchAdapter(IGameAdapter adapter)
        {
            if (_activeAdapter != null) _activeAdapter.Reset();
            _start.Cancel(false); ExitTestMode(false);
            _resolver.Reset(); _lastStartSignal = ApexStartSignal.None;
            _startGreenUntilUtc = default(DateTime); _suppressGreenUntilClear = false;
            _suppressGreenUntilUtc = default(DateTime); _startPhaseInterrupted = false;
            _transport.ResetOutput(ApexDisplayState.None); _activeAdapter = adapter;
            CurrentState = ApexDisplayState.None.ToString();
            _logger.Info(adapter == null ? "Unsupported game; output cleared." : "Game adapter selected: " + adapter.DisplayName + ".");
        }

        /// <summary>
        /// Same reset as SwitchAdapter but keeps _activeAdapter, so if the same game resumes,
        /// DataUpdate reuses it without another switch.
        /// </summary>
        private void ResetForGameEnd()
        {
            if (_activeAdapter != null) _activeAdapter.Reset();
            _start.Cancel(false); ExitTestMode(false);
            _resolver.Reset(); _lastStartSignal = ApexStartSignal.None;
            _startGreenUntilUtc = default(DateTime); _suppressGreenUntilClear = false;
            _suppressGreenUntilUtc = default(DateTime); _startPhaseInterrupted = false;
            CurrentState = ApexDisplayState.None.ToString();
            _transport.ResetOutput(ApexDisplayState.None);
            _logger.Info("Game telemetry ended; output cleared.");
        }
        private void OnSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any settings change, whatever the property, refreshes debug logging and reapplies
            // connection and brightness settings.
            _logger.DebugEnabled = Settings.DebugLogging;
            ApplyConnectionSettings();
        }
        private void ApplyConnectionSettings()
        {
            // Null-conditional because settings can change before the transport exists or after it
            // is gone.
            _transport?.Configure(Settings.AutoDetect, Settings.ManualPort, Settings.AutoReconnect, Settings.LastSuccessfulPort);
            _transport?.SetBrightness(Settings.GlobalBrightness);
        }
        private void OnTransportConnectionEstablished(string portName)
        {
            // Records the port the transport reports as connected so End and later auto-detect can
            // reuse it.
            if (Settings != null && !string.IsNullOrWhiteSpace(portName)) Settings.LastSuccessfulPort = portName.Trim();
        }
        private static string FormatHeartbeat(DateTime value)
        {
            // default(DateTime) means no heartbeat yet; other values use the round-trip "O"
            // format.
            return value == default(DateTime) ? "—" : value.ToString("O", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Each call restarts the window. Example: with TestModeTimeoutSeconds of 30,
        /// TestModeActive stays true until 30 s from now. Any earlier timeout and any manual start
        /// run are cancelled outside the lock.
        /// </summary>
        private void EnterTestMode()
        {
            CancellationTokenSource oldTimeout, manual, timeout;
            lock (_testModeLock)
            {
                oldTimeout = _testModeTimeout;
                manual = _manualStartTest;
                _manualStartTest = null;
                timeout = new CancellationTokenSource();
                _testModeTimeout = timeout;
                Interlocked.Exchange(ref _testModeUntilUtcTicks, DateTime.UtcNow.AddSeconds(Settings.TestModeTimeoutSeconds).Ticks);
            }
            CancelAndDispose(oldTimeout); CancelAndDispose(manual);
            // Fire-and-forget; the task handles its own exceptions and disposes its source.
            _ = EndTestAfterTimeoutAsync(timeout, Settings.TestModeTimeoutSeconds);
        }

        private async Task EndTestAfterTimeoutAsync(CancellationTokenSource timeout, int seconds)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(seconds), timeout.Token).ConfigureAwait(false);
                lock (_testModeLock)
                {
                    // A stale timeout whose source was replaced by a newer EnterTestMode returns
                    // without ending the newer window.
                    if (!ReferenceEquals(_testModeTimeout, timeout)) return;
                    _testModeTimeout = null;
                    Interlocked.Exchange(ref _testModeUntilUtcTicks, 0L);
                }
                // Restoring runs outside the lock so transport work does not hold _testModeLock.
                _transport.RestoreLiveOutput(_resolver.Current);
                CurrentState = _resolver.Current.ToString();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { _logger?.Error("Test-mode timeout recovered from an error.", ex); }
            finally { timeout.Dispose(); }
        }

        /// <summary>
        /// restoreLive is true only from StopTest; internal resets send their own output
        /// afterwards.
        /// </summary>
        private void ExitTestMode(bool restoreLive)
        {
            CancellationTokenSource timeout, manual;
            lock (_testModeLock)
            {
                timeout = _testModeTimeout; manual = _manualStartTest;
                _testModeTimeout = null; _manualStartTest = null;
                Interlocked.Exchange(ref _testModeUntilUtcTicks, 0L);
            }
            CancelAndDispose(timeout); CancelAndDispose(manual);
            if (restoreLive && _transport != null && _resolver != null)
            {
                _transport.RestoreLiveOutput(_resolver.Current);
                CurrentState = _resolver.Current.ToString();
            }
        }

        private static void CancelAndDispose(CancellationTokenSource source)
        {
            if (source == null) return;
            // The source may already be disposed by the timeout task's finally block, so that
            // exception is ignored.
            try { source.Cancel(); } catch (ObjectDisposedException) { }
            source.Dispose();
        }

        private void AttachStatusProperties()
        {
            // Exposes plugin status to SimHub as properties; each delegate guards against a
            // missing transport or settings.
            this.AttachDelegate("APEX.CurrentState", () => CurrentState);
            this.AttachDelegate("APEX.DeviceConnected", () => _transport != null && _transport.IsConnected);
            this.AttachDelegate("APEX.DevicePort", () => _transport?.ConnectedPort ?? string.Empty);
            this.AttachDelegate("APEX.CurrentAdapter", () => CurrentAdapter);
            this.AttachDelegate("APEX.LastCommand", () => (_transport != null ? _transport.LastCommand : null) ?? string.Empty);
            this.AttachDelegate("APEX.GlobalBrightness", () => Settings != null ? Settings.GlobalBrightness : 120);
            this.AttachDelegate("APEX.LastHeartbeatUtc", () => _transport?.LastHeartbeatUtc ?? default(DateTime));
        }

        private GameCapabilities BuildCurrentCapabilities()
        {
            // Returns null when no adapter is active. Otherwise it copies the adapter's
            // capabilities so the live adjustments below never change the adapter's own object.
            var source = _activeAdapter?.Capabilities; if (source == null) return null;
            var result = new GameCapabilities { GameName = source.GameName, NativeStartSync = source.NativeStartSync, DerivedStartSync = source.DerivedStartSync, BasicFlags = source.BasicFlags, SectorYellow = source.SectorYellow, Spotter = source.Spotter, PitIntegration = source.PitIntegration, Rain = source.Rain, Debris = source.Debris, OneLapToGreen = source.OneLapToGreen, Notes = source.Notes };
            if (_activeAdapter is IRacingAdapter)
            {
                // For iRacing, support depends on whether the bound properties can be read right
                // now; for example, unreadable session flags turn off native start sync, debris
                // and one-lap-to-green.
                var hasFlags = _properties.TryGetInt64(Settings.ExtendedProperties.IRacingSessionFlags, out _);
                result.NativeStartSync = hasFlags; result.Debris = hasFlags; result.OneLapToGreen = hasFlags;
                result.Spotter = _properties.TryGetInt64(Settings.ExtendedProperties.IRacingCarLeftRight, out _);
                result.Rain = _properties.TryGetDouble(Settings.ExtendedProperties.IRacingPrecipitation, out _);
            }
            else if (_activeAdapter is AccAdapter)
            {
                var bindings = Settings.ExtendedProperties;
                // Sector yellow counts as supported if any one of the three sector properties can
                // be read.
                result.SectorYellow = _properties.TryGetBoolean(bindings.AccSectorYellow1, out _) || _properties.TryGetBoolean(bindings.AccSectorYellow2, out _) || _properties.TryGetBoolean(bindings.AccSectorYellow3, out _);
                result.Rain = _properties.TryGetDouble(bindings.AccRain, out _);
            }
            else if (_activeAdapter is AssettoCorsaAdapter)
            {
                result.Rain = _properties.TryGetDouble(Settings.ExtendedProperties.AcRain, out _);
            }
            return result;
        }
    }
}
