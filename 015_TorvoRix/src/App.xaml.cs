using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using CommonLib;
using CommonLib.HelperCode;
using CommonWindows;

namespace TorvoRix
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public static string[] StartupArguments { get; private set; }
        private void currentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject may not be an Exception, in which case null is passed on.
            handleThrownException(e.ExceptionObject as Exception);
        }
        private void taskScheduler_UnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            handleThrownException(e.Exception);
            // Marking the task exception as observed keeps the runtime from escalating it after it
            // has been reported here.
            e.SetObserved();
        }
        private void application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Marked handled before reporting so the dispatcher keeps running and the application
            // does not exit on UI-thread exceptions.
            e.Handled = true;
            handleThrownException(e.Exception);
        }
        private void handleThrownException(Exception exception)
        {
            // Report to Telemetry
            Telemetry.TrackException(exception);

            // Drill into inner exceptions until we get something meaningful...
            while (exception is ThreadAbortException || exception is AggregateException)
            {
                // Each pass replaces the exception with its inner one; if an inner exception is
                // null the loop ends, and the checks below then see null and fall through to the
                // error window.
                if (exception is ThreadAbortException threadAbortException)
                    exception = threadAbortException.InnerException;

                // Only the first inner exception of an aggregate is followed; any others are
                // reported to telemetry above but not shown.
                if (exception is AggregateException aggregateException)
                    exception = aggregateException.InnerException;
            }

            // Out of memory is shown as a plain message and not sent through the error window, so
            // no report dialog opens.
            if (exception is OutOfMemoryException)
            {
                var text = "We have run out of memory. This can be that your PC is out of memory or we have hit limitations of sizing for a single object, like the size of a field. If you can, try segmenting your field into smaller sections.";
                MessageBoxHelper.Show(text, "Out of memory error", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }

            // File and folder errors get their own message and no report dialog; IOException
            // already covers DirectoryNotFoundException.
            if (exception is UnauthorizedAccessException || exception is System.IO.IOException || exception is System.IO.DirectoryNotFoundException)
            {
                // Let's give the user a little more context
                // It says "access denied" but it can be denied for a variety of reasons. Let's
                // call all the .IO exceptions so we can filter out the common reasons (memory stick got
                // unplugged). We also expose .Message, which can give the exact error (its better than having
                // to get the user to email us their log files)
                var text = "Access can be denied for a variety of reasons, including another program using it, a memory stick being removed, or it being marked as read-only. Please try updating the directory's write permissions or closing other programs that may be using the file and try again. If you think this should be reported as a bug please click the Send Report button.";
                // The system message goes first so the exact cause is visible before the general
                // advice.
                if (!string.IsNullOrWhiteSpace(exception.Message)) text = exception.Message + Environment.NewLine + Environment.NewLine + text;
                MessageBoxHelper.Show(text, "Access to a file or folder is denied.", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }

            // Invoked on the UI dispatcher because the AppDomain and unobserved-task handlers can
            // run on other threads, and the window needs the UI thread and MainWindow as owner.
            Current.Dispatcher.Invoke(() =>
            {
                if (ExceptionWindow.IsOpen) return;
                // Only one error window is shown at a time; a second failure while it is open is
                // reported to telemetry but raises no new dialog.
                var wnd = new ExceptionWindow($"Unfortunately we encountered an error which should have been anticipated and handled in a logical manner. Apparently, it wasn't...{string.Format("{0}{0}{1}{0}{0}{2}", Environment.NewLine, $"{Assembly.GetExecutingAssembly().AssemblyProductRemote()}, v{Assembly.GetExecutingAssembly().AssemblyVersionRemote()}", exception)}", exception, "Error Reporter") { Owner = MainWindow };
                wnd.ShowDialog();
            });
        }

        /// <summary>
        /// On application start. Tries to set the localized language based on the CurrentCulture
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            // Run this before anything else to effectively pre-warm the call and cache the value for use later on
            Task.Run(() => UnlockLib.UnlockCodeHelper.CalculatedMachineId);

            // Only the first argument is checked for a demo mode, matched without regard to case;
            // all arguments are still kept below for file associations.
            if (e.Args.Length > 0) // Got some command-line thingy
            {
                string arg = e.Args[0].ToString().ToLower();
                if (arg == "demo")
                {
                    ControlGradeDesign.HelperCode.Permissions.ForceDemoMode = true;
                }
                else if (arg == "dealerdemo")
                {
                    ControlGradeDesign.HelperCode.Permissions.ForceDealerDemoMode = true;
                }
            }

            // Stored for MainWindow, which reads project files to open from these arguments once
            // it has loaded.
            StartupArguments = e.Args;

            CommonLib.Telemetry.TelemetryKey = "YOUR-TELEMETRY-KEY";
            CommonLib.Telemetry.SetApplication(SolroraSoftwareNames.TorvoRixPlus);
            CommonLib.Telemetry.SetCodeBuildTime(Buildtime.CompilationTimestampUtc);
            // Handlers are attached after telemetry is configured so that any reported exception
            // carries the application name and build time.
            DispatcherUnhandledException += application_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += currentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += taskScheduler_UnobservedTaskException;

            base.OnStartup(e);

            try
            {
                // Setting the language metadata gives WPF bindings the user's culture for number
                // and date formatting; this override may be made only once per process.
                var culture = System.Globalization.CultureInfo.CurrentCulture.Name;
                FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(culture)));
            }
            catch (Exception exe)
            {
                CommonLib.Telemetry.TrackException(exe);
                // Rethrown after tracking so startup still fails when the language cannot be
                // applied.
                throw;
            }
        }
    }

    public static class Buildtime
    {
        /// <summary>
        /// Build time held as a fixed UTC tick count and passed to telemetry at startup.
        /// </summary>
        public static DateTime CompilationTimestampUtc => new DateTime(638513693615293675, DateTimeKind.Utc);
    }
}
