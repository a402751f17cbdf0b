// Stand-in for the phone's UI thread: one thread that runs posted work in order, with the
// dispatcher and timers MAUI asks a platform for.
using System.Collections.Concurrent;
using Android.Phone;

sealed class UiLoop : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    readonly BlockingCollection<Action> _queue = new();
    readonly Thread _thread;

    public UiLoop()
    {
        _thread = new Thread(() =>
        {
            SetSynchronizationContext(this);
            foreach (var work in _queue.GetConsumingEnumerable())
            {
                try { work(); }
                catch (Exception e) { PhoneLog.Write("[erro no app] " + e); }
            }
        }) { IsBackground = true, Name = "ui" };
        _thread.Start();
    }

    public bool IsUiThread => Thread.CurrentThread == _thread;

    public override void Post(SendOrPostCallback d, object state) => _queue.Add(() => d(state));

    public override void Send(SendOrPostCallback d, object state) => Run(() => { d(state); return 0; });

    /// <summary>Runs work on the UI thread and waits for it; its exceptions come back to the caller.</summary>
    public T Run<T>(Func<T> work)
    {
        if (IsUiThread)
            return work();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _queue.Add(() =>
        {
            try { done.SetResult(work()); }
            catch (Exception e) { done.SetException(e); }
        });
        return done.Task.GetAwaiter().GetResult();
    }

    public void Run(Action work) => Run(() => { work(); return 0; });

    /// <summary>Lets the app finish what the last command started (continuations, bindings).</summary>
    public void Settle()
    {
        for (var i = 0; i < 5; i++)
        {
            Thread.Sleep(10);
            Run(() => { });
        }
    }

    // IDispatcher / IDispatcherProvider: everything UI goes to this one thread.
    public bool IsDispatchRequired => !IsUiThread;
    public bool Dispatch(Action action) { _queue.Add(action); return true; }
    public bool DispatchDelayed(TimeSpan delay, Action action) { Task.Delay(delay).ContinueWith(_ => Dispatch(action)); return true; }
    public IDispatcherTimer CreateTimer() => new Timer(this);
    public IDispatcher GetForCurrentThread() => this;

    sealed class Timer(UiLoop loop) : IDispatcherTimer
    {
        System.Threading.Timer _timer;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer != null;
        public event EventHandler Tick;

        public void Start()
        {
            Stop();
            _timer = new System.Threading.Timer(_ => loop.Dispatch(() =>
            {
                if (!IsRunning) return;
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
