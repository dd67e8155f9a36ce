/*
 * Runs facade work as background tasks keyed by an integer hash, so a request whose key is still
 * running gets the same task instead of a new one. CreateAndStartTask records each task in
 * OngoingOperations and with the action manager, then starts it on the default scheduler and
 * attaches HandleContinue on the supplied Scheduler. HandleContinue removes the entry and raises
 * the caller's result event with either the result or an ExceptionEvent. CancelTasks and IsActive
 * control what happens afterward: cancellation suppresses result events, and setting IsActive to
 * true drains the Continues queue.
 */
namespace Brimerel.MIP.Platform.Facade
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    using Brimerel.MIP.Platform.Domain;

    public abstract class FacadeBase : IFacade
    {
        /// <summary>
        /// Set by the base Dispose(bool) so that a second call returns early.
        /// </summary>
        protected bool _disposed;

        private bool _isActive = true;

        public event EventHandler<ExceptionEvent> ExceptionCaught = delegate { };

        public event EventHandler<bool> IsActiveChanged = delegate { };

        public FacadeBase(IFacadeActionManager manager, TaskScheduler taskScheduler)
        {
            this.ActionManager = manager;
            this.Scheduler = taskScheduler;
            this.Continues = new ConcurrentQueue<Action>();
            this.TokenSource = new CancellationTokenSource();
            this.OngoingOperations = new ConcurrentDictionary<int, Task>();
        }

        ~FacadeBase()
        {
            this.Dispose(false);
        }

        public bool IsActive
        {
            get
            {
                return this._isActive;
            }

            set
            {
                this._isActive = value;
                // Setting true, even when it already was true, drains Continues synchronously on
                // the setter's thread before IsActiveChanged is raised.
                if (this._isActive)
                {
                    this.EmptyQueue();
                }

                this.IsActiveChanged(this, this._isActive);
            }
        }

        public bool IsWorking
        {
            get
            {
                if (this.OngoingOperations.Count > 0)
                {
                    return true;
                }

                return false;
            }
        }

        protected TaskScheduler Scheduler { get; set; }

        protected CancellationTokenSource TokenSource { get; set; }

        protected ConcurrentDictionary<int, Task> OngoingOperations { get; set; }

        protected ConcurrentQueue<Action> Continues { get; set; }

        protected IFacadeActionManager ActionManager { get; set; }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void CancelTasks()
        {
            this.TokenSource.Cancel();
        }

        public bool IsExecuting(int taskHash)
        {
            return this.OngoingOperations.ContainsKey(taskHash);
        }

        protected bool RequireUpdate()
        {
            // Returns false once CancelTasks has run or while IsActive is false.
            if (this.TokenSource.IsCancellationRequested || !this.IsActive)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The task is registered before it starts, so the continuation, which may run as soon as
        /// the task ends, finds the entry to remove. The body runs on TaskScheduler.Default; only
        /// the continuation uses Scheduler.
        /// </summary>
        protected void StartTask(int taskHash, Task task)
        {
            this.OngoingOperations.TryAdd(taskHash, task);
            this.ActionManager.AddTask(this, task);
            task.Start(TaskScheduler.Default);
        }

        /// <summary>
        /// Under the lock, an existing entry for taskHash is returned as is, so duplicate requests
        /// share one task and one result event. With discardExisting, the old entry is dropped
        /// first; its continuation then finds nothing to remove and stays silent. The eventHandler
        /// is the delegate value at call time, so subscribers added later are not told about this
        /// task. If the stored task isn't a Task&lt;T&gt;, the as cast yields null.
        /// </summary>
        protected Task<T> CreateAndStartTask<T>(int taskHash, Func<T> func, EventHandler<GenericEvent<T>> eventHandler = null, bool discardExisting = false)
        {
            Task runningTask;
            lock (this.OngoingOperations)
            {
                if (discardExisting)
                {
                    this.DiscardTask(taskHash);
                }

                if (!this.OngoingOperations.TryGetValue(taskHash, out runningTask))
                {
                    Task<T> newTask = new Task<T>(() => func(), this.TokenSource.Token);
                    newTask.ContinueWith(t => this.HandleContinue(taskHash, t, eventHandler), this.Scheduler);
                    this.StartTask(taskHash, newTask);
                    runningTask = newTask;
                }
            }

            return runningTask as Task<T>;
        }

        protected void HandleContinue<T>(int taskHash, Task<T> t, EventHandler<GenericEvent<T>> eventHandler)
        {
            // If DiscardTask already removed the entry, or a newer task took its place, the task
            // was dropped and its result is thrown away without raising any event.
            if (!this.OngoingOperations.TryRemove(new KeyValuePair<int, Task>(taskHash, t)))
            {
                return;
            }

            this.ActionManager.RemoveTask(this, t);

            // After CancelTasks, finished tasks raise neither a result event nor ExceptionCaught.
            if (this.TokenSource.IsCancellationRequested)
            {
                return;
            }

            if (t.Status == TaskStatus.Faulted)
            {
                // A fault raises ExceptionCaught first, then the result event with Result left at
                // default(T).
                ExceptionEvent exceptionEvent = this.HandleException(t);
                if (eventHandler != null)
                {
                    eventHandler(this, new GenericEvent<T> { Result = default(T), Exception = exceptionEvent });
                }
            }
            else
            {
                if (eventHandler != null)
                {
                    eventHandler(this, new GenericEvent<T> { Result = t.Result, Exception = null });
                }
            }
        }

        protected void DiscardTask(int taskHash)
        {
            // Takes the same lock as CreateAndStartTask so that a discard and a lookup for one key
            // cannot interleave; the lock is re-entrant when this is called from there.
            lock (this.OngoingOperations)
            {
                Task runningTask;
                this.OngoingOperations.TryRemove(taskHash, out runningTask);

                this.ActionManager.RemoveTask(this, runningTask);
            }
        }

        protected ExceptionEvent HandleException(Task t)
        {
            // ErrorMessage comes from the innermost exception, while Exception keeps the full
            // AggregateException.
            Exception baseEx = t.Exception.GetBaseException();

            var ex = new ExceptionEvent
                  {
                      ErrorMessage = baseEx.Message,
                      Exception = t.Exception,
                  };

            this.HandleEvent(this, ex, this.ExceptionCaught);

           return ex;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (this._disposed)
            {
                return;
            }

            this._disposed = true;
        }

        protected void EmptyQueue()
        {
            Action cont = null;
            // Each queued action runs on the caller's thread; an action that throws stops the loop
            // and leaves the rest queued.
            while (this.Continues.TryDequeue(out cont))
            {
                cont();
            }
        }

        protected void HandleEvent<T>(object sender, T e, EventHandler<T> eventHandler)
        {
            if (eventHandler != null)
            {
                eventHandler(sender, e);
            }
        }
    }
}
