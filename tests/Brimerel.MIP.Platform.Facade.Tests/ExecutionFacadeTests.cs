/*
 * Tests ExecutionFacade against NSubstitute doubles of the execution and instrument services and
 * of an engine. The core is engine handling: SetEngine fetches a serial's engine from the
 * instrument service and hands it to the execution service, while ReleaseEngine polls the engine
 * until it stops executing, detaches it, and only then releases it. The remaining tests check that
 * session and control calls pass straight to the execution service, that results also arrive
 * through completion events, that every service event is re-raised under its facade name, and that
 * Dispose cuts all of this off.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Brimerel.MIP.Platform.Domain;
using NSubstitute;
using Xunit;

namespace Brimerel.MIP.Platform.Facade.Tests
{
    public class ExecutionFacadeTests
    {
        /// <summary>
        /// The double also implements IDisposable, so the facade's Dispose can dispose it and the
        /// test can count that call.
        /// </summary>
        private readonly IExecutionService _service = Substitute.For<IExecutionService, IDisposable>();
        private readonly IInstrumentService _instruments = Substitute.For<IInstrumentService>();
        private readonly IExecutionEngine _engine = Substitute.For<IExecutionEngine>();
        private readonly ExecutionFacade _facade;

        public ExecutionFacadeTests()
        {
            // Built with a plain FacadeActionManager and the default scheduler, so the facade's
            // tasks run on the thread pool.
            _facade = new ExecutionFacade(_instruments, _service, new FacadeActionManager(), TaskScheduler.Default);
            // Stubbed after construction, which works because the facade asks for the serial only
            // when an engine call runs; this is what makes "S1" the serial used below.
            _service.SerialNumber().Returns("S1");
        }

        [Fact]
        public async Task SetEngine_HandsTheSerialsEngineToTheService()
        {
            // create is true here, because attaching may make a new engine; release passes false
            // instead.
            _instruments.GetExistingEngine("S1", true).Returns(_engine);
            _instruments.HasEngine("S1").Returns(true);

            Assert.True(await _facade.SetEngine("S1"));
            _service.Received(1).SetEngine(_engine);
            Assert.True(_facade.HasEngine());
        }

        [Fact]
        public async Task SetEngine_UnknownSerialOrNoInstrumentService_FaultsTheTask()
        {
            // Two cases fault the task: a null engine for the serial, and a facade built without
            // an instrument service.
            _instruments.GetExistingEngine("X", true).Returns((IExecutionEngine)null);
            var noInstruments = new ExecutionFacade(_service, new FacadeActionManager(), TaskScheduler.Default);

            // ThrowsAsync<Exception> matches the exact type, so the fault must be a plain
            // Exception and not a subclass.
            await Assert.ThrowsAsync<Exception>(() => _facade.SetEngine("X"));
            await Assert.ThrowsAsync<Exception>(() => noInstruments.SetEngine("S1"));
            // Neither failure reaches the execution service.
            _service.DidNotReceiveWithAnyArgs().SetEngine(default);
        }

        [Fact]
        public async Task ReleaseEngine_WaitsWhileTheEngineExecutesThenDetachesAndReleases()
        {
            _instruments.HasEngine("S1").Returns(true);
            _instruments.GetExistingEngine("S1", false).Returns(_engine);
            _instruments.ReleaseEngine("S1").Returns(true);
            // Executing answers true, true, false, so the facade must check three times before it
            // stops waiting.
            _engine.Executing().Returns(true, true, false);

            Assert.True(await _facade.ReleaseEngine());
            // Order matters: detaching comes after the last Executing check and before the
            // instrument service's release.
            Received.InOrder(() =>
            {
                _engine.Executing();
                _engine.Executing();
                _engine.Executing();
                _service.SetEngine(null);
                _instruments.ReleaseEngine("S1");
            });
        }

        [Fact]
        public async Task ReleaseEngine_NoEngineRegistered_StillDetachesAndSucceeds()
        {
            // With no engine for the serial, the facade still detaches and reports success, but it
            // skips the release.
            _instruments.HasEngine("S1").Returns(false);

            Assert.True(await _facade.ReleaseEngine());
            _service.Received(1).SetEngine(null);
            _instruments.DidNotReceiveWithAnyArgs().ReleaseEngine(default);
        }

        [Fact]
        public async Task RunPreExecutionChecks_ReturnsTheListTheServiceFills()
        {
            var info = new List<PreExecutionInformation> { new PreExecutionInformation() };
            IList<PreExecutionInformation> any = null;
            // c[2] assigns the third argument, which is the ref one, in the way a service that
            // replaces the caller's list would.
            _service.WhenForAnyArgs(s => s.RunPreExecutionChecks(default, default, ref any)).Do(c => c[2] = info);
            // The list comes back twice: as the task's value and as the Result of
            // PreExecutionCheckEvent.
            var raised = Wait.For<GenericEvent<IList<PreExecutionInformation>>>(h => _facade.PreExecutionCheckEvent += h);

            Assert.Same(info, await _facade.RunPreExecutionChecks(new Session(), Substitute.For<IProtocolRules>()));
            Assert.Same(info, (await raised).Result);
        }

        [Fact]
        public async Task RunSession_PreparesWithTheStepsOrderAndExecutes()
        {
            var session = new Session { Id = Guid.NewGuid() };
            var order = new List<Guid> { Guid.NewGuid() };
            _service.ExecuteSessionPrepare(session, order).Returns(Task.FromResult(true));
            _service.ExecuteSession(session).Returns(true);
            _service.IsEngineExecuting().Returns(true);

            // ExecuteSessionPrepare is awaited, while ExecuteSession and IsEngineExecuting answer
            // synchronously.
            Assert.True(await _facade.ExecuteSessionPrepare(session, order));
            Assert.True(_facade.ExecuteSession(session));
            Assert.True(_facade.IsEngineExecuting());
        }

        [Fact]
        public async Task ControlRunningSession_PassesEachCommandToTheService()
        {
            var package = Substitute.For<IUserActionPackage>();
            var stepId = Guid.NewGuid();
            _service.GetCurrentStepId().Returns(stepId);
            _service.HasPause().Returns(true);
            var handled = Wait.For<GenericEvent<bool>>(h => _facade.HandlerUserActionEvent += h);
            var aborted = Wait.For<GenericEvent<bool>>(h => _facade.AbortEvent += h);

            // HandlerUserAction and Abort return true and also raise their events, while Pause
            // only completes. Abort(default) passes the zero AbortType value, and HasPause is
            // synchronous.
            Assert.True(await _facade.HandlerUserAction(package));
            Assert.True(await _facade.Abort(default));
            await _facade.Pause(true);
            Assert.Equal(stepId, await _facade.GetCurrentStepId());
            Assert.True(_facade.HasPause());
            Assert.True((await handled).Result);
            Assert.True((await aborted).Result);
            _service.Received(1).HandleUserAction(package);
            _service.Received(1).Abort(default);
            _service.Received(1).Pause(true);
        }

        [Fact]
        public void ServiceEvents_ReachTheFacadesEventOfThatPurpose()
        {
            var seen = new List<string>();
            // Log builds a handler that records only a name, so the list shows which facade event
            // each service event reached and in what order.
            EventHandler<T> Log<T>(string name) => (sender, e) => seen.Add(name);
            _facade.ExecutionError += Log<ExecutionErrorEventArgs>("ExecutionError");
            _facade.NewResponse += Log<ResponseEventArgs>("NewResponse");
            _facade.SessionExecuted += Log<SessionExecutedEventArgs>("SessionExecuted");
            _facade.UserActionRequired += Log<UserActionEventArgs>("UserActionRequired");
            _facade.CommunicationError += Log<CommunicationMessageEventArgs>("CommunicationError");
            _facade.SessionAborted += Log<SessionAbortedEventArgs>("SessionAborted");
            _facade.StepStarted += Log<StepStartedEventArgs>("StepStarted");
            _facade.StepEnded += Log<StepEndedEventArgs>("StepEnded");
            _facade.CurrentLoopIteration += Log<StepIterationChangedEventArgs>("CurrentLoopIteration");
            _facade.QuitFromInstrument += Log<SessionAbortedEventArgs>("QuitFromInstrument");
            _facade.AllDataSaved += (sender, e) => seen.Add("AllDataSaved");

            _service.ExecutionError += Raise.EventWith(new ExecutionErrorEventArgs());
            _service.NewResponse += Raise.EventWith(new ResponseEventArgs());
            _service.SessionExecuted += Raise.EventWith(new SessionExecutedEventArgs());
            // The service's UserAction surfaces on the facade as UserActionRequired, the only
            // event whose name changes.
            _service.UserAction += Raise.EventWith(new UserActionEventArgs());
            _service.CommunicationError += Raise.EventWith(new CommunicationMessageEventArgs());
            _service.SessionAborted += Raise.EventWith(new SessionAbortedEventArgs());
            _service.StepStarted += Raise.EventWith(new StepStartedEventArgs());
            _service.StepEnded += Raise.EventWith(new StepEndedEventArgs());
            _service.CurrentLoopIteration += Raise.EventWith(new StepIterationChangedEventArgs());
            _service.QuitFromInstrument += Raise.EventWith(new SessionAbortedEventArgs());
            _service.AllDataSaved += Raise.EventWith(new EventArgs());

            Assert.Equal(new[]
            {
                "ExecutionError", "NewResponse", "SessionExecuted", "UserActionRequired", "CommunicationError", "SessionAborted",
                "StepStarted", "StepEnded", "CurrentLoopIteration", "QuitFromInstrument", "AllDataSaved",
            }, seen);
            // The observable streams are passed through as the same objects, not wrapped.
            Assert.Same(_service.Responses, _facade.Responses);
            Assert.Same(_service.RunLogDatas, _facade.RunLogDatas);
        }

        [Fact]
        public void Dispose_DetachesFromTheServiceAndDisposesItOnce()
        {
            var raised = false;
            _facade.StepStarted += (sender, e) => raised = true;

            // A second Dispose must be harmless, and the service is disposed just once.
            _facade.Dispose();
            _facade.Dispose();
            // Raised after Dispose, this event must not reach the facade's subscriber.
            _service.StepStarted += Raise.EventWith(new StepStartedEventArgs());

            Assert.False(raised);
            // Dispose also drops the stream references, so they read as null afterwards.
            Assert.Null(_facade.Responses);
            Assert.Null(_facade.RunLogDatas);
            ((IDisposable)_service).Received(1).Dispose();
        }
    }
}
