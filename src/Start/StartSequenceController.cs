/*
 * Runs the start-light countdown as a cancellable background task and reports each light to
 * StateRequested subscribers. Only one sequence is live at a time: _sequence holds its
 * CancellationTokenSource, every entry point replaces or cancels it under _sync, and the async
 * loops emit only while their own token is still the current one, so a superseded run goes silent.
 * Begin shows lights 1 to 5 at a fixed interval without a GO; Go sends GO at once;
 * CompleteSequenceAndGo finishes the remaining lights quickly from the recorded step, then sends
 * GO after a minimum final-red hold.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using APEX.Motorsport.StartLight.SimHub.Core;
using APEX.Motorsport.StartLight.SimHub.Diagnostics;

namespace APEX.Motorsport.StartLight.SimHub.Start
{
    /// <summary>Host-owned, cancellable START 1→5 → GO domain sequence.</summary>
    public sealed class StartSequenceController : IDisposable
    {
        /// <summary>Default timing for countdown steps.</summary>
        public static readonly TimeSpan StandardStepInterval = TimeSpan.FromSeconds(1);

        /// <summary>Flow-standard timing for iRacing countdown steps.</summary>
        public static readonly TimeSpan IRacingStepInterval = TimeSpan.FromMilliseconds(800);

        /// <summary>Compressed stage spacing used only when ACC actually reports race-green.</summary>
        public static readonly TimeSpan AccCatchUpStepInterval = TimeSpan.FromMilliseconds(150);

        /// <summary>Protected final-red observation window before an ACC catch-up GO.</summary>
        public static readonly TimeSpan AccMinimumFinalHold = TimeSpan.FromMilliseconds(600);

        /// <summary>
        /// Interval used by the parameterless Begin, and so by Ready signals routed through Handle.
        /// </summary>
        private readonly TimeSpan _stepInterval;
        private readonly IPluginLogger _logger;
        private readonly object _sync = new object();
        private CancellationTokenSource _sequence;
        private bool _disposed;
        /// <summary>
        /// Last light emitted (1 to 5, or 0 after a reset) and when it was emitted;
        /// CompleteSequenceAndGo reads both to know where to resume.
        /// </summary>
        private int _currentStep;
        private DateTime _currentStepAtUtc;
        public StartSequenceController(TimeSpan stepInterval, IPluginLogger logger) { _stepInterval = stepInterval; _logger = logger; }

        public event Action<ApexDisplayState> StateRequested;

        /// <summary>
        /// Stays true until the running loop releases its token in its finally block, so it turns
        /// false shortly after light 5 is shown.
        /// </summary>
        public bool IsRunning { get { lock (_sync) return _sequence != null; } }

        /// <summary>
        /// True when any of the six listed flags is set in the bitmask, whatever other flags
        /// accompany them.
        /// </summary>
        public static bool HasCriticalInterruption(ApexRaceSignal signals) =>
            (signals & (ApexRaceSignal.Red | ApexRaceSignal.Checkered | ApexRaceSignal.Black | ApexRaceSignal.Penalty | ApexRaceSignal.Repair | ApexRaceSignal.Disqualified)) != 0;

        /// <summary>
        /// Signals not listed are ignored; Hidden stops the countdown without emitting a None
        /// state.
        /// </summary>
        public void Handle(ApexStartSignal signal)
        {
            switch (signal)
            {
                case ApexStartSignal.Ready: Begin(); break;
                case ApexStartSignal.Set: HoldSet(); break;
                case ApexStartSignal.Go: Go(); break;
                case ApexStartSignal.GoCompleteSequence: CompleteSequenceAndGo(); break;
                case ApexStartSignal.Hidden: Cancel(false); break;
            }
        }

        public void Begin() => Begin(_stepInterval);
        private void ThrowIfDisposed() { if (_disposed) throw new ObjectDisposedException(nameof(StartSequenceController)); }

        public void Begin(TimeSpan stepInterval)
        {
            CancellationToken token;
            lock (_sync)
            {
                ThrowIfDisposed();
                // Any earlier run is cancelled first, so a repeated Ready restarts from light 1.
                CancelLocked();
                _currentStep = 0;
                _currentStepAtUtc = default(DateTime);
                _sequence = new CancellationTokenSource();
                token = _sequence.Token;
            }
            _logger.Info("Start sequence armed.");
            // Fire-and-forget: errors are handled inside the task, and because it awaits with
            // ConfigureAwait(false), later lights can be raised on a thread-pool thread.
            _ = RunSequenceAsync(token, stepInterval);
        }
        public void HoldSet()
        {
            lock (_sync)
            {
                ThrowIfDisposed();
                // While a timed sequence runs, SET changes nothing; with none running it jumps
                // straight to light 5 without updating _currentStep.
                if (_sequence != null)
                {
                    _logger.Info("Native SET received; timed start sequence continues.");
                    return;
                }
            }
            Emit(ApexDisplayState.StartLight5);
            _logger.Info("Start sequence synchronized to SET.");
        }
        public void Go()
        {
            // Cancelling first keeps a running countdown from emitting another light after GO.
            Cancel(false);
            Emit(ApexDisplayState.StartGo);
            lock (_sync) { _currentStep = 0; _currentStepAtUtc = default(DateTime); }
            _logger.Info("Start GO sent immediately.");
        }

        /// <summary>Completes a derived sequence when the game itself publishes race-green before fixed local timing finishes.</summary>
        public void CompleteSequenceAndGo()
        {
            CancellationToken token;
            int completedStep;
            DateTime completedStepAtUtc;
            lock (_sync)
            {
                ThrowIfDisposed();
                completedStep = _currentStep;
                completedStepAtUtc = _currentStepAtUtc;
                // Progress is captured before cancelling because the replacement task resumes from
                // it.
                CancelLocked();
                _sequence = new CancellationTokenSource();
                token = _sequence.Token;
            }
            _logger.Info("ACC Green arrived during the derived sequence; completing missing stages safely.");
            _ = CompleteSequenceAndGoAsync(token, completedStep, completedStepAtUtc);
        }

        public void Cancel(bool sendOff)
        {
            lock (_sync) { CancelLocked(); }
            if (sendOff) Emit(ApexDisplayState.None);
        }

        private async Task RunSequenceAsync(CancellationToken token, TimeSpan stepInterval)
        {
            // Only this task's own cancellation is swallowed and other failures are logged; the
            // finally block clears _sequence only while it still holds this token, so a finishing
            // task never clears a newer sequence.
            try
            {
                // Delays follow only the first four lights, so light 5 appears four intervals
                // after light 1: 4 s at the standard interval, 3.2 s at the iRacing interval.
                for (int step = 1; step <= 5; step++)
                {
                    token.ThrowIfCancellationRequested();
                    if (!EmitIfCurrent(ApexDisplayState.StartLight1 + step - 1, token)) return;
                    if (step < 5) await Task.Delay(stepInterval, token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception ex) { _logger.Error("Start sequence recovered from an error.", ex); }
            finally { lock (_sync) { if (_sequence != null && _sequence.Token == token) { _sequence.Dispose(); _sequence = null; } } }
        }

        private async Task CompleteSequenceAndGoAsync(CancellationToken token, int completedStep, DateTime completedStepAtUtc)
        {
            DateTime lastStageAtUtc;
            try
            {
                // Resumes after the last shown light; from step 0 all five lights play, from step
                // 3 only lights 4 and 5 follow, 150 ms apart.
                for (int step = Math.Max(completedStep + 1, 1); step <= 5; step++)
                {
                    token.ThrowIfCancellationRequested();
                    if (!EmitIfCurrent(ApexDisplayState.StartLight1 + step - 1, token)) return;
                    if (step < 5) await Task.Delay(AccCatchUpStepInterval, token).ConfigureAwait(false);
                }

                lock (_sync)
                {
                    if (_sequence == null || _sequence.Token != token || token.IsCancellationRequested) return;
                    // The final-red timestamp is when light 5 was shown, whether by this loop or
                    // before the call.
                    lastStageAtUtc = _currentStep == 5 ? _currentStepAtUtc : completedStepAtUtc;
                }

                // Only the unexpired part of the 600 ms hold is waited: if light 5 has been lit
                // for 400 ms, GO follows after 200 ms; past 600 ms it follows immediately.
                var remainingHold = AccMinimumFinalHold - (DateTime.UtcNow - lastStageAtUtc);
                if (remainingHold > TimeSpan.Zero) await Task.Delay(remainingHold, token).ConfigureAwait(false);
                if (!EmitIfCurrent(ApexDisplayState.StartGo, token)) return;
                _logger.Info("ACC start sequence completed; GO sent after the protected final-red hold.");
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                _logger.Error("ACC start completion recovered from an error.", ex);
            }
            finally
            {
                lock (_sync)
                {
                    if (_sequence != null && _sequence.Token == token)
                    {
                        _sequence.Dispose();
                        _sequence = null;
                    }
                }
            }
        }

        /// <summary>
        /// Subscriber exceptions are logged and swallowed so a failing handler cannot stop the
        /// countdown.
        /// </summary>
        private void Emit(ApexDisplayState state) { try { StateRequested?.Invoke(state); } catch (Exception ex) { _logger.Error("Start-state subscriber failed.", ex); } }

        /// <summary>
        /// Emitting under the lock keeps cancellation and emission from interleaving, but
        /// subscribers run while _sync is held.
        /// </summary>
        private bool EmitIfCurrent(ApexDisplayState state, CancellationToken token)
        {
            lock (_sync)
            {
                // Returns false once this token has been replaced or cancelled, which makes the
                // calling loop stop.
                if (_sequence == null || _sequence.Token != token || token.IsCancellationRequested) return false;
                if (state >= ApexDisplayState.StartLight1 && state <= ApexDisplayState.StartLight5)
                {
                    _currentStep = (int)state - (int)ApexDisplayState.StartLight1 + 1;
                    _currentStepAtUtc = DateTime.UtcNow;
                }
                Emit(state);
                return true;
            }
        }

        private void CancelLocked()
        {
            if (_sequence == null) return;
            var current = _sequence;
            // Cleared before cancelling so a loop checking in EmitIfCurrent already sees a
            // different token.
            _sequence = null;
            try { current.Cancel(); } catch (ObjectDisposedException ex) { _logger.Debug("Start cancellation was already disposed: " + ex.Message); }
            try { current.Dispose(); } catch (ObjectDisposedException ex) { _logger.Debug("Start sequence was already disposed: " + ex.Message); }
        }
        /// <summary>
        /// Repeated calls do nothing; afterwards Begin, HoldSet and CompleteSequenceAndGo throw
        /// ObjectDisposedException.
        /// </summary>
        public void Dispose() { lock (_sync) { if (_disposed) return; _disposed = true; CancelLocked(); } }
    }
}
