using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CommonLib.HelperCode;

namespace CommonLib
{
    /// <summary>
    /// Records exceptions and timed functions with their details. The telemetry service can't be
    /// reached, so every record is written locally: to Trace and to a log file in the user's local
    /// application data folder.
    /// </summary>
    public static class Telemetry
    {
        private static readonly object _logLock = new object();
        private static readonly string _logFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorvoRix", "Telemetry.log");

        /// <summary>
        /// The program the records come from; some windows adapt to it.
        /// </summary>
        public static SolroraSoftwareNames ApplicationName { get; set; } = SolroraSoftwareNames.TorvoRixPlus;

        /// <summary>
        /// The key the telemetry service knows the program by. No service can be reached, so it is
        /// only kept.
        /// </summary>
        public static string TelemetryKey { get; set; }

        /// <summary>
        /// The version of the running program, e.g. "1.4.2.0".
        /// </summary>
        public static string SoftwareVersion => System.Reflection.Assembly.GetEntryAssembly().AssemblyVersionRemote();

        public static void SetApplication(SolroraSoftwareNames application)
        {
            ApplicationName = application;
            write("Application: " + application);
        }

        public static void SetCodeBuildTime(DateTime buildTimeUtc)
        {
            write("Build time (UTC): " + buildTimeUtc.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        /// <summary>
        /// Records an event with its details.
        /// </summary>
        public static void Info(string message, params (string, object)[] details)
        {
            write("Info: " + message + formatDetails(details));
        }

        /// <summary>
        /// Records an exception with its details. isCommon marks failures that are known to happen.
        /// </summary>
        public static void TrackException(Exception ex, bool isCommon = false, params (string, object)[] additionalDetails)
        {
            if (ex == null)
                return;
            write("Exception" + (isCommon ? " (common)" : "") + ": " + ex.GetType().FullName + ": " + ex.Message
                + formatDetails(additionalDetails) + Environment.NewLine + ex.StackTrace);
        }

        /// <summary>
        /// Starts timing a function. The record is written when the returned tracker is disposed.
        /// </summary>
        public static FunctionTracker TrackFunction(string name, params (string, object)[] details)
        {
            return new FunctionTracker(name, details);
        }

        /// <summary>
        /// Starts timing a function, with the variant of it that runs (e.g. the kind of export).
        /// </summary>
        public static FunctionTracker TrackFunction(string name, string variant, params (string, object)[] details)
        {
            return new FunctionTracker(name + " (" + variant + ")", details);
        }

        /// <summary>
        /// Starts timing a function that can be cancelled; when it is, the record says so.
        /// </summary>
        public static FunctionTracker TrackFunction(string name, System.Threading.CancellationToken cancellationToken, params (string, object)[] details)
        {
            var tracker = new FunctionTracker(name, details);
            cancellationToken.Register(() => tracker.AddParameter("Cancelled", true));
            return tracker;
        }

        /// <summary>
        /// Starts timing a function (and its variant) that shows its progress in a busy status; a
        /// cancel asked for there is recorded.
        /// </summary>
        public static FunctionTracker TrackFunction(string name, string variant, HelperCode.BusyStatus busyStatus, params (string, object)[] details)
        {
            var tracker = TrackFunction(name, variant, details);
            if (busyStatus != null)
            {
                busyStatus.PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == nameof(HelperCode.BusyStatus.IsCancelled) && busyStatus.IsCancelled)
                        tracker.AddParameter("Cancelled", true);
                };
            }
            return tracker;
        }

