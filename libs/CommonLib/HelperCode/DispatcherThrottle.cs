using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Runs an action on the dispatcher of the thread that made the throttle, a delay after it is
    /// kicked. While the delay runs, further kicks are merged into that one run (with debounce each
    /// kick starts the delay again). A kick also cancels the token of a run still in progress.
    /// </summary>
    public class DispatcherThrottle
    {
        private readonly Dispatcher _dispatcher;
        private readonly DispatcherTimer _timer;
        private readonly Func<CancellationToken, Task> _action;
        private readonly bool _debounce;
        private CancellationTokenSource _running;

        public DispatcherThrottle(int delayMs, Action<CancellationToken> action, bool debounce = false, DispatcherPriority priority = DispatcherPriority.Normal)
            : this(delayMs, token =>
            {
                action(token);
                return Task.CompletedTask;
            }, debounce, priority)
        {
        }

        public DispatcherThrottle(int delayMs, Func<CancellationToken, Task> action, bool debounce = false, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            _action = action ?? throw new ArgumentNullException(nameof(action));
            _debounce = debounce;
            _dispatcher = Dispatcher.CurrentDispatcher;
            _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(Math.Max(0, delayMs)), priority, onTick, _dispatcher);
            _timer.Stop();
        }

        public void Kick()
        {
            if (!_dispatcher.CheckAccess())
            {
                _dispatcher.BeginInvoke(new Action(Kick));
                return;
            }
            _running?.Cancel();
            if (_debounce)
            {
                _timer.Stop();
                _timer.Start();
            }
            else if (!_timer.IsEnabled)
            {
                _timer.Start();
            }
        }

        /// <summary>
        /// Drops a pending run and cancels the token of a run in progress.
        /// </summary>
        public void Cancel()
        {
            if (!_dispatcher.CheckAccess())
            {
                _dispatcher.BeginInvoke(new Action(Cancel));
                return;
            }
            _timer.Stop();
            _running?.Cancel();
        }

        private async void onTick(object sender, EventArgs e)
        {
            _timer.Stop();
            var cancellation = new CancellationTokenSource();
            _running = cancellation;
            try
            {
                await _action(cancellation.Token);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                if (_running == cancellation)
                {
                    _running = null;
                }
                cancellation.Dispose();
            }
        }
    }
}
