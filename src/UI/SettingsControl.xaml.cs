/*
 * Drives the plugin's WPF settings page: the plugin instance is the DataContext for bindings, and
 * button handlers forward to its connection, test and developer-command methods. While the control
 * is loaded, a DispatcherTimer polls the plugin every 250 ms and copies transport, game and
 * capability status into text blocks. Loading also fills the port list once; unloading stops the
 * polling and cancels any full start test in progress. _testCancellation is replaced before each
 * full start test and by the Stop button, so each run gets a fresh token.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using APEX.Motorsport.StartLight.SimHub.Core;
using APEX.Motorsport.StartLight.SimHub.Plugin;
using CancellationTokenSource = System.Threading.CancellationTokenSource;

namespace APEX.Motorsport.StartLight.SimHub.UI
{
    public partial class SettingsControl : UserControl
    {
        private readonly ApexStartLightPlugin _plugin;
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// A cancelled source is disposed and swapped rather than reused, since a cancelled token
        /// cannot be reset.
        /// </summary>
        private CancellationTokenSource _testCancellation = new CancellationTokenSource();

        public SettingsControl(ApexStartLightPlugin plugin)
        {
            InitializeComponent();
            _plugin = plugin ?? throw new ArgumentNullException(nameof(plugin));
            DataContext = plugin;
            // Ticks run on the dispatcher thread that owns the control, so RefreshStatus can
            // assign control properties directly.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _timer.Tick += Timer_Tick;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e) { RefreshPorts(); RefreshStatus(); _timer.Start(); }
        /// <summary>
        /// The token source is cancelled but not replaced here; the next full start test or Stop
        /// click creates a new one.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e) { _timer.Stop(); _testCancellation.Cancel(); }
        private void Timer_Tick(object sender, EventArgs e) => RefreshStatus();

        private void RefreshStatus()
        {
            var transport = _plugin.Transport;
            // Empty transport strings below show as a dash instead of a blank field.
            DeviceStatusText.Text = transport.IsConnected ? "APEX Start Light detected" : "Not connected";
            DeviceStatusText.Foreground = transport.IsConnected ? System.Windows.Media.Brushes.LightGreen : System.Windows.Media.Brushes.Orange;
            ConnectedPortText.Text = string.IsNullOrEmpty(transport.ConnectedPort) ? "—" : transport.ConnectedPort;
            LastCommandText.Text = string.IsNullOrEmpty(transport.LastCommand) ? "—" : transport.LastCommand;
            LastErrorText.Text = string.IsNullOrEmpty(transport.LastError) ? "—" : transport.LastError;
            // Invariant culture keeps the counter free of locale-specific formatting.
            ReconnectCountText.Text = transport.ReconnectCount.ToString(System.Globalization.CultureInfo.InvariantCulture);

            GameConnectedText.Text = _plugin.GameConnected ? "Yes" : "No";
            GameText.Text = _plugin.CurrentGame;
            SessionText.Text = _plugin.CurrentSession;
            TelemetryText.Text = _plugin.TelemetryActive ? "Active" : "Inactive";
            AdapterText.Text = _plugin.CurrentAdapter;
            StateText.Text = _plugin.CurrentState;
            var capabilities = _plugin.CurrentCapabilities;
            // A null capability set shows a fixed message; otherwise each feature shows a tick or
            // a dash.
            CapabilitiesText.Text = capabilities == null
                ? "No supported adapter"
                : $"Native Start {Mark(capabilities.NativeStartSync)}  ·  Derived Start {Mark(capabilities.DerivedStartSync)}  ·  Flags {Mark(capabilities.BasicFlags)}  ·  Sector Yellow {Mark(capabilities.SectorYellow)}  ·  Spotter {Mark(capabilities.Spotter)}  ·  Rain {Mark(capabilities.Rain)}";
            DiagnosticsBox.Text = _plugin.GetDiagnosticsText();
        }

        private static string Mark(bool supported) => supported ? "✓" : "—";

        /// <summary>
        /// The list is read only on load and when the refresh button is clicked, not on each timer
        /// tick.
        /// </summary>
        private void RefreshPorts() => PortCombo.ItemsSource = _plugin.GetAvailablePorts();
        private void RefreshPorts_Click(object sender, RoutedEventArgs e) => RefreshPorts();
        private void Connect_Click(object sender, RoutedEventArgs e) => _plugin.Connect();
        private void Disconnect_Click(object sender, RoutedEventArgs e) => _plugin.Disconnect();

        /// <summary>
        /// async void is required by the Click event signature, so every exception is caught here
        /// and shown instead of escaping to the dispatcher.
        /// </summary>
        private async void TestConnection_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // CancellationToken.None means neither unloading nor the Stop button aborts this
                // check.
                var ok = await _plugin.TestConnectionAsync(System.Threading.CancellationToken.None);
                System.Windows.MessageBox.Show(ok ? "APEX:PONG received. Connection is healthy." : "No APEX:PONG received.", "APEX Start Light", System.Windows.MessageBoxButton.OK, ok ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Warning);
            }
            catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message, "Connection test failed", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); }
        }

        private void EffectTest_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag must name an ApexDisplayState member exactly, since this TryParse
            // overload is case-sensitive; buttons without a matching string tag do nothing.
            if (sender is Button button && button.Tag is string tag && Enum.TryParse(tag, out ApexDisplayState state))
                _plugin.BeginTest(state);
        }

        private void StopTest_Click(object sender, RoutedEventArgs e)
        {
            // Cancels any running full start test before telling the plugin to stop its test
            // output.
            _testCancellation.Cancel(); _testCancellation.Dispose(); _testCancellation = new CancellationTokenSource(); _plugin.StopTest();
        }

        private async void FullStartTest_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling the previous token signals any earlier run to stop before the new one
            // starts; a run later cancelled by Stop or unload ends silently.
            try { _testCancellation.Cancel(); _testCancellation.Dispose(); _testCancellation = new CancellationTokenSource(); await _plugin.PlayFullStartTestAsync(_testCancellation.Token); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message, "Start test failed", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); }
        }

        private void CopyDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            // Clipboard access can fail, so failures become a warning box instead of an unhandled
            // exception.
            try { System.Windows.Clipboard.SetText(_plugin.GetDiagnosticsText()); }
            catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message, "Clipboard unavailable", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); }
        }

        private void SendDeveloper_Click(object sender, RoutedEventArgs e)
        {
            // Only ArgumentException from the plugin is reported as an invalid command; other
            // exceptions propagate.
            try { _plugin.SendDeveloperCommand(DeveloperCommandBox.Text); }
            catch (ArgumentException ex) { System.Windows.MessageBox.Show(ex.Message, "Invalid APEX command", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); }
        }
    }
}
