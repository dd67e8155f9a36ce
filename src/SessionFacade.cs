/*
 * Gives the client session creation, saving, recovery, release and settings, plus direct
 * pass-throughs for protocol, result and layout rules and managers. Long-running calls go through
 * FacadeBase.CreateAndStartTask, which returns a shared task per key and reports through the event
 * passed in. The rule and manager getters call the session service synchronously. The service's
 * session update notifications are relayed only for the session named by AttachedSessionId, or for
 * every session while it is unset. Dispose detaches from the service and clears several events.
 */
namespace Brimerel.MIP.Platform.Facade
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    using Brimerel.MIP.Platform.Domain;

    public class SessionFacade : FacadeBase, ISessionFacade
    {
        private readonly ISessionService _sessionService;

        private readonly ISettingsService _settingsService;

        private readonly IAuditTrailService _auditTrailService;

        private readonly IReportingService _reportingService;

        private readonly IEntityCopier _copier;

        /// <summary>
        /// Pulls the five services from the container and passes them in the order the main
        /// constructor expects.
        /// </summary>
        public SessionFacade(
            IContainer container,
            TaskScheduler taskScheduler,
            IFacadeActionManager manager)
            : this(
                container.GetExportedValue<ISessionService>(),
                container.GetExportedValue<ISettingsService>(),
                container.GetExportedValue<IAuditTrailService>(),
                container.GetExportedValue<IReportingService>(),
                taskScheduler,
                manager,
                container.GetExportedValue<IEntityCopier>())
        {
        }

        public SessionFacade(
            ISessionService sessionService,
            ISettingsService settingsService,
            IAuditTrailService auditTrailService,
            IReportingService reportingService,
            TaskScheduler taskScheduler,
            IFacadeActionManager manager,
            IEntityCopier copier)
            : base(manager, taskScheduler)
        {
            _sessionService = sessionService;
            _settingsService = settingsService;
            _auditTrailService = auditTrailService;
            _reportingService = reportingService;
            _copier = copier;

            _sessionService.TemporarySessionUpdated += SessionService_TemporarySessionUpdated;
            _sessionService.SessionUpdated += SessionService_SessionUpdated;

            // Replaces the base constructor's queue and token source before IsActive = true drains
            // the new queue and raises IsActiveChanged.
            Continues = new System.Collections.Concurrent.ConcurrentQueue<Action>();
            TokenSource = new CancellationTokenSource();
            IsActive = true;
        }

        /// <summary>
        /// Calls Dispose(false), which still unsubscribes from the session service because the
        /// override does not look at the disposing flag.
        /// </summary>
        ~SessionFacade()
        {
            this.Dispose(false);
        }

        public event EventHandler<Session> TemporarySessionUpdated;

        public event EventHandler<Session> SessionUpdated;

        public event EventHandler<GenericEvent<bool>> UpdateRecentSessionEvent;

        public event EventHandler<GenericEvent<RetValSessionBoolString>> UpdateSessionEvent;

        public event EventHandler<GenericEvent<Session>> CreateNewSessionEvent;

        public event EventHandler<GenericEvent<Session>> UpdateTemporarySessionEvent;

        public event EventHandler<GenericEvent<IEnumerable<PlateTemplate>>> GetPlateTemplatesEvent;

        public event EventHandler<GenericEvent<IEnumerable<string>>> RecoverInterruptedSessionsEvent;

        public event EventHandler<GenericEvent<ApplicationSettings>> GetApplicationSettingsEvent;

        public event EventHandler<Object> DirtyCheckEvent;

        /// <summary>
        /// When set, limits the relayed TemporarySessionUpdated and SessionUpdated notifications to
        /// the session with this Id.
        /// </summary>
        public Guid AttachedSessionId { get; set; }

        protected ISessionService SessionService
        {
            get
            {
                return _sessionService;
            }
        }

        /// <summary>
        /// Unlike the other operations, the service call runs synchronously on the caller's thread;
        /// only the notification goes to a thread-pool task. It reports Result true because an
        /// exception from the service propagates to the caller before this point.
        /// </summary>
        public void UpdateRecentSession(Session session)
        {
            string identityName = Thread.CurrentPrincipal.Identity.Name;
            this._sessionService.UpdateRecentSession(session, identityName);
            // Copied to a local so that the null check and the invocation see the same delegate.
            var handler = UpdateRecentSessionEvent;
            if (handler != null)
            {
                Task.Factory.StartNew(() => handler(this, new GenericEvent<bool>() { Result = true, Exception = null }));
            }
        }

        public Task<Session> CreateNewSession(string product = "")
        {
            // The Guid hash makes keys differ per call in practice, so each request creates its
            // own session task.
            int taskHash = "CreateNewSession".GetHashCode() + Guid.NewGuid().GetHashCode();
            Func<Session> func = () =>
            {
                return this._sessionService.CreateNewSession(product);
            };
            return this.CreateAndStartTask(taskHash, func, this.CreateNewSessionEvent);
        }

        public Task<IEnumerable<string>> RecoverInterruptedSessions()
        {
            // A fixed key merges overlapping recovery requests into one task and one
            // RecoverInterruptedSessionsEvent.
            int taskHash = "SearchInterruptedSession".GetHashCode();
            Func<IEnumerable<string>> func = () =>
            {
                return this._sessionService.RecoverInterruptedSessions();
            };
            return this.CreateAndStartTask(taskHash, func, this.RecoverInterruptedSessionsEvent);
        }

        public Task<RetValSessionBoolString> UpdateSession(Session session, string message, AuditTrailActionType? actionType = null)
        {
            // The key depends on the session's hash, so a second submit of the same session while
            // the first runs returns the first task and its result, not a new save.
            int taskHash = "UpdateSession".GetHashCode() + session.GetHashCode();
            Func<RetValSessionBoolString> func = () =>
                {
                    return this._sessionService.SubmitSession(session, message, actionType);
                };
            return this.CreateAndStartTask(taskHash, func, this.UpdateSessionEvent);
        }

        public Task<RetValSessionBoolString> SessionSaveAs(Session session, string message, string path)
        {
            // SessionSaveAs and SessionSaveAsNew use their own prefixes, so they don't merge with
            // UpdateSession, although all three report through UpdateSessionEvent.
            int taskHash = "SessionSaveAs".GetHashCode() + session.GetHashCode();
            Func<RetValSessionBoolString> func = () =>
            {
                return this._sessionService.SessionSaveAs(session, message, path);
            };
            return this.CreateAndStartTask(taskHash, func, this.UpdateSessionEvent);
        }

        public Task<RetValSessionBoolString> SessionSaveAsNew(Session session, string message, string path)
        {
            int taskHash = "SessionSaveAsNew".GetHashCode() + session.GetHashCode();
            Func<RetValSessionBoolString> func = () =>
            {
                return this._sessionService.SessionSaveAsNew(session, message, path);
            };
            return this.CreateAndStartTask(taskHash, func, this.UpdateSessionEvent);
        }

        public Task<Session> UpdateTemporarySession(Session session)
        {
            // Each call gets its own key, so successive temporary updates are not merged and can
            // finish in any order.
            int taskHash = "UpdateTemporarySession".GetHashCode() + Guid.NewGuid().GetHashCode();
            Func<Session> func = () =>
                {
                    return this._sessionService.UpdateTemporarySession(session);
                };
            return this.CreateAndStartTask(taskHash, func, this.UpdateTemporarySessionEvent);
        }

        public Task<bool> TryReleaseSession(string path)
        {
            int taskHash = "TryReleaseSession".GetHashCode() + path.GetHashCode();
            Func<bool> func = () =>
            {
                return this._sessionService.TryReleaseSession(path);
            };
            // With no event handler, the outcome is available only through the returned task; a
            // fault still raises ExceptionCaught.
            return this.CreateAndStartTask(taskHash, func, null);
        }

        /// <summary>
        /// These rule and manager getters call the session service directly and synchronously, with
        /// no task tracking or cancellation.
        /// </summary>
        public IProtocolRules GetProtocolRules(Session session)
        {
            return this._sessionService.GetProtocolRules(session);
        }

        public IStepManager GetProtocolManager(Protocol protocol, IProtocolRules rules)
        {
            return this._sessionService.GetProtocolManager(protocol, rules);
        }

        public IResultRules GetResultRules(Session session)
        {
            return this._sessionService.GetResultRules(session);
        }

        public IResultManager GetResultManager(Protocol protocol, IResultRules rules)
        {
            return this._sessionService.GetResultManager(protocol, rules);
        }

        public ILayoutManager GetLayoutManager()
        {
            return this._sessionService.GetLayoutManager();
        }

        public Task<IEnumerable<PlateTemplate>> GetPlateTemplates()
        {
            // Uses the same constant key as SessionBrowserFacade.GetPlateTemplates, but each
            // facade instance has its own OngoingOperations, so the two never share a task.
            int taskHash = "GetPlateTemplates".GetHashCode();
            Func<IEnumerable<PlateTemplate>> func = () =>
                {
                    return this._settingsService.GetPlateTemplates();
                };
            return this.CreateAndStartTask(taskHash, func, this.GetPlateTemplatesEvent);
        }

        /// <summary>
        /// This method and the next two return null rather than a Task here; any actual work comes
        /// from an override in a derived class.
        /// </summary>
        public virtual Task<ExportData> GetExportData(
            Session session,
            List<ReportExportType> exportTypes,
            ReportExportUiData uiData,
            ExportCommand reportType,
            string templateFileName = null)
        {
            return null;
        }

        public virtual Task<bool> VerifyExcelFile(string path, byte[] verificationFileStream)
        {
            return null;
        }

        public virtual Task<byte[]> ExportVerificationResults(Session session, ReportExportUiData uiData, byte[] verificationFileStream)
        {
            return null;
        }

        public Task<ApplicationSettings> GetApplicationSettings()
        {
            // A fixed key lets concurrent requests share one settings load.
            int taskHash = "GetApplicationSettings".GetHashCode();
            Func<ApplicationSettings> func = () =>
            {
                return this._settingsService.GetApplicationSettings();
            };
            return this.CreateAndStartTask(taskHash, func, this.GetApplicationSettingsEvent);
        }

        /// <summary>
        /// Raises DirtyCheckEvent synchronously on the caller's thread with null as the argument;
        /// no task is started.
        /// </summary>
        public void DirtyCheck()
        {
            var tempHandler = DirtyCheckEvent;
            if (tempHandler != null)
            {
                tempHandler(this, null);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Unsubscribing and clearing run on every call, the finalizer included; removing a
            // handler that is no longer attached leaves the event unchanged.
            _sessionService.TemporarySessionUpdated -= SessionService_TemporarySessionUpdated;
            _sessionService.SessionUpdated -= SessionService_SessionUpdated;

            // Only these five events are cleared; the rest keep their subscribers after disposal.
            TemporarySessionUpdated = null;
            SessionUpdated = null;
            UpdateSessionEvent = null;
            CreateNewSessionEvent = null;
            UpdateTemporarySessionEvent = null;

            base.Dispose(disposing);
        }

        private void SessionService_TemporarySessionUpdated(object sender, Session e)
        {
            // Example: with AttachedSessionId unset, every update passes; with it set to session
            // A's Id, an update for session B is dropped here.
            if (AttachedSessionId == Guid.Empty || AttachedSessionId == e.Id)
            {
                this.HandleEvent(this, e, this.TemporarySessionUpdated);
            }
        }

        private void SessionService_SessionUpdated(object sender, Session e)
        {
            // Same filter as the temporary-session relay, forwarding to SessionUpdated instead.
            if (AttachedSessionId == Guid.Empty || AttachedSessionId == e.Id)
            {
                this.HandleEvent(this, e, this.SessionUpdated);
            }
        }
    }
}
