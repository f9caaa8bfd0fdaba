using System;
using System.Threading;
using System.Threading.Tasks;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Runs an action on a pool thread a delay after it is kicked. While the delay runs, further
    /// kicks are merged into that one run (with debounce each kick starts the delay again). A kick
    /// also cancels the token of a run still in progress. The action itself moves any work to the
    /// UI thread; DispatcherThrottle is the variant that runs on the dispatcher.
    /// </summary>
    public class Throttle
    {
        private readonly object _lock = new object();
        private readonly int _delayMs;
        private readonly Func<CancellationToken, Task> _action;
        private readonly bool _debounce;
        private CancellationTokenSource _waiting;
        private CancellationTokenSource _running;

        public Throttle(int delayMs, Action<CancellationToken> action, bool debounce = false)
            : this(delayMs, token =>
            {
                action(token);
                return Task.CompletedTask;
            }, debounce)
        {
        }

        public Throttle(int delayMs, Func<CancellationToken, Task> action, bool debounce = false)
        {
            _action = action ?? throw new ArgumentNullException(nameof(action));
            _delayMs = Math.Max(0, delayMs);
            _debounce = debounce;
        }

        public void Kick()
        {
            lock (_lock)
            {
                _running?.Cancel();
                if (_waiting != null)
                {
                    if (!_debounce)
                    {
                        return;
                    }
                    _waiting.Cancel();
                }
                var waiting = new CancellationTokenSource();
                _waiting = waiting;
                Task.Delay(_delayMs, waiting.Token).ContinueWith(t =>
                {
                    if (!t.IsCanceled)
                    {
                        run(waiting);
                    }
                }, TaskScheduler.Default);
            }
        }

        /// <summary>
        /// Drops a pending run and cancels the token of a run in progress.
        /// </summary>
        public void Cancel()
        {
            lock (_lock)
            {
                _waiting?.Cancel();
                _waiting = null;
                _running?.Cancel();
            }
        }

        private async void run(CancellationTokenSource waiting)
        {
            CancellationTokenSource running;
            lock (_lock)
            {
                if (_waiting != waiting)
                {
                    return;
                }
                _waiting = null;
                running = new CancellationTokenSource();
                _running = running;
            }
            try
            {
                await _action(running.Token);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                lock (_lock)
                {
                    if (_running == running)
                    {
                        _running = null;
                    }
                }
                running.Dispose();
            }
        }
    }
}
