/*
 * Tests the machinery shared by the facades: FacadeActionManager's per-facade task bookkeeping
 * with its Waiting signal, and FacadeBase's task handling, seen through SettingsFacade and a small
 * subclass. A GetUsers stub signals _started and then blocks until _release is set, which lets
 * tests inspect a facade while its work is in flight. The exclusive scheduler lets them check
 * where completion events are raised. The tests show that tasks started under the same id are
 * shared, that faults are reported twice, that cancelled work returns without an event, and that a
 * discarding start silences the task it replaces.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Brimerel.MIP.Platform.Domain;
using NSubstitute;
using Xunit;

namespace Brimerel.MIP.Platform.Facade.Tests
{
    public class MachineryTests
    {
        private readonly FacadeActionManager _manager = new FacadeActionManager();
        private readonly IFacade _first = Substitute.For<IFacade>();
        private readonly IFacade _second = Substitute.For<IFacade>();
        /// <summary>
        /// Never started; these tasks serve only as handles for the manager to hold.
        /// </summary>
        private readonly Task _one = new Task(() => { });
        private readonly Task _two = new Task(() => { });
        /// <summary>
        /// Counts the Waiting signals the manager raises.
        /// </summary>
        private int _waits;

        private readonly ISettingsService _settings = Substitute.For<ISettingsService>();
        /// <summary>
        /// An exclusive scheduler runs the tasks queued on it one at a time, and a handler can
        /// recognise it through TaskScheduler.Current.
        /// </summary>
        private readonly TaskScheduler _scheduler = new ConcurrentExclusiveSchedulerPair().ExclusiveScheduler;
        private readonly TaskCompletionSource _started = new TaskCompletionSource();
        private readonly TaskCompletionSource _release = new TaskCompletionSource();
        private readonly List<User> _users = new List<User>();
        private readonly SettingsFacade _facade;

        public MachineryTests()
        {
            _manager.Waiting += (sender, e) => _waits++;
            _settings.GetUsers().Returns(_ =>
            {
                _started.TrySetResult();
                // Blocks the service call until a test releases it; Wait.Timeout bounds the wait
                // so that a failing test cannot hang.
                _release.Task.Wait(Wait.Timeout);
                return _users;
            });
            _facade = new SettingsFacade(_settings, Substitute.For<IAuditTrailService>(), Substitute.For<IInstrumentService>(), _scheduler, _manager);
        }

        [Fact]
        public void ActionManager_TracksTasksPerFacadeAndSignalsWhenTheLastEnds()
        {
            _manager.AddTask(_first, _one);
            _manager.AddTask(_second, _two);

            Assert.Equal(2, _manager.ActiveTasks);
            Assert.False(_manager.IsWaiting);
            Assert.Same(_one, Assert.Single(_manager.GetTasks(_first)));
            _manager.RemoveTask(_first, _one);
            // Once a facade's last task is removed, GetTasks gives null rather than an empty list.
            Assert.Null(_manager.GetTasks(_first));
            Assert.Equal(0, _waits);
            _manager.RemoveTask(_second, _two);
            // Waiting fires only when the total reaches zero: removing _one left _two active, so
            // the count rises only now.
            Assert.Equal(1, _waits);
            Assert.True(_manager.IsWaiting);

            // The get-session-ready flag is false until SetGetSessionReady is called.
            Assert.False(_manager.IsGetSessionReady());
            _manager.SetGetSessionReady();
            Assert.True(_manager.IsGetSessionReady());
        }

        [Fact]
        public void ActionManager_RemovingAnUnheldTaskWhenIdleSignalsAgain_RemoveFacadeSignalsNothing()
        {
            _manager.AddTask(_first, _one);
            _manager.RemoveTask(_first, _one);
            // Removing a task that is no longer held, while idle, fires Waiting again, which gives
            // two signals from a single add.
            _manager.RemoveTask(_first, _one);
            Assert.Equal(2, _waits);

            _manager.AddTask(_second, _two);
            // RemoveFacade drops the facade's tasks without firing Waiting and leaves IsWaiting
            // false.
            _manager.RemoveFacade(_second);
            Assert.Equal(0, _manager.ActiveTasks);
            Assert.Equal(2, _waits);
            Assert.False(_manager.IsWaiting);
        }

        [Fact]
        public async Task Operation_ReportsThroughTaskAndEventOnTheScheduler_RepeatWhileRunningSharesTheTask()
        {
            TaskScheduler raisedOn = null;
            var raised = Wait.For<GenericEvent<IEnumerable<User>>>(h => _facade.GetUsersEvent += (sender, e) =>
            {
                raisedOn = TaskScheduler.Current;
                h(sender, e);
            });

            var task = _facade.GetUsers();
            await _started.Task.WaitAsync(Wait.Timeout);
            // A second GetUsers while the first is running returns the very same task instead of
            // starting another.
            Assert.Same(task, _facade.GetUsers());
            Assert.True(_facade.IsWorking);
            // The running operation is identified by the hash of its name; string hashes can
            // differ between processes, but within one test run the values match.
            Assert.True(_facade.IsExecuting("GetUsers".GetHashCode()));
            Assert.Same(task, Assert.Single(_manager.GetTasks(_facade)));

            _release.SetResult();
            Assert.Same(_users, await task);
            Assert.Same(_users, (await raised).Result);
            // The completion event was raised on the facade's scheduler, not on the thread that
            // ran the service call.
            Assert.Same(_scheduler, raisedOn);
            // After completion the task leaves the manager, and the facade is idle again.
            Assert.Equal(0, _manager.ActiveTasks);
            Assert.False(_facade.IsWorking);
        }

        [Fact]
        public async Task ServiceFault_RaisesExceptionCaughtAndTheEventWithADefaultResult()
        {
            _settings.GetPrivileges().Returns(_ => throw new InvalidOperationException("no privileges"));
            var caught = Wait.For<ExceptionEvent>(h => _facade.ExceptionCaught += h);
            var raised = Wait.For<GenericEvent<IEnumerable<Privilege>>>(h => _facade.GetPrivilegesEvent += h);

            // The task faults with the service's own exception, not a wrapper.
            await Assert.ThrowsAsync<InvalidOperationException>(() => _facade.GetPrivileges());
            var exception = await caught;
            Assert.Equal("no privileges", exception.ErrorMessage);
            // Both ExceptionCaught and the operation's event report the fault; the event carries a
            // default Result and the same ExceptionEvent.
            Assert.Null((await raised).Result);
            Assert.Same(exception, (await raised).Exception);
        }

        [Fact]
        public async Task CancelTasks_RunningWorkEndsWithoutACompletionEvent()
        {
            var raised = false;
            _facade.GetUsersEvent += (sender, e) => raised = true;

            var task = _facade.GetUsers();
            await _started.Task.WaitAsync(Wait.Timeout);
            // Cancelling while the service call is blocked does not abort the call: the task still
            // yields the users, and only the event is suppressed.
            _facade.CancelTasks();
            _release.SetResult();

            Assert.Same(_users, await task);
            // The delay gives a late event time to arrive before the test asserts that it never
            // came.
            await Task.Delay(200);
            Assert.False(raised);
        }

        [Fact]
        public async Task DiscardExisting_OnlyTheNewTaskReports()
        {
            var facade = new Replacing(_scheduler);
            var raised = Wait.For<GenericEvent<int>>(h => facade.Done += h);

            // The old task blocks until released. The new one, started with discarding on, reads
            // old.Result and so finishes after it with 1 + 1 = 2.
            var old = facade.Run(() => { _release.Task.Wait(Wait.Timeout); return 1; });
            _ = facade.Run(() => old.Result + 1);
            _release.SetResult();

            // Seeing 2 as the event's result shows that the replaced task's completion, whose
            // value would have been 1, was never reported.
            Assert.Equal(2, (await raised).Result);
        }

        [Fact]
        public async Task SettingIsActive_RaisesIsActiveChanged()
        {
            var changed = Wait.For<bool>(h => _facade.IsActiveChanged += h);

            // IsActiveChanged carries the new value, which here is false.
            _facade.IsActive = false;

            Assert.False(await changed);
        }

        private class Replacing : FacadeBase
        {
            public Replacing(TaskScheduler scheduler) : base(new FacadeActionManager(), scheduler) { }

            public event EventHandler<GenericEvent<int>> Done;

            /// <summary>
            /// The first argument is the operation's id, and the trailing true asks for any
            /// existing task under that id to be discarded.
            /// </summary>
            public Task<int> Run(Func<int> func) => CreateAndStartTask(0, func, Done, true);
        }
    }
}
