/*
 * Wraps an execution service and an optional instrument service behind task-returning calls: most
 * operations build an integer task id from the operation name's hash plus an argument's hash, then
 * pass a delegate, and sometimes a completion event, to the base class's CreateAndStartTask.
 * Attaching and releasing an engine goes through the instrument service, which finds the engine by
 * serial, and then sets it on the execution service. The constructor subscribes to every
 * execution-service event, re-raises each one as the facade's own event and exposes the service's
 * response and run-log streams. Dispose undoes those subscriptions and disposes the service.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Brimerel.MIP.Platform.Common;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.Facade
{
    /////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Class for invoke and return each service operation for Execution
    /// The manager will keep them into queue to make sure some of them will run
    /// in a specified order
    /// If some complex request that needs to coordinate with each other 
    /// Use Task directly 
    /// </summary>
    /////////////////////////////////////////////////////////////////////////////
    public class ExecutionFacade : FacadeBase, IExecutionFacade
    {
        // The service
        private IExecutionService _executionService;
        // instrument service
        private IInstrumentService _instrumentService;

        // Built in data
        public IObservable<IResponse> Responses { get; private set; }
        /// <summary>
        /// Copied from the execution service in InitializeService and set to null in
        /// DisposeService, so they are only meaningful between construction and dispose.
        /// </summary>
        public IObservable<ExecutionLog> RunLogDatas { get; private set; }

        ///////////////////////////////////////////////////////////////////////////
        // Constructor
        ///////////////////////////////////////////////////////////////////////////
        public ExecutionFacade(IInstrumentService instrumentService, IExecutionService execSession, IFacadeActionManager manager, TaskScheduler scheduler)
            :this(execSession, manager, scheduler)
        {
            // Assigned after the chained constructor has already subscribed to the execution
            // service; only this constructor supplies it, and SetEngineToService and RemoveEngine
            // throw when it is null.
            _instrumentService = instrumentService;
        }

        public ExecutionFacade(IExecutionService execSession, IFacadeActionManager manager, TaskScheduler scheduler)
            : base(manager, scheduler)
        {
            _executionService = execSession;

            // Subscribe to interesting events
            InitializeService(_executionService);
        }

        ///////////////////////////////////////////////////////////////////////////
        // Task created from method
        ///////////////////////////////////////////////////////////////////////////
        #region IExecutionFacade members

        public Task<bool> SetEngine(string serial)
        {
            // The id adds the operation name's hash to the serial's hash, so repeated calls for
            // the same serial yield the same id within one process; the int addition wraps in the
            // default unchecked context. A null serial throws NullReferenceException here, before
            // any task is created.
            int tid = "SetEngine".GetHashCode() + serial.GetHashCode();
            return CreateAndStartTask(tid, () => SetEngineToService(serial));
        }

        public Task<bool> ReleaseEngine()
        {
            // The id has no argument part, so every release request shares one id.
            int tid = "ReleaseEngine".GetHashCode();
            return CreateAndStartTask(tid, () => RemoveEngine());
        }

        public bool HasEngine()
        {
            // Checks the instrument service for an engine under the serial the execution service
            // currently reports, and runs synchronously on the caller's thread.
            return _instrumentService.HasEngine(_executionService.SerialNumber());
        }

        public Task<IList<PreExecutionInformation>> RunPreExecutionChecks(Session session, IProtocolRules rules)
        {
            var tid = "RunPreExecutionChecks".GetHashCode() + session.GetHashCode();
            // Captured by the delegate and filled by reference inside the service call; the task's
            // result is whatever the service leaves in it, and stays null if the service never
            // assigns it.
            IList<PreExecutionInformation> info = null;
            return CreateAndStartTask(tid,
                () =>
                {
                    _executionService.RunPreExecutionChecks(session, rules, ref info);
                    return info;
                }, PreExecutionCheckEvent);
        }

        public Task<bool> ExecuteSessionPrepare(Session session, List<Guid> protocolStepsInOrder = null)
        {
            var tid = "ExecuteSessionPrepare".GetHashCode() + session.Id.GetHashCode();
            // Reading Result blocks the facade's own task until the service's asynchronous prepare
            // finishes and unwraps its bool; the id uses the session's Id rather than the session
            // object's hash.
            return CreateAndStartTask(tid, () => _executionService.ExecuteSessionPrepare(session, protocolStepsInOrder).Result);
        }

        public bool ExecuteSession(Session session)
        {
            // Runs synchronously, with no task id or completion event, unlike the prepare step.
            return _executionService.ExecuteSession(session);
        }

        public Task<bool> HandlerUserAction(IUserActionPackage actionPackage)
        {
            // The action is performed only for its side effects; the task reports true once
            // HandleUserAction returns, and HandlerUserActionEvent is passed as the completion
            // event.
            var tid = "HandlerUserAction".GetHashCode() + actionPackage.GetHashCode();
            return CreateAndStartTask(tid, () =>
            {
                _executionService.HandleUserAction(actionPackage);
                return true;
            }, HandlerUserActionEvent);
        }

        public Task<bool> Abort(AbortType abortType)
        {
            // As with ReleaseEngine, the id ignores its argument, so aborts of different AbortType
            // values share one id.
            var tid = "Abort".GetHashCode();
            return CreateAndStartTask(tid, () =>
            {
                _executionService.Abort(abortType);
                return true;
            }, AbortEvent);
        }

        public Task<Guid> GetCurrentStepId()
        {
            // Started through Task.Factory directly rather than CreateAndStartTask, so this task
            // gets no id, no completion event and not the scheduler handed to the base class.
            return Task.Factory.StartNew(
                () => _executionService.GetCurrentStepId());
        }

        public Task Pause(bool pause)
        {
            return Task.Factory.StartNew(() => _executionService.Pause(pause));
        }

        public bool IsEngineExecuting()
        {
            // Returns false instead of throwing when no execution service was supplied.
            if (_executionService == null) return false;
            return _executionService.IsEngineExecuting();
        }

        public bool HasPause()
        {
            return _executionService.HasPause();
        }

        #endregion

        ///////////////////////////////////////////////////////////////////////////
        // Method operation
        ///////////////////////////////////////////////////////////////////////////
        #region Action method

        private bool SetEngineToService(string serial)
        {
            if (_instrumentService == null)
                throw new Exception("Engine changing is not supported when instrument service is null");
            // A missing engine is reported by exception, so this method never returns false; true
            // is its only normal result.
            IExecutionEngine engine = _instrumentService.GetExistingEngine(serial, true);
            if (engine == null)
                throw new Exception("Engine for serial not found");

            _executionService.SetEngine(engine);
            return true;
        }

        private bool RemoveEngine()
        {
            if (_instrumentService == null)
                throw new Exception("Engine changing is not supported when instrument service is null");

            // The serial comes from the execution service, so this releases the engine currently
            // attached rather than one the caller chooses.
            var serial = _executionService.SerialNumber();
            if (_instrumentService.HasEngine(serial))
            {
                IExecutionEngine engine = _instrumentService.GetExistingEngine(serial, false);
                // Polls every 100 ms on the task's thread until the engine stops executing; there
                // is no timeout, so the release waits for as long as the run lasts.
                while (engine.Executing())
                {
                    System.Threading.Thread.Sleep(100); // wait until the engine has finished
                }

                // The execution service is detached before the instrument service releases the
                // engine, so it no longer holds an engine that is being released; the method's
                // result is the release call's own result.
                _executionService.SetEngine(null);
                return _instrumentService.ReleaseEngine(serial);
            }

            // When the instrument service has no engine under that serial, the service is still
            // detached and the call counts as success.
            _executionService.SetEngine(null);
            return true;
        }

        #endregion

        ///////////////////////////////////////////////////////////////////////////
        // Public Event
        ///////////////////////////////////////////////////////////////////////////
        #region Public Event

        public event EventHandler<GenericEvent<IList<PreExecutionInformation>>> PreExecutionCheckEvent;
        public event EventHandler<ResponseEventArgs> NewResponse;
        public event EventHandler<SessionExecutedEventArgs> SessionExecuted;
        public event EventHandler<ExecutionErrorEventArgs> ExecutionError;
        public event EventHandler<UserActionEventArgs> UserActionRequired;
        public event EventHandler<SessionAbortedEventArgs> SessionAborted;
        public event EventHandler<SessionAbortedEventArgs> QuitFromInstrument;
        public event EventHandler<CommunicationMessageEventArgs> CommunicationError;
        public event EventHandler<GenericEvent<bool>> HandlerUserActionEvent;
        public event EventHandler<GenericEvent<bool>> AbortEvent;
        public event EventHandler<StepStartedEventArgs> StepStarted;
        public event EventHandler<StepEndedEventArgs> StepEnded;
        public event EventHandler AllDataSaved;
        public event EventHandler<StepIterationChangedEventArgs> CurrentLoopIteration;

        #endregion

        ///////////////////////////////////////////////////////////////////////////
        // Service subscription
        ///////////////////////////////////////////////////////////////////////////
        #region Dispose

        private void InitializeService(IExecutionService service)
        {
            // Each handler forwards one service event to the matching facade event; DisposeService
            // removes exactly the same eleven handlers, so both lists must change together.
            service.ExecutionError += Service_ExecutionError;
            service.NewResponse += Service_NewResponse;
            service.SessionExecuted += Service_SessionExecuted;
            service.UserAction += Service_UserAction;
            service.CommunicationError += Service_CommunicationError;
            service.SessionAborted += Service_SessionAborted;
            service.StepStarted += Service_StepStarted;
            service.StepEnded += Service_StepEnded;
            service.CurrentLoopIteration += Service_CurrentLoopIteration;
            service.QuitFromInstrument += Service_QuitFromInstrument;
            service.AllDataSaved += Service_AllDataSaved;

            Responses = service.Responses;
            RunLogDatas = service.RunLogDatas;
        }

        private void DisposeService(IExecutionService service){
          
            // Handlers are removed before the service is disposed, so nothing the service raises
            // while disposing reaches this facade.
            service.ExecutionError -= Service_ExecutionError;
            service.NewResponse -= Service_NewResponse;
            service.SessionExecuted -= Service_SessionExecuted;
            service.UserAction -= Service_UserAction;
            service.CommunicationError -= Service_CommunicationError;
            service.SessionAborted -= Service_SessionAborted;
            service.StepStarted -= Service_StepStarted;
            service.StepEnded -= Service_StepEnded;
            service.CurrentLoopIteration -= Service_CurrentLoopIteration;
            service.QuitFromInstrument -= Service_QuitFromInstrument;
            service.AllDataSaved -= Service_AllDataSaved;
            // The streams are cleared before the service is disposed; the service must implement
            // IDisposable, or the cast that follows throws InvalidCastException.
            Responses = null;
            RunLogDatas = null;

            ((IDisposable)service).Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            // The base class's _disposed flag keeps DisposeService from running twice, and only an
            // explicit Dispose (disposing true) tears down the service; base.Dispose runs in every
            // case.
            if (!_disposed)
            {
                if (disposing)
                {
                    DisposeService(_executionService);
                }
            }

            base.Dispose(disposing);
        }

        #endregion

        ///////////////////////////////////////////////////////////////////////////
        // Handler from Service
        ///////////////////////////////////////////////////////////////////////////
        #region Handler from Service

        private void Service_AllDataSaved(object sender, EventArgs e)
        {
            // Copying the delegate to a local first means an unsubscribe on another thread between
            // the null check and the call cannot leave it null; unlike the other handlers this one
            // does not go through HandleEvent.
            var handle = AllDataSaved;
            if(handle != null)
            {
                handle(sender, e);
            }
        }

        private void Service_ExecutionError(object sender, ExecutionErrorEventArgs e)
        {
            HandleEvent(sender, e, ExecutionError);
        }

        private void Service_StepStarted(object sender, StepStartedEventArgs e)
        {
            HandleEvent(sender, e, StepStarted);
        }

        private void Service_StepEnded(object sender, StepEndedEventArgs e)
        {
            HandleEvent(sender, e, StepEnded);
        }

        private void Service_SessionAborted(object sender, SessionAbortedEventArgs e)
        {
            HandleEvent(sender, e, SessionAborted);
        }

        private void Service_CommunicationError(object sender, CommunicationMessageEventArgs e)
        {
            HandleEvent(sender, e, CommunicationError);
        }

        private void Service_UserAction(object sender, UserActionEventArgs e)
        {
            HandleEvent(sender, e, UserActionRequired);
        }

        private void Service_SessionExecuted(object sender, SessionExecutedEventArgs e)
        {
            HandleEvent(sender, e, SessionExecuted);
        }

        private void Service_NewResponse(object sender, ResponseEventArgs e)
        {
            HandleEvent(sender, e, NewResponse);
        }

        private void Service_CurrentLoopIteration(object sender, StepIterationChangedEventArgs e)
        {
            HandleEvent(sender, e, CurrentLoopIteration);
        }

        /// <summary>
        /// Reuses SessionAbortedEventArgs but forwards to QuitFromInstrument, an event separate
        /// from SessionAborted.
        /// </summary>
        private void Service_QuitFromInstrument(object sender, SessionAbortedEventArgs e)
        {
            HandleEvent(sender, e, QuitFromInstrument);
        }

        #endregion

    }
}
