/*
 * Writes plugin log lines to a size-rotated file under the user's local application data, keeps
 * the last 150 lines in memory for diagnostics, and forwards non-debug lines to host callbacks.
 * Each call first formats the line. Under one lock it then appends the line to the buffer and the
 * file, and it calls the host only after the lock is released. File and host failures are
 * swallowed so that logging cannot stop the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace APEX.Motorsport.StartLight.SimHub.Diagnostics
{
    public interface IPluginLogger : IDisposable
    {
        bool DebugEnabled { get; set; }
        void Debug(string message);
        void Info(string message);
        void Warning(string message);
        void Error(string message, Exception exception = null);
        string GetRecentText();
    }

    public sealed class PluginLogger : IPluginLogger
    {
        private readonly string _directory;
        private readonly Action<string> _hostInfo;
        private readonly Action<string> _hostError;
        private readonly object _sync = new object();
        private readonly Queue<string> _recent = new Queue<string>();
        private bool _disposed;
        /// <summary>
        /// The live log rotates once it reaches 2 MiB, and at most five archived files are kept
        /// beside it.
        /// </summary>
        private const long MaxFileBytes = 2 * 1024 * 1024;
        private const int MaxFiles = 5;

        public PluginLogger(Action<string> hostInfo = null, Action<string> hostError = null)
        {
            _hostInfo = hostInfo;
            _hostError = hostError;
            _directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "APEX Motorsport", "ASL_SP_002", "Logs");
        }

        public bool DebugEnabled { get; set; }
        /// <summary>
        /// Debug lines are dropped entirely unless DebugEnabled is set; they are not merely hidden.
        /// </summary>
        public void Debug(string message) { if (DebugEnabled) Write("DEBUG", message, null); }
        public void Info(string message) { Write("INFO", message, null); }
        public void Warning(string message) { Write("WARN", message, null); }
        public void Error(string message, Exception exception = null) { Write("ERROR", message, exception); }

        /// <summary>
        /// Returns the lines oldest first, joined with newlines. It reads under the same lock as
        /// Write, so it cannot see a half-updated queue.
        /// </summary>
        public string GetRecentText()
        {
            lock (_sync)
            {
                return string.Join(Environment.NewLine, _recent.ToArray());
            }
        }

        private void Write(string level, string message, Exception exception)
        {
            // The timestamp uses round-trip format in invariant culture. An exception contributes
            // only its type name and message.
            var line = string.Format(CultureInfo.InvariantCulture, "{0:O} [{1}] {2}{3}", DateTime.UtcNow, level, message ?? string.Empty,
                exception == null ? string.Empty : " | " + exception.GetType().Name + ": " + exception.Message);
            lock (_sync)
            {
                // After Dispose the method returns here, so neither the buffer, the file nor the
                // host callbacks receive the line.
                if (_disposed) return;
                _recent.Enqueue(line);
                while (_recent.Count > 150) _recent.Dequeue();
                try
                {
                    // The directory is created on every write. Rotation runs before the append, so
                    // the line that crosses 2 MiB still lands in the live file and the next write
                    // rotates it.
                    Directory.CreateDirectory(_directory);
                    RotateIfNeeded();
                    File.AppendAllText(Path.Combine(_directory, "ASL_SP_002.log"), line + Environment.NewLine, Encoding.UTF8);
                }
                catch (IOException)
                {
                    // Logging must never prevent the display from continuing to update.
                }
                catch (UnauthorizedAccessException)
                {
                    // The diagnostic ring-buffer retains the line even if the profile write fails.
                }
            }
            try
            {
                // ERROR lines go to the error callback, INFO and WARN go to the info callback with
                // their level prefixed, and DEBUG lines are never forwarded.
                if (level == "ERROR") _hostError?.Invoke("[ASL_SP_002] " + message);
                else if (level != "DEBUG") _hostInfo?.Invoke("[ASL_SP_002] " + level + " " + message);
            }
            catch (Exception)
            {
                // SimHub presentation must never be interrupted by plugin logging.
            }
        }

        /// <summary>
        /// Example with MaxFiles 5: .5 is deleted, .4 moves to .5 and so on down to .1 moving to
        /// .2, and the live log becomes .1.
        /// </summary>
        private void RotateIfNeeded()
        {
            var current = Path.Combine(_directory, "ASL_SP_002.log");
            if (!File.Exists(current) || new FileInfo(current).Length < MaxFileBytes) return;
            var oldest = Path.Combine(_directory, "ASL_SP_002." + MaxFiles + ".log");
            if (File.Exists(oldest)) File.Delete(oldest);
            for (int i = MaxFiles - 1; i >= 1; i--)
            {
                var source = Path.Combine(_directory, "ASL_SP_002." + i + ".log");
                var target = Path.Combine(_directory, "ASL_SP_002." + (i + 1) + ".log");
                if (File.Exists(source)) File.Move(source, target);
            }
            File.Move(current, Path.Combine(_directory, "ASL_SP_002.1.log"));
        }

        /// <summary>
        /// Only stops further writes. No file handle stays open between writes, because each append
        /// opens and closes the file.
        /// </summary>
        public void Dispose()
        {
            lock (_sync) _disposed = true;
        }
    }
}
