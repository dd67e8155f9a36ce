/*
 * Keeps a list of running tasks for each facade under a lock on the dictionary and turns the total
 * count into a waiting flag: adding a task clears the flag, and removing the last one sets it and
 * raises Waiting. It also holds a one-way flag for GetSessions readiness.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Brimerel.MIP.Platform.Common;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.Facade
{
    /////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Manager for facade 
    /// Complete order logic
    /// If the facackde certian event should only have one task to run
    /// e.g GetSessions only permit one time run
    /// </summary>
    /////////////////////////////////////////////////////////////////////////////
    public class FacadeActionManager : IFacadeActionManager
    {
        // Built in parameter
        private Dictionary<IFacade, List<Task>> _runningTasks;
        /// <summary>
        /// Starts false and is only ever set to true by SetGetSessionReady; nothing here resets it.
        /// </summary>
        private bool _getSessionsReady = false;
        /// <summary>
        /// Starts true without raising Waiting, since the field is set directly rather than through
        /// IsWaiting.
        /// </summary>
        private bool _isWaiting = true;

        public event EventHandler Waiting;

        // Construct
        public FacadeActionManager()
        {
            _runningTasks = new Dictionary<IFacade, List<Task>>();
            // Fixed at construction from the logical processor count; nothing in this class
            // compares it with ActiveTasks.
            AcceptedTasks = ComputerInfo.LogicalProcessors();
        }

        public int ActiveTasks
        {
            get
            {
                // Monitor locks are re-entrant, so RemoveTask can read this property while already
                // holding the same lock.
                lock (_runningTasks)
                {
                    // count the tasks of all facades
                    return _runningTasks.SelectMany(x => x.Value).Count();
                }
            }
        }

        public int AcceptedTasks { get; private set; }

        public bool IsWaiting
        {
            get { return _isWaiting; }
            set
            {
                _isWaiting = value;
                // Waiting is raised on every assignment of true, even when the flag was already
                // true, and with null event args; from AddTask or RemoveTask it runs inside the
                // dictionary lock.
                if (_isWaiting)
                    Waiting?.Invoke(this, null);
            }
        }

        public void AddTask(IFacade sender, Task task)
        {
            lock (_runningTasks)
            {
                if (!_runningTasks.ContainsKey(sender))
                {
                    _runningTasks.Add(sender, new List<Task> {task});
                }
                else
                {
                    _runningTasks[sender].Add(task);
                }

                IsWaiting = false;
            }
        }

        public void RemoveTask(IFacade sender, Task task)
        {
            lock (_runningTasks)
            {
                if (_runningTasks.ContainsKey(sender))
                {
                    if (_runningTasks[sender].Contains(task))
                    {
                        _runningTasks[sender].Remove(task);
                        if (_runningTasks[sender].Count == 0)
                        {
                            // A facade whose list empties is removed, so a key present means at
                            // least one tracked task.
                            _runningTasks.Remove(sender);
                        }
                    }
                }
                // Checked even when the task was not found, so removing an unknown task while
                // nothing is running still raises Waiting.
                if (ActiveTasks == 0)
                    IsWaiting = true;
            }
        }

        public void RemoveFacade(IFacade facade)
        {
            lock (_runningTasks)
            {
                if(_runningTasks.ContainsKey(facade))
                {
                    // Drops all of the facade's tasks at once without updating IsWaiting.
                    _runningTasks.Remove(facade);
                }
            }
        }

        public IList<Task> GetTasks(IFacade sender)
        {
            lock (_runningTasks)
            {
                List<Task> tasks;
                _runningTasks.TryGetValue(sender, out tasks);
                // Returns the stored list itself, not a copy, or null when the facade has no
                // tasks; the caller then reads it outside the lock.
                return tasks;
            }
        }

        public void SetGetSessionReady()
        {
            _getSessionsReady = true;
        }

        public bool IsGetSessionReady()
        {
            return _getSessionsReady;
        }
    }
}
