/*
 * The phone's main (UI) thread as the host plays it: one dedicated thread that runs a queue of work
 * items under a single-threaded SynchronizationContext. Xamarin.Forms' BeginInvokeOnMainThread
 * (the headless platform services post to the context current when Forms.Init ran), continuations
 * of awaits begun on this thread and the host's own commands all run here, one at a time, as on a
 * phone's main looper.
 *
 * It also keeps what the host needs to tell when the app is idle: when ordinary work was last
 * queued or finished (timer ticks, posted with TimerTick.Marker as their state, and the work they
 * post in turn do not count), how many async void methods begun on this thread are still running
 * (the context hears of them through OperationStarted and OperationCompleted) and, through
 * HttpMonitor, whether an HTTP request is in flight.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace AndroidHost
{
    /// <summary>
    /// The UI thread with its work queue and the bookkeeping for idle detection.
    /// </summary>
    internal sealed class UiThread
    {
        readonly object gate = new object();
        readonly Queue<WorkItem> queue = new Queue<WorkItem>();
        readonly Stopwatch clock = Stopwatch.StartNew();
        readonly Thread thread;
        readonly UiSynchronizationContext context;
        int queuedWork;
        bool runningWork;
        bool runningTimer;
        long lastWorkMilliseconds;
        int asyncVoidOperations;
        int settledAsyncVoidOperations;

        /// <summary>
        /// Starts the UI thread; it waits for work until the process ends.
        /// </summary>
        public UiThread()
        {
            context = new UiSynchronizationContext(this);
            thread = new Thread(Loop)
            {
                Name = "UI thread",
                IsBackground = true
            };
            thread.Start();
        }

        /// <summary>
        /// Runs on the UI thread after every work item (timer ticks included), as a renderer reacts
        /// to changes of the page tree; returns true when it changed something, which counts as work.
        /// </summary>
        public Func<bool> AfterEachItem { get; set; }

        /// <summary>
        /// Told of an exception that escaped a work item (an unhandled exception in the app, which
        /// would end the app on a phone). The host reports it and goes on.
        /// </summary>
        public Action<Exception> Crashed { get; set; }

        /// <summary>
        /// True when called on the UI thread.
        /// </summary>
        public bool IsCurrent
        {
            get { return Thread.CurrentThread == thread; }
        }

        /// <summary>
        /// The number of async void methods begun on the UI thread that have not finished.
        /// </summary>
        public int AsyncVoidOperations
        {
            get { return Volatile.Read(ref asyncVoidOperations); }
        }

        /// <summary>
        /// Queues a work item. Items whose state is the timer tick marker are timer ticks and do not
        /// count as work for idle detection.
        /// </summary>
        /// <param name="callback">The work.</param>
        /// <param name="state">Its state.</param>
        public void Post(SendOrPostCallback callback, object state)
        {
            // Work a timer tick posts (a clock label's relayout, BeginInvokeOnMainThread inside the
            // tick) belongs to the timer too: a ticking clock must not keep the app busy for ever.
            bool isTimer = TimerTicks.IsTick(state) || (runningTimer && IsCurrent);
            lock (gate)
            {
                queue.Enqueue(new WorkItem(callback, state, isTimer));
                if (!isTimer)
                {
                    queuedWork++;
                    lastWorkMilliseconds = clock.ElapsedMilliseconds;
                }
                Monitor.PulseAll(gate);
            }
        }

        /// <summary>
        /// Runs a function on the UI thread and waits for its result; exceptions are thrown to the
        /// caller. Called on the UI thread, it runs at once.
        /// </summary>
        /// <param name="function">The work.</param>
        /// <param name="timeout">How long to wait for the UI thread.</param>
        /// <exception cref="TimeoutException">The UI thread did not run the work in time.</exception>
        public T Invoke<T>(Func<T> function, TimeSpan timeout)
        {
            if (IsCurrent)
            {
                return function();
            }

            T result = default(T);
            ExceptionDispatchInfo failure = null;
            using (var done = new ManualResetEventSlim(false))
            {
                Post(_ =>
                {
                    try
                    {
                        result = function();
                    }
                    catch (Exception e)
                    {
                        failure = ExceptionDispatchInfo.Capture(e);
                    }
                    finally
                    {
                        done.Set();
                    }
                }, null);

                if (!done.Wait(timeout))
                {
                    throw new TimeoutException("The UI thread did not answer within " + timeout.TotalSeconds + " s (it is busy or blocked).");
                }
            }

            failure?.Throw();
            return result;
        }

        /// <summary>
        /// Runs an action on the UI thread and waits for it; exceptions are thrown to the caller.
        /// </summary>
        /// <param name="action">The work.</param>
        /// <param name="timeout">How long to wait for the UI thread.</param>
        public void Invoke(Action action, TimeSpan timeout)
        {
            Invoke<object>(() =>
            {
                action();
                return null;
            }, timeout);
        }

        /// <summary>
        /// Notes that something happened that will probably lead to UI work soon (an HTTP request
        /// ended, an async void method ended, a dialog or a phone request came): the quiet period
        /// starts again.
        /// </summary>
        public void Touch()
        {
            lock (gate)
            {
                lastWorkMilliseconds = clock.ElapsedMilliseconds;
            }
        }

        /// <summary>
        /// Waits until the app is idle: no ordinary work queued or running for the quiet period, no
        /// HTTP request in flight, and, while async void methods begun since the last idle moment
        /// are still running and the user is not being asked anything, no work for the longer busy
        /// quiet period. Gives up after the upper bound.
        /// </summary>
        /// <param name="settings">The periods.</param>
        /// <param name="userIsAsked">True while a dialog or a phone request waits for the user.</param>
        /// <returns>False when the upper bound was reached first.</returns>
        public bool WaitForIdle(IdleSettings settings, Func<bool> userIsAsked)
        {
            long deadline = clock.ElapsedMilliseconds + (long)settings.MaxWait.TotalMilliseconds;
            while (true)
            {
                long now = clock.ElapsedMilliseconds;
                bool quietEnough;
                bool askUser = false;
                lock (gate)
                {
                    long quietFor = now - lastWorkMilliseconds;
                    if (queuedWork > 0 || runningWork || HttpMonitor.InFlight > 0)
                    {
                        quietEnough = false;
                    }
                    else if (quietFor < settings.Quiet.TotalMilliseconds)
                    {
                        quietEnough = false;
                    }
                    else if (AsyncVoidOperations > Volatile.Read(ref settledAsyncVoidOperations) && quietFor < settings.BusyQuiet.TotalMilliseconds)
                    {
                        quietEnough = false;
                        askUser = true;
                    }
                    else
                    {
                        quietEnough = true;
                    }
                }

                // Async void methods still running but waiting for the user (an alert, the camera)
                // do not hold the host back.
                if (askUser)
                {
                    quietEnough = userIsAsked();
                }

                if (quietEnough)
                {
                    // Async void methods still running now wait for something that may never come
                    // (a page's result the user never gives): later waits do not count them.
                    Volatile.Write(ref settledAsyncVoidOperations, AsyncVoidOperations);
                    return true;
                }
                if (now >= deadline)
                {
                    return false;
                }
                Thread.Sleep(15);
            }
        }

        void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(context);
            while (true)
            {
                WorkItem item;
                lock (gate)
                {
                    while (queue.Count == 0)
                    {
                        Monitor.Wait(gate);
                    }
                    item = queue.Dequeue();
                    if (!item.IsTimer)
                    {
                        queuedWork--;
                        runningWork = true;
                    }
                }

                runningTimer = item.IsTimer;
                Run(item.Callback, item.State);
                bool changed = false;
                if (AfterEachItem != null)
                {
                    try
                    {
                        SynchronizationContext.SetSynchronizationContext(context);
                        changed = AfterEachItem();
                    }
                    catch (Exception e)
                    {
                        Crashed?.Invoke(e);
                    }
                }

                runningTimer = false;
                lock (gate)
                {
                    if (!item.IsTimer)
                    {
                        runningWork = false;
                    }
                    if (!item.IsTimer || changed)
                    {
                        lastWorkMilliseconds = clock.ElapsedMilliseconds;
                    }
                }
            }
        }

        void Run(SendOrPostCallback callback, object state)
        {
            try
            {
                SynchronizationContext.SetSynchronizationContext(context);
                callback(state);
            }
            catch (Exception e)
            {
                Crashed?.Invoke(e);
            }
        }

        void OperationStarted()
        {
            Interlocked.Increment(ref asyncVoidOperations);
        }

        void OperationCompleted()
        {
            int left = Interlocked.Decrement(ref asyncVoidOperations);
            if (left < 0)
            {
                Interlocked.Exchange(ref asyncVoidOperations, 0);
                left = 0;
            }
            if (left < Volatile.Read(ref settledAsyncVoidOperations))
            {
                Volatile.Write(ref settledAsyncVoidOperations, left);
            }
            Touch();
        }

        /// <summary>
        /// One queued piece of work.
        /// </summary>
        readonly struct WorkItem
        {
            public WorkItem(SendOrPostCallback callback, object state, bool isTimer)
            {
                Callback = callback;
                State = state;
                IsTimer = isTimer;
            }

            public SendOrPostCallback Callback { get; }

            public object State { get; }

            public bool IsTimer { get; }
        }

        /// <summary>
        /// The SynchronizationContext of the UI thread: Post queues, Send runs at once on the UI
        /// thread and otherwise queues and waits; async void methods report their start and end.
        /// </summary>
        sealed class UiSynchronizationContext : SynchronizationContext
        {
            readonly UiThread owner;

            public UiSynchronizationContext(UiThread owner)
            {
                this.owner = owner;
            }

            /// <inheritdoc />
            public override void Post(SendOrPostCallback d, object state)
            {
                owner.Post(d, state);
            }

            /// <inheritdoc />
            public override void Send(SendOrPostCallback d, object state)
            {
                if (owner.IsCurrent)
                {
                    d(state);
                }
                else
                {
                    owner.Invoke(() => d(state), Timeout.InfiniteTimeSpan);
                }
            }

            /// <inheritdoc />
            public override void OperationStarted()
            {
                owner.OperationStarted();
            }

            /// <inheritdoc />
            public override void OperationCompleted()
            {
                owner.OperationCompleted();
            }

            /// <inheritdoc />
            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }
    }

    /// <summary>
    /// How long the host waits for the app to settle after starting it and after each command.
    /// </summary>
    internal sealed class IdleSettings
    {
        /// <summary>
        /// No ordinary UI work for this long means idle (default 300 ms).
        /// </summary>
        public TimeSpan Quiet { get; set; } = TimeSpan.FromMilliseconds(300);

        /// <summary>
        /// While async void methods begun on the UI thread since the app was last idle are still
        /// running (a command handler waiting for the server, a retry delay) and the user is not
        /// being asked anything, no UI work for this long is needed (default 1 s).
        /// </summary>
        public TimeSpan BusyQuiet { get; set; } = TimeSpan.FromSeconds(1);

        /// <summary>
        /// The host stops waiting after this long in any case (default 60 s).
        /// </summary>
        public TimeSpan MaxWait { get; set; } = TimeSpan.FromSeconds(60);
    }
}
