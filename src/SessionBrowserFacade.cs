/*
 * Gives the client recent-session lists, cloud search strings, plate templates and session import
 * as background tasks built on FacadeBase, each reporting its result through a matching event.
 * Reads go through CreateAndStartTask, while the two setters start untracked tasks of their own.
 * The task key decides merging. Keys that include a fresh Guid differ per call in practice, so
 * each such call starts its own task. Keys built only from fixed text or from the arguments merge
 * concurrent identical requests into the one running task. The browser service's RecentListUpdated
 * is relayed as this facade's own event until disposal.
 */
namespace Brimerel.MIP.Platform.Facade
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using Brimerel.MIP.Platform.Domain;
    using Brimerel.MIP.Platform.Domain.FileSerialization;

    public class SessionBrowserFacade : FacadeBase, ISessionBrowserFacade
    {
        private ISessionBrowserService _browserService;

        private IReportingService _reportingService;

        private ISettingsService _settingsService;

        private ISessionService _sessionService;

        /// <summary>
        /// Resolves the four services from the container and passes them in the main constructor's
        /// parameter order.
        /// </summary>
        public SessionBrowserFacade(IContainer container, TaskScheduler taskScheduler, IFacadeActionManager manager)
            : this(
                container.GetExportedValue<ISessionBrowserService>(),
                container.GetExportedValue<IReportingService>(),
                container.GetExportedValue<ISessionService>(),
                taskScheduler,
                manager,
                container.GetExportedValue<ISettingsService>())
        {
        }

        public SessionBrowserFacade(
            ISessionBrowserService browserService,
            IReportingService reportingService,
            ISessionService sessionService,
            TaskScheduler taskScheduler,
            IFacadeActionManager manager,
            ISettingsService settingsService)
            : base(manager, taskScheduler)
        {
            this._browserService = browserService;
            this._reportingService = reportingService;
            this._settingsService = settingsService;
            this._sessionService = sessionService;

            this._browserService.RecentListUpdated += this.BrowserService_RecentListUpdated;
            // Replaces the queue and token source created by the base constructor; setting
            // IsActive to true then runs EmptyQueue on the fresh, empty queue and raises
            // IsActiveChanged.
            this.Continues = new System.Collections.Concurrent.ConcurrentQueue<Action>();
            this.TokenSource = new CancellationTokenSource();
            this.IsActive = true;
        }

        public event EventHandler<Guid> RecentListUpdated;

        public event EventHandler<GenericEvent<IEnumerable<RecentSessionPersistClass>>> GetRecentSessionsEvent;

        public event EventHandler<GenericEvent<IEnumerable<string>>> GetCloudSearchStringsEvent;

        public event EventHandler<GenericEvent<bool>> GetIsPredefinedCloudSearchStringsSetEvent;

        public event EventHandler<GenericEvent<RecentSessionPersistClass>> UpdateIsPinnedEvent;

        public event EventHandler<GenericEvent<IEnumerable<PlateTemplate>>> GetPlateTemplatesEvent;

        public event EventHandler<GenericEvent<IEnumerable<ImportItem>>> GetImportItemsEvent;

        public event EventHandler<GenericEvent<IEnumerable<Session>>> XmlImportedEvent;

        public Task<IEnumerable<RecentSessionPersistClass>> GetRecentSessions()
        {
            // The Guid makes each call's key distinct, so concurrent calls each get their own task
            // and each raise GetRecentSessionsEvent.
            int taskHash = ("GetRecentSessions" + Guid.NewGuid().ToString()).GetHashCode();
            Func<IEnumerable<RecentSessionPersistClass>> func = () =>
            {
                // Read inside the task body, so the name is whatever Thread.CurrentPrincipal holds
                // where the task runs, not at call time.
                string identityName = Thread.CurrentPrincipal.Identity.Name;
                List<RecentSessionPersistClass> retVal = new List<RecentSessionPersistClass>();

                // Copying into a new list means the service's sequence is enumerated inside the
                // task, and the result is a materialized list.
                retVal.AddRange(this._settingsService.GetRecentSessions(identityName));

                return retVal;
            };
            return this.CreateAndStartTask(taskHash, func, this.GetRecentSessionsEvent);
        }

        public Task<IEnumerable<string>> GetCloudSearchStrings()
        {
            int taskHash = ("GetCloudSearchStrings" + Guid.NewGuid().ToString()).GetHashCode();
            Func<IEnumerable<string>> func = () =>
            {
                string identityName = Thread.CurrentPrincipal.Identity.Name;
                List<string> retVal = new List<string>();
                retVal.AddRange(this._settingsService.GetCloudSearchStrings(identityName));
                return retVal;
            };
            return this.CreateAndStartTask(taskHash, func, this.GetCloudSearchStringsEvent);
        }

        public Task SetCloudSearchStrings(IEnumerable<string> searchStrings)
        {
            // Runs outside CreateAndStartTask, so IsWorking and IsExecuting ignore it and no event
            // is raised. Its token isn't the facade's, so CancelTasks doesn't stop it. Failures
            // surface only through the returned Task.
            return Task.Factory.StartNew(() =>
                {
                    string identityName = Thread.CurrentPrincipal.Identity.Name;
                    this._settingsService.SetCloudSearchStrings(identityName, searchStrings);
                });
        }

        public Task<bool> GetIsPredefinedCloudSearchStringsSet()
        {
            int taskHash = ("GetIsPredefinedCloudSearchStringsSet" + Guid.NewGuid().ToString()).GetHashCode();
            Func<bool> func = () =>
            {
                string identityName = Thread.CurrentPrincipal.Identity.Name;
                return this._settingsService.GetIsPredefinedCloudSearchStringsSet(identityName);
            };
            return this.CreateAndStartTask(taskHash, func, this.GetIsPredefinedCloudSearchStringsSetEvent);
        }

        public Task SetIsPredefinedCloudSearchStringsSet(bool isSet)
        {
            // Same untracked pattern as SetCloudSearchStrings: no entry in OngoingOperations, no
            // event and no facade cancellation.
            return Task.Factory.StartNew(() =>
                {
                    string identityName = Thread.CurrentPrincipal.Identity.Name;
                    this._settingsService.SetIsPredefinedCloudSearchStringsSet(identityName, isSet);
                });
        }

        public Task<RecentSessionPersistClass> UpdateIsPinned(string sessionPath, bool isPinned)
        {
            // The key sums the hashes of the fixed name, the path and the flag. Because true
            // hashes to 1 and false to 0, pin and unpin for one path get keys that differ by one,
            // while a repeated identical request shares the running task.
            int taskHash = "UpdateIsPinned".GetHashCode() + sessionPath.GetHashCode() + isPinned.GetHashCode();
            Func<RecentSessionPersistClass> func = () =>
                {
                    string identityName = Thread.CurrentPrincipal.Identity.Name;
                    return this._settingsService.ChangeIsPinned(identityName, sessionPath, isPinned);
                };
            return this.CreateAndStartTask(taskHash, func, this.UpdateIsPinnedEvent);
        }

        public Task<IEnumerable<PlateTemplate>> GetPlateTemplates()
        {
            // With a constant key, calls made while one load runs get that same task, and only
            // that one GetPlateTemplatesEvent is raised.
            int taskHash = "GetPlateTemplates".GetHashCode();
            Func<IEnumerable<PlateTemplate>> func = () =>
                {
                    return this._settingsService.GetPlateTemplates();
                };
            return this.CreateAndStartTask(taskHash, func, this.GetPlateTemplatesEvent);
        }

        /// <summary>
        /// Reads import entries from the export data at path through the reporting service; the
        /// result arrives both on the returned task and through GetImportItemsEvent.
        /// </summary>
        public Task<IEnumerable<ImportItem>> GetImportItems(string path, ImportFileType importType = ImportFileType.Export)
        {
            // Requests for the same path and import type are merged.
            int taskHash = "GetImportItems".GetHashCode() +  path.GetHashCode() + importType.GetHashCode();
            Func<IEnumerable<ImportItem>> func = () =>
            {
                return this._reportingService.GetImportItemsFromExportData(path, importType);
            };
            return this.CreateAndStartTask(taskHash, func, this.GetImportItemsEvent);
        }

        public Task<IEnumerable<Session>> ImportSessions(
            User user,
            string filesPath,
            IEnumerable<ImportItem> importItems,
            ImportFileType importType = ImportFileType.Export,
            string message = null)
        {
            int taskHash;
            // With no files path, the key uses the first import item's hash instead; First throws
            // on an empty importItems on the caller's thread, before any task exists.
            if (string.IsNullOrEmpty(filesPath))
            {
                taskHash = "ImportSessions".GetHashCode() + importItems.First().GetHashCode() + importType.GetHashCode();
            }
            else
            {
                taskHash = "ImportSessions".GetHashCode() + filesPath.GetHashCode() + importType.GetHashCode();
            }

            Func<IEnumerable<Session>> func = () =>
            {
                return this._reportingService.Import(user, filesPath, importItems, importType, message);
            };
            return this.CreateAndStartTask(taskHash, func, this.XmlImportedEvent);
        }

        protected override void Dispose(bool disposing)
        {
            // Unsubscribes only on an explicit Dispose and only once; the finalizer path skips it,
            // and _disposed is set afterward by the base call.
            if (!this._disposed)
            {
                if (disposing)
                {
                    this._browserService.RecentListUpdated -= this.BrowserService_RecentListUpdated;
                }
            }

            // Call base class implementation.
            base.Dispose(disposing);
        }

        /// <summary>
        /// Re-raises the service's notification with this facade as sender; nothing is raised when
        /// no one has subscribed.
        /// </summary>
        private void BrowserService_RecentListUpdated(object sender, Guid e)
        {
            this.HandleEvent(this, e, this.RecentListUpdated);
        }
    }
}
