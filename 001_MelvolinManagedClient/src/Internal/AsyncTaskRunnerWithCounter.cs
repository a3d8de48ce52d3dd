/*
 * Runs queued actions one at a time, in the order they were queued, on a background thread that
 * the constructor starts. Callers add work through ProcessAsync, which wakes the thread through an
 * auto-reset event. The loop drains the queue under a shared lock and runs each action outside
 * that lock. If an action throws QueueOverflowException, the exception is stored and rethrown by
 * every later ProcessAsync call; any other exception is only logged. ProcessAsync also warns, at
 * most every five seconds, while more than 30 actions wait, and throws once more than 1000 wait.
 * Each instance registers itself in a static list and is removed from it by
 * StopAndWaitForAllFinished.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Melvolin.ManagedClient.Internal
{
    internal class AsyncTaskRunnerWithCounter
    {
        /// <summary>
        /// Static registry of live runners, guarded by locking the list itself, as both the
        /// constructor and StopAndWaitForAllFinished do.
        /// </summary>
        internal static readonly List<AsyncTaskRunnerWithCounter> RunningAsyncThreads = new List<AsyncTaskRunnerWithCounter>();

        private readonly IAnyLog _log;
        private readonly string _usedBy;

        private readonly object _lock = new object();
        private readonly Queue<Action> _queue = new Queue<Action>();

        /// <summary>
        /// Auto-reset, so several Sets before one wait collapse into a single wake-up; this is why
        /// the loop keeps draining until the queue is empty instead of taking one action per
        /// signal.
        /// </summary>
        private readonly AutoResetEvent _checkQueue = new AutoResetEvent(false);
        private readonly Thread _processThread;
        private readonly ManualResetEvent _stopProcessing = new ManualResetEvent(false);

        /// <summary>
        /// Written by the process thread under _lock and never cleared, so once set, every later
        /// ProcessAsync call throws it.
        /// </summary>
        private Exception _asyncExceptionToRethrow;

        /// <summary>
        /// MinValue means no high-queue warning is active; otherwise it holds the time of the last
        /// warning, which limits warnings to one every five seconds.
        /// </summary>
        private DateTime _lastTimeQueueSizeCheckReported = DateTime.MinValue;
        private int _maxQueueSizeSinceLastQueueReportStart;

        /// <summary>
        /// HubConnection also uses this value as the limit for its receive queue.
        /// </summary>
        internal const int QueueSizeOverflowThreshold = 1000;


        public AsyncTaskRunnerWithCounter(IAnyLog log, string usedBy)
        {
            _log = log;
            _usedBy = usedBy;

            _processThread = new Thread(ProcessLoop)
            {
                Name = "Async runner of " + usedBy,
                IsBackground = true,
                Priority = ThreadPriority.AboveNormal
            };
            _processThread.Start();

            lock (RunningAsyncThreads)
            {
                RunningAsyncThreads.Add(this);
            }
        }

        public override string ToString()
        {
            return "AsyncTaskRnr " + _usedBy;
        }


        /// <summary>
        /// Counts only waiting actions; the one currently running has already been dequeued and is
        /// not included.
        /// </summary>
        public int TasksRunning
        {
            get
            {
                lock (_lock)
                {
                    return _queue.Count;
                }
            }
        }


        private void ProcessLoop()
        {
            while (!_stopProcessing.WaitOne(0))
            {
                // Waits with no timeout; Stop sets this event too, so the thread wakes and sees
                // the stop flag.
                _checkQueue.WaitOne();

                // The stop flag is checked before each action, so Stop abandons the actions still
                // queued, whereas the stop action that StopAndWaitForAllFinished queues takes
                // effect only after everything ahead of it.
                while (!_stopProcessing.WaitOne(0))
                {
                    Action processCode = null;
                    lock (_lock)
                    {
                        if (_queue.Count == 0)
                        {
                            break;
                        }

                        processCode = _queue.Dequeue();
                    }

                    try
                    {
                        // Runs outside the lock, so ProcessAsync callers on other threads are not
                        // blocked while an action runs.
                        processCode?.Invoke();
                    }
                    catch (QueueOverflowException ex)
                    {
                        lock (_lock)
                        {
                            _asyncExceptionToRethrow = ex;
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.FatalFormat("exception from async action: {0}", ex);
                    }
                }
            }
        }

        /// <summary>
        /// stop waiting for all messages to be processed - used for cleanup in melvolin client
        /// </summary>
        public void Stop()
        {
            // The flag is set before the wake-up, so the woken thread exits after its current
            // action without running the rest.
            _stopProcessing.Set();
            _checkQueue.Set();
        }

        /// <summary>
        /// wait for all messages to be processed - used for cleanup in melvolin client
        /// </summary>
        public bool StopAndWaitForAllFinished()
        {
            // Unregisters first, so the static list drops this runner whether or not the join
            // below succeeds.
            lock (RunningAsyncThreads)
            {
                if (RunningAsyncThreads.Contains(this))
                {
                    RunningAsyncThreads.Remove(this);
                }
            }

            // The stop is queued behind the actions already waiting, so they all run first; the
            // join waits at most one second for them.
            lock (_lock)
            {
                _queue.Enqueue(() => _stopProcessing.Set());
            }

            _checkQueue.Set();

            // If the thread has already ended, this returns true without joining; otherwise, after
            // one second the actions the thread has not yet reached remain queued and are reported
            // by TasksRunning.
            if (_processThread.IsAlive && !_processThread.Join(TimeSpan.FromSeconds(1)))
            {
                _log.FatalFormat("failed to wait for all async tasks processed, having {0} tasks left", TasksRunning);
                return false;
            }

            _log.DebugFormat("successfully stopped {0}", this);
            return true;
        }

        public void ProcessAsync(Action processCode)
        {
            lock (_lock)
            {
                // Passes on a failure that an action hit on the process thread to the caller who
                // is queueing new work.
                if (_asyncExceptionToRethrow != null)
                {
                    _log.FatalFormat($"forwarding exception from read thread to ProcessAsync in {this}: {_asyncExceptionToRethrow}");
                    throw _asyncExceptionToRethrow;
                }

                // The count is checked before enqueueing. Example: at 1000 waiting the action is
                // still queued, making 1001, and the next call throws; at 31 the warning path
                // runs.
                if (_queue.Count > 30)
                {
                    if (_queue.Count > QueueSizeOverflowThreshold)
                    {
                        _log.FatalFormat("Sanity queue size check failed for {0} - closing client", this);
                        throw new QueueOverflowException($"Maximum queue size exceeded for {this}");
                    }

                    _maxQueueSizeSinceLastQueueReportStart = Math.Max(_maxQueueSizeSinceLastQueueReportStart, _queue.Count);
                    // Because the start value is MinValue, the first time the queue passes 30 a
                    // warning is logged at once; later warnings wait five seconds.
                    if (_lastTimeQueueSizeCheckReported + TimeSpan.FromSeconds(5) < DateTime.UtcNow)
                    {
                        _log.WarnFormat("MelvolinClient queue count of {0} unexpected high: {1}", this, _queue.Count);
                        _lastTimeQueueSizeCheckReported = DateTime.UtcNow;
                    }
                }
                else if (_lastTimeQueueSizeCheckReported != DateTime.MinValue)
                {
                    // Back at 30 or fewer after a warning: logs the peak reached and resets the
                    // report state, so the next crossing warns immediately.
                    _log.WarnFormat("MelvolinClient queue count of {0} dropped below threshold, currently {1}, max {2}", this, _queue.Count,
                        _maxQueueSizeSinceLastQueueReportStart);
                    _lastTimeQueueSizeCheckReported = DateTime.MinValue;
                    _maxQueueSizeSinceLastQueueReportStart = 0;
                }

                // A null action is queued as well; the loop's ?.Invoke skips it.
                _queue.Enqueue(processCode);
            }

            // Signaled after the lock is released; one wake-up lets the thread run this action and
            // any others queued before it.
            _checkQueue.Set();
        }
    }
}
