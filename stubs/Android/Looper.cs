// Stand-in for Mono.Android: Android.OS.Looper, the app's one main (UI) thread and its message queue.
// Posted actions run in order on that thread; delayed ones when their time comes. An exception that
// escapes an action is raised through AndroidEnvironment.UnhandledExceptionRaiser and, unhandled,
// ends the app as Android does ("FATAL EXCEPTION: main").
using System;
using System.Collections.Generic;
using System.Threading;

namespace Android.OS
{
    public sealed class Looper
    {
        readonly List<(DateTime due, long seq, Action action)> _queue = new List<(DateTime, long, Action)>();
        long _seq;
        bool _quit;

        public static Looper MainLooper { get; private set; }

        /// <summary>The UI thread.</summary>
        public Thread Thread { get; }

        /// <summary>The exception that ended the app, if one did.</summary>
        public Exception Crash { get; private set; }

        Looper()
        {
            Thread = new Thread(Loop) { Name = "main", IsBackground = true };
        }

        /// <summary>Starts a new main thread (the app process starting).</summary>
        public static Looper Prepare()
        {
            MainLooper?.Quit();
            MainLooper = new Looper();
            MainLooper.Thread.Start();
            return MainLooper;
        }

        public bool IsCurrentThread => Thread.CurrentThread == Thread;
        public bool IsAlive => !_quit;

        public void Post(Action action) => PostDelayed(action, TimeSpan.Zero);

        public void PostDelayed(Action action, TimeSpan delay)
        {
            lock (_queue)
            {
                if (_quit)
                    return;
                var item = (DateTime.UtcNow + delay, _seq++, action);
                int i = _queue.Count;
                while (i > 0 && (_queue[i - 1].due > item.Item1))
                    i--;
                _queue.Insert(i, item);
                Monitor.PulseAll(_queue);
            }
        }

        /// <summary>Runs the function on the UI thread and waits for its result.</summary>
        public T Invoke<T>(Func<T> func)
        {
            if (IsCurrentThread)
                return func();
            T result = default;
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() =>
                {
                    try { result = func(); }
                    catch (Exception e) { error = e; }
                    finally { done.Set(); }
                });
                while (!done.Wait(50))
                    if (_quit)
                        throw new InvalidOperationException("The app is not running", Crash);
            }
            if (error != null)
                throw new InvalidOperationException(error.Message, error);
            return result;
        }

        public void Invoke(Action action) => Invoke<object>(() => { action(); return null; });

        public void Quit()
        {
            lock (_queue)
            {
                _quit = true;
                _queue.Clear();
                Monitor.PulseAll(_queue);
            }
        }

        void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new LooperSynchronizationContext(this));
            while (true)
            {
                Action action;
                lock (_queue)
                {
                    while (true)
                    {
                        if (_quit)
                            return;
                        if (_queue.Count > 0)
                        {
                            var wait = _queue[0].due - DateTime.UtcNow;
                            if (wait <= TimeSpan.Zero)
                                break;
                            Monitor.Wait(_queue, wait);
                        }
                        else
                            Monitor.Wait(_queue);
                    }
                    action = _queue[0].action;
                    _queue.RemoveAt(0);
                }
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    var args = new Android.Runtime.RaiseThrowableEventArgs(e);
                    Android.Runtime.AndroidEnvironment.Raise(args);
                    if (!args.Handled)
                    {
                        Crash = e;
                        Emulator.Print("FATAL EXCEPTION: main\n" + e);
                        Quit();
                    }
                }
            }
        }
    }

    /// <summary>Lets `await` on the UI thread come back to the UI thread, as on Android.</summary>
    sealed class LooperSynchronizationContext : SynchronizationContext
    {
        readonly Looper _looper;
        public LooperSynchronizationContext(Looper looper) { _looper = looper; }
        public override void Post(SendOrPostCallback d, object state) => _looper.Post(() => d(state));
        public override void Send(SendOrPostCallback d, object state) => _looper.Invoke(() => d(state));
        public override SynchronizationContext CreateCopy() => this;
    }
}
