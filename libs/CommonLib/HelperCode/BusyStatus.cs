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
        private bool _isIndeterminate;
        private System.Threading.CancellationTokenSource _cancellationTokenSource = new System.Threading.CancellationTokenSource();

        public BusyStatus()
        {
        }

        /// <summary>
        /// A status whose indicator text starts as the given text.
        /// </summary>
        public BusyStatus(string busyIndicatorText)
        {
            _busyIndicatorText = busyIndicatorText ?? string.Empty;
        }

        public bool IsBusy
        {
            get => _isBusy;
            private set => setValue(ref _isBusy, value, nameof(IsBusy), nameof(ShowBusyIndicator));
        }

        /// <summary>
        /// Shows (true) or hides (false) the busy indicator directly, for work not run through
        /// Start; the same state as IsBusy.
        /// </summary>
        public bool ShowBusyIndicator
        {
            get => IsBusy;
            set => IsBusy = value;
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
        /// Clearing it gives CancellationToken a fresh token.
        /// </summary>
        public bool IsCancelled
        {
            get => _isCancelled;
            set { if (!value) renewCancellationIfCancelled(); setValue(ref _isCancelled, value); }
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
        /// Whether the progress is unknown, so the indicator shows motion instead of a percentage.
        /// </summary>
        public bool IsIndeterminate
        {
            get => _isIndeterminate;
            set => setValue(ref _isIndeterminate, value);
        }

        /// <summary>
        /// The token the running work watches; Cancel cancels it. Work started after a cancel,
        /// once nothing is running, or after IsCancelled is cleared, gets a fresh token.
        /// </summary>
        public System.Threading.CancellationToken CancellationToken
        {
            get
            {
                lock (_lock)
                {
                    return _cancellationTokenSource.Token;
                }
            }
        }

        /// <summary>
        /// Asks the running work to stop: sets IsCancelled and cancels CancellationToken.
        /// </summary>
        public void Cancel()
        {
            System.Threading.CancellationTokenSource source;
            lock (_lock)
            {
                source = _cancellationTokenSource;
            }
            IsCancelled = true;
            source.Cancel();
        }

        private void renewCancellationIfCancelled()
        {
            lock (_lock)
            {
                if (_cancellationTokenSource.IsCancellationRequested)
                    _cancellationTokenSource = new System.Threading.CancellationTokenSource();
            }
        }

        /// <summary>
        /// Shows the text with the progress at zero until the returned scope is disposed.
        /// </summary>
        public IDisposable Start(string text)
        {
            lock (_lock)
            {
                if (_running == 0 && _cancellationTokenSource.IsCancellationRequested)
                    _cancellationTokenSource = new System.Threading.CancellationTokenSource();
                _running++;
            }

            BusyIndicatorText = text ?? string.Empty;
            BusyIndicatorProgressValue = 0;
            IsBusy = true;
            return new Scope(this);
        }

        /// <summary>
        /// Start, with whether the user may cancel the work and how long it runs before the
        /// indicator shows.
        /// </summary>
        public IDisposable Start(string text, bool allowCancel, TimeSpan displayDelay)
        {
            AllowCancel = allowCancel;
            DisplayDelay = displayDelay;
            return Start(text);
        }

        /// <summary>
        /// Start, with whether the user may cancel the work.
        /// </summary>
        public IDisposable Start(string text, bool allowCancel) => Start(text, allowCancel, TimeSpan.Zero);

        /// <summary>
        /// Start, with whether the user may cancel the work; useAbortUi offers the cancel for long
        /// work (a balanced design) even where the work is otherwise not cancellable.
        /// </summary>
        public IDisposable Start(string text, bool isCancellable, bool useAbortUi) => Start(text, isCancellable || useAbortUi);

        /// <summary>
        /// Start with the indeterminate flag, the delay before the indicator shows (none when
        /// null), the starting progress in percent, and whether the user may cancel.
        /// </summary>
        public IDisposable Start(string text, bool isIndeterminate, TimeSpan? displayDelay, int progress, bool canCancel)
        {
            AllowCancel = canCancel;
            DisplayDelay = displayDelay ?? TimeSpan.Zero;
            var scope = Start(text);
            IsIndeterminate = isIndeterminate;
            BusyIndicatorProgressValue = Math.Max(0, Math.Min(100, progress));
            return scope;
        }

        /// <summary>
        /// Reports progress into the status: the percentage, and the text when the report carries
        /// one as its user state.
        /// </summary>
        public System.ComponentModel.ProgressChangedEventHandler ProgressChangedEventHandler => (sender, e) =>
        {
            BusyIndicatorProgressValue = Math.Max(0, Math.Min(100, e.ProgressPercentage));
            if (e.UserState is string text)
                BusyIndicatorText = text;
        };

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