        /// <summary>
        /// Starts timing a function that shows its progress in a busy status; a cancel asked for
        /// there is recorded.
        /// </summary>
        public static FunctionTracker TrackFunction(string name, HelperCode.BusyStatus busyStatus, params (string, object)[] details)
        {
            var tracker = new FunctionTracker(name, details);
            if (busyStatus != null)
            {
                busyStatus.PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == nameof(HelperCode.BusyStatus.IsCancelled) && busyStatus.IsCancelled)
                        tracker.AddParameter("Cancelled", true);
                };
            }
            return tracker;
        }

        /// <summary>
        /// Records something unexpected that was worked around, with its details.
        /// </summary>
        public static void Warn(string message, params (string, object)[] details)
        {
            write("Warning: " + message + formatDetails(details));
        }

        /// <summary>
        /// Records an error that was handled, with its details.
        /// </summary>
        public static void Error(string message, params (string, object)[] details)
        {
            write("Error: " + message + formatDetails(details));
        }

        /// <summary>
        /// Records a named event in the older form.
        /// </summary>
        public static void Obsolete_TrackEvent(string name)
        {
            write("Event: " + name);
        }

        /// <summary>
        /// Records the use of a feature in the older form: category, measure, item and flag, then
        /// name/value pairs.
        /// </summary>
        public static void Obsolete_TrackFeature(string category, string measure, string item, string flag = null, params string[] namedValues)
        {
            write("Feature: " + string.Join("/", category, measure, item, flag) + formatDetails(pairs(namedValues)));
        }

        /// <summary>
        /// As above, with how long the feature was in use.
        /// </summary>
        public static void Obsolete_TrackFeature(string category, string measure, string item, string flag, TimeSpan duration, params string[] namedValues)
        {
            write("Feature: " + string.Join("/", category, measure, item, flag) + " for " + (long)duration.TotalMilliseconds + " ms" + formatDetails(pairs(namedValues)));
        }

        private static IEnumerable<(string, object)> pairs(string[] namedValues)
        {
            for (int i = 0; namedValues != null && i + 1 < namedValues.Length; i += 2)
                yield return (namedValues[i], namedValues[i + 1]);
        }

        private static string formatDetails(IEnumerable<(string, object)> details)
        {
            if (details == null || !details.Any())
                return string.Empty;
            return " {" + string.Join(", ", details.Select(d => d.Item1 + "=" + (d.Item2 ?? "null"))) + "}";
        }

        private static void write(string text)
        {
            var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text;
            Trace.WriteLine(line);
            try
            {
                lock (_logLock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_logFile));
                    File.AppendAllText(_logFile, line + Environment.NewLine);
                }
            }
            catch (Exception)
            {
                // Telemetry must never break the function it watches.
            }
        }

        /// <summary>
        /// The timing of one function: parameters can be added while it runs, TrackTime records
        /// intermediate times, and Dispose records the total with Success.
        /// </summary>
        public class FunctionTracker : IDisposable
        {
            private readonly string _name;
            private readonly List<(string, object)> _parameters;
            private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
            private bool _disposed;

            internal FunctionTracker(string name, (string, object)[] details)
            {
                _name = name;
                _parameters = details?.ToList() ?? new List<(string, object)>();
            }

            /// <summary>
            /// True unless the function sets it to false.
            /// </summary>
            public bool Success { get; set; } = true;

            /// <summary>
            /// Set when the user cancelled the function; it is then recorded as cancelled, not as
            /// succeeded or failed.
            /// </summary>
            public bool IsUserCancelled { get; set; }

            /// <summary>
            /// Records an exception the function caught; the function is then recorded as failed.
            /// </summary>
            public void TrackException(Exception ex)
            {
                Success = false;
                Telemetry.TrackException(ex, false, ("function", _name));
            }

            public void AddParameter(string name, object value)
            {
                lock (_parameters)
                    _parameters.Add((name, value));
            }

            /// <summary>
            /// Records the time since the function started, under the given label.
            /// </summary>
            public void TrackTime(string label)
            {
                write("Function " + _name + ": " + label + " after " + _stopwatch.ElapsedMilliseconds + " ms");
            }

            public void Dispose()
            {
                if (_disposed)
                    return;
                _disposed = true;
                _stopwatch.Stop();
                (string, object)[] parameters;
                lock (_parameters)
                    parameters = _parameters.ToArray();
                write("Function " + _name + (IsUserCancelled ? " cancelled by the user" : Success ? " succeeded" : " failed") + " in " + _stopwatch.ElapsedMilliseconds + " ms"
                    + formatDetails(parameters));
            }
        }
    }
}
