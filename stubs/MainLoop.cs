// Stand-in for the iPhone's main run loop: one thread runs every posted callback, timer and
// animation frame, and is also that thread's SynchronizationContext and MAUI dispatcher.
using Microsoft.Maui.Animations;
using Microsoft.Maui.Dispatching;

namespace StandIn;

public sealed class MainLoop : SynchronizationContext, IDispatcher
{
    [ThreadStatic] private static MainLoop? s_current;

    private readonly object _gate = new();
    private readonly Queue<Action> _posted = new();
    private readonly List<(DateTime due, Action action)> _timed = new();
    private readonly Thread _thread = Thread.CurrentThread;

    private MainLoop() { }

    /// <summary>Binds a new loop to the calling thread, which becomes the main thread.</summary>
    public static MainLoop StartOnCurrentThread()
    {
        s_current = new MainLoop();
        SetSynchronizationContext(s_current);
        DispatcherProvider.SetCurrent(new Provider());
        return s_current;
    }

    /// <summary>Set after each batch of posted work ran; the phone lays out its page then.</summary>
    public Action? AfterWork { get; set; }

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    public override void Post(SendOrPostCallback d, object? state) => Dispatch(() => d(state));

    public bool Dispatch(Action action)
    {
        lock (_gate)
        {
            _posted.Enqueue(action);
            Monitor.PulseAll(_gate);
        }
        // Always returns true here, even if Pump never runs again, in which case the action never
        // runs.
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        lock (_gate)
        {
            _timed.Add((DateTime.UtcNow + delay, action));
            Monitor.PulseAll(_gate);
        }
        return true;
    }

    public IDispatcherTimer CreateTimer() => new Timer(this);

    /// <summary>Runs posted work, due timers and animation frames for the given time.</summary>
    public void Pump(TimeSpan duration, Func<bool>? stop = null)
    {
        // Posted work, timers and ticker frames run only inside Pump, on the thread that calls it,
        // and nothing runs between calls. The iOS main run loop, by contrast, runs all the time.
        var end = DateTime.UtcNow + duration;
        SetSynchronizationContext(this);
        do
        {
            bool ranPosted = false;
            while (TakeNext(out var action, out var posted))
            {
                action();
                ranPosted |= posted;
                if (stop?.Invoke() == true)
                    return;
            }
            if (ranPosted)
                AfterWork?.Invoke();
            lock (_gate)
            {
                var wait = end - DateTime.UtcNow;
                foreach (var (due, _) in _timed)
                    if (due - DateTime.UtcNow < wait)
                        wait = due - DateTime.UtcNow;
                if (_posted.Count == 0 && wait > TimeSpan.Zero)
                    Monitor.Wait(_gate, wait);
            }
        }
        while (DateTime.UtcNow < end && stop?.Invoke() != true);
    }

    private bool TakeNext(out Action action, out bool posted)
    {
        lock (_gate)
        {
            posted = _posted.Count > 0;
            if (posted)
            {
                action = _posted.Dequeue();
                return true;
            }
            var now = DateTime.UtcNow;
            var index = _timed.FindIndex(t => t.due <= now);
            action = index >= 0 ? _timed[index].action : () => { };
            if (index >= 0)
                _timed.RemoveAt(index);
            return index >= 0;
        }
    }

    private sealed class Provider : IDispatcherProvider
    {
        public IDispatcher? GetForCurrentThread() => s_current is { IsDispatchRequired: false } loop ? loop : null;
    }

    private sealed class Timer(MainLoop loop) : IDispatcherTimer
    {
        private int _generation;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning { get; private set; }
        public event EventHandler? Tick;

        public void Start()
        {
            IsRunning = true;
            Schedule(++_generation);
        }

        public void Stop()
        {
            IsRunning = false;
            _generation++;
        }

        private void Schedule(int generation) => loop.DispatchDelayed(Interval, () =>
        {
            if (generation != _generation)
                return;
            Tick?.Invoke(this, EventArgs.Empty);
            if (IsRepeating && generation == _generation)
                Schedule(generation);
            else if (generation == _generation)
                IsRunning = false;
        });
    }

    /// <summary>The animation ticker: fires its frames on the main loop, about 60 a second.</summary>
    public sealed class Ticker(MainLoop loop) : ITicker
    {
        private int _generation;

        public bool IsRunning { get; private set; }
        public bool SystemEnabled => true;
        public int MaxFps { get; set; } = 60;
        public Action? Fire { get; set; }

        public void Start()
        {
            if (IsRunning)
                return;
            IsRunning = true;
            Frame(++_generation);
        }

        public void Stop()
        {
            IsRunning = false;
            _generation++;
        }

        private void Frame(int generation) => loop.DispatchDelayed(TimeSpan.FromMilliseconds(1000.0 / MaxFps), () =>
        {
            if (generation != _generation)
                return;
            Fire?.Invoke();
            Frame(generation);
        });
    }
}
