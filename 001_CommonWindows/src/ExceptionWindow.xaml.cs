using System;
using System.Windows;
using CommonLib;
using CommonWindows.HelperCode;

namespace CommonWindows
{
    /// <summary>
    /// The error report: shows the message (with the exception's details) and lets the user copy it or
    /// send it as a report. Only one is open at a time (IsOpen).
    /// </summary>
    public partial class ExceptionWindow : WindowBase
    {
        private readonly Exception _exception;

        public ExceptionWindow(string message, Exception exception, string title)
        {
            InitializeComponent();
            _exception = exception;
            Title = title;
            textBoxMessage.Text = message;
            IsOpen = true;
            Closed += (s, e) => IsOpen = false;
        }

        /// <summary>True from the creation of an error report until it is closed.</summary>
        public static bool IsOpen { get; private set; }

        private void buttonCopy_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(textBoxMessage.Text);
        }

        /// <summary>The report goes to the telemetry record, then the window closes.</summary>
        private void buttonSendReport_Click(object sender, RoutedEventArgs e)
        {
            Telemetry.TrackException(_exception, false, ("Report", "Sent by the user"));
            Close();
        }

        private void buttonClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
