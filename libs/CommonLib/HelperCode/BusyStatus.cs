using System;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// What a busy indicator shows: whether work is running, its text and its progress. Start
    /// begins a piece of work and returns a scope that ends it when disposed; scopes nest, and the
    /// status stays busy until the last one ends.
    /// </summary>
    public class BusyStatus : NotifyPropertyChanged
    {
        private readonly object _lock = new object();
        private int _running;
        private bool _isBusy;
        private bool _isCancelled;
        private string _busyIndicatorText = string.Empty;
        private int _busyIndicatorProgressValue;
        private TimeSpan _displayDelay;
        private bool _allowCancel;

        public bool IsBusy
        {
            get => _isBusy;
            private set => setValue(ref _isBusy, value);
        }

        public string BusyIndicatorText
        {
            get => _busyIndicatorText;
            set => setValue(ref _busyIndicatorText, value);
        }

        /// <summary>
        /// Progress in percent, 0 to 100.
        /// </summary>
        public int BusyIndicatorProgressValue
        {
            get => _busyIndicatorProgressValue;
            set => setValue(ref _busyIndicatorProgressValue, value);
        }

        /// <summary>
        /// Set when the user asked the running work to stop; FinishAndResetCancelled clears it.
        /// </summary>
        public bool IsCancelled
        {
            get => _isCancelled;
            set => setValue(ref _isCancelled, value);
        }

        /// <summary>
        /// How long work must run before the busy indicator shows, so short work does not flash it.
        /// </summary>
        public TimeSpan DisplayDelay
        {
            get => _displayDelay;
            set => setValue(ref _displayDelay, value);
        }

        /// <summary>
        /// Whether the busy indicator offers the user a way to cancel the work.
        /// </summary>
        public bool AllowCancel
        {
            get => _allowCancel;
            set => setValue(ref _allowCancel, value);
        }

        /// <summary>
        /// Shows the text with the progress at zero until the returned scope is disposed.
        /// </summary>
        public IDisposable Start(string text)
        {
            lock (_lock)
            {
                _running++;
            }

            BusyIndicatorText = text ?? string.Empty;
            BusyIndicatorProgressValue = 0;
            IsBusy = true;
            return new Scope(this);
        }

        /// <summary>
        /// Ends every running piece of work at once (scopes still open then end nothing more) and
        /// clears the cancelled flag, the text and the progress.
        /// </summary>
        public void FinishAndResetCancelled()
        {
            lock (_lock)
            {
                _running = 0;
            }

            IsBusy = false;
            IsCancelled = false;
            BusyIndicatorText = string.Empty;
            BusyIndicatorProgressValue = 0;
        }

        private void finish()
        {
            bool last;
            lock (_lock)
            {
                // A scope disposed after FinishAndResetCancelled finds nothing running.
                if (_running == 0)
                    return;
                _running--;
                last = _running == 0;
            }

            if (last)
            {
                IsBusy = false;
                BusyIndicatorProgressValue = 0;
            }
        }

        private sealed class Scope : IDisposable
        {
            private BusyStatus _owner;

            public Scope(BusyStatus owner)
            {
                _owner = owner;
            }

            public void Dispose()
            {
                // Disposing twice ends the work once.
                var owner = System.Threading.Interlocked.Exchange(ref _owner, null);
                owner?.finish();
            }
        }
    }
}
