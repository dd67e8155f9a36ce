/*
 * Contracts for the services that do the work behind the facades: audit trail, reporting,
 * sessions, instruments, execution and settings, plus the engine and helper abstractions those
 * services hand back. Each facade wraps one or more of these services, exposes their calls as
 * tasks and relays their events to its own subscribers. The instrument and execution services
 * share an IExecutionEngine. The execution facade's tests show an engine taken from the instrument
 * service by serial number being handed to SetEngine, and on release being detached with
 * SetEngine(null) before ReleaseEngine is called.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Brimerel.MIP.Platform.Domain.FileSerialization;

namespace Brimerel.MIP.Platform.Domain
{
    // The services are implemented by the library's caller, who hands them to the facades.

    public interface IAuditTrailService
    {
        void AddLoginAudit(AuditTrailLogin audit);

        /// <summary>
        /// userId and both dates are nullable, so a caller may leave any of these filters unset;
        /// recordTypes names the kinds of record asked for.
        /// </summary>
        AuditTrailRecordModel GetAuditTrailRecords(Guid? userId, IList<AuditTrailRecordType> recordTypes, DateTime? afterDate, DateTime? beforeDate);

        /// <summary>
        /// Takes records keyed by Guid, each with its record type, and returns them as an
        /// XmlRecordModel.
        /// </summary>
        XmlRecordModel GetXmlStringFromAuditTrailRecords(IDictionary<Guid, AuditTrailRecordType> records);
    }

    public interface ISessionBrowserService
    {
        event EventHandler<Guid> RecentListUpdated;
    }

    public interface IReportingService
    {
        /// <summary>
        /// Import takes ImportItem values of the kind this method yields, together with the same
        /// ImportFileType.
        /// </summary>
        IEnumerable<ImportItem> GetImportItemsFromExportData(string path, ImportFileType importType);

        IEnumerable<Session> Import(User user, string filesPath, IEnumerable<ImportItem> importItems, ImportFileType importType, string message);
    }

    public interface IEntityCopier
    {
    }

    public interface ISessionService
    {
        event EventHandler<Session> TemporarySessionUpdated;

        event EventHandler<Session> SessionUpdated;

        void UpdateRecentSession(Session session, string identityName);

        Session CreateNewSession(string product);

        IEnumerable<string> RecoverInterruptedSessions();

        /// <summary>
        /// SubmitSession, SessionSaveAs and SessionSaveAsNew all answer with a
        /// RetValSessionBoolString; actionType is nullable, so a submit need not name an audit
        /// action.
        /// </summary>
        RetValSessionBoolString SubmitSession(Session session, string message, AuditTrailActionType? actionType);

        RetValSessionBoolString SessionSaveAs(Session session, string message, string path);

        RetValSessionBoolString SessionSaveAsNew(Session session, string message, string path);

        Session UpdateTemporarySession(Session session);

        bool TryReleaseSession(string path);

        /// <summary>
        /// Rules and managers come in pairs: GetProtocolRules feeds GetProtocolManager and
        /// GetResultRules feeds GetResultManager, and each manager also takes the protocol.
        /// </summary>
        IProtocolRules GetProtocolRules(Session session);

        IStepManager GetProtocolManager(Protocol protocol, IProtocolRules rules);

        IResultRules GetResultRules(Session session);

        IResultManager GetResultManager(Protocol protocol, IResultRules rules);

        ILayoutManager GetLayoutManager();
    }

    public interface IInstrumentService
    {
        event EventHandler<InstrumentInfoEventArgs> InstrumentInfoUpdate;

        event EventHandler<CommunicationMessageEventArgs> InstrumentError;

        event EventHandler<InstrumentProcedureEventArgs> InstrumentProcedure;

        event EventHandler<Instrument> InstrumentUpdated;

        event EventHandler<string> AbortFromInstrument;

        event EventHandler<FirmwareUpdateRequiredEventArgs> FirmwareUpdateRequired;

        /// <summary>
        /// Each IResponse here is paired with a string in a Tuple, whereas the execution service's
        /// Responses stream carries bare IResponse values.
        /// </summary>
        IObservable<Tuple<string, IResponse>> Responses { get; }

        IEnumerable<InstrumentInfo> AvailableInstruments { get; }

        /// <summary>
        /// The instrument facade asks for known instruments with GetInstruments(true, false) and
        /// takes connected ones from AvailableInstruments instead.
        /// </summary>
        IEnumerable<Instrument> GetInstruments(bool known, bool connected);

        void RemoveInstrument(string serialNumber);

        void RenameInstrument(string serial, string newName);

        Instrument GetInstrument(string serialNumber);

        void PollNow();

        bool ConnectSimulator(string serialNumber);

        /// <summary>
        /// The execution facade passes create true when attaching an engine and false when
        /// releasing one. Facades treat a null result as no engine: SetEngine then faults, and
        /// GetBeamType falls back to (false, Linear).
        /// </summary>
        IExecutionEngine GetExistingEngine(string serial, bool create);

        bool InitializeConnection(string serialNumber);

        bool CloseConnection(string serialNumber, bool forceClose);

        bool ExecuteInstrumentProcedure(string serialNumber, IInstrumentProcedure procedure);

        void TryInstrumentReconnection(string serialNumber);

        void Abort(string serialNumber);

        /// <summary>
        /// The instrument facade passes all four arguments through and returns the service's text
        /// unchanged.
        /// </summary>
        string GetTranslatedErrorMessage(string serial, int errorCode, bool isWarning, bool isError);

        bool HasEngine(string serialNumber);

        bool ReleaseEngine(string serialNumber);

        void SetGenerateInstrumentCommunicationsLog(bool generate);
    }

    public interface IExecutionService
    {
        event EventHandler<ExecutionErrorEventArgs> ExecutionError;

        event EventHandler<ResponseEventArgs> NewResponse;

        event EventHandler<SessionExecutedEventArgs> SessionExecuted;

        event EventHandler<UserActionEventArgs> UserAction;

        event EventHandler<CommunicationMessageEventArgs> CommunicationError;

        event EventHandler<SessionAbortedEventArgs> SessionAborted;

        event EventHandler<StepStartedEventArgs> StepStarted;

        event EventHandler<StepEndedEventArgs> StepEnded;

        event EventHandler<StepIterationChangedEventArgs> CurrentLoopIteration;

        event EventHandler<SessionAbortedEventArgs> QuitFromInstrument;

        event EventHandler AllDataSaved;

        IObservable<IResponse> Responses { get; }

        IObservable<ExecutionLog> RunLogDatas { get; }

        string SerialNumber();

        /// <summary>
        /// information is a ref parameter, so the service may replace the caller's list; the
        /// execution facade returns whatever list the variable holds afterwards.
        /// </summary>
        void RunPreExecutionChecks(Session session, IProtocolRules rules, ref IList<PreExecutionInformation> information);

        /// <summary>
        /// protocolStepsInOrder gives the order of the protocol's steps. Preparation is
        /// asynchronous, while ExecuteSession itself answers synchronously.
        /// </summary>
        Task<bool> ExecuteSessionPrepare(Session session, List<Guid> protocolStepsInOrder);

        bool ExecuteSession(Session session);

        void HandleUserAction(IUserActionPackage actionPackage);

        void Abort(AbortType abortType);

        Guid GetCurrentStepId();

        void Pause(bool pause);

        bool IsEngineExecuting();

        bool HasPause();

        /// <summary>
        /// The execution facade calls this with null before it asks the instrument service to
        /// release that serial's engine.
        /// </summary>
        void SetEngine(IExecutionEngine engine);
    }

    public interface ISettingsService
    {
        event EventHandler<ApplicationSettings> ApplicationSettingsUpdated;

        /// <summary>
        /// The login facade passes the user returned here to ReleaseUserLocks along with the
        /// machine name, and it skips that call when this method returns null.
        /// </summary>
        User GetUserWithLoginInfo(UserLoginInfo userInfo);

        void ReleaseUserLocks(User user, string computerName);

        User UpdateSecurityKeys(User user);

        IEnumerable<RecentSessionPersistClass> GetRecentSessions(string userName);

        /// <summary>
        /// Cloud search strings are kept per user name, alongside a separate per-user flag that is
        /// read and written by the Get/SetIsPredefinedCloudSearchStringsSet pair.
        /// </summary>
        IEnumerable<string> GetCloudSearchStrings(string userName);

        void SetCloudSearchStrings(string userName, IEnumerable<string> searchStrings);

        bool GetIsPredefinedCloudSearchStringsSet(string userName);

        void SetIsPredefinedCloudSearchStringsSet(string userName, bool isSet);

        RecentSessionPersistClass ChangeIsPinned(string userName, string sessionPath, bool isPinned);

        UserSettings GetUserSettings(string userName);

        void UpdateUserSettings(string userName, UserSettings settings);

        Instrument GetDefaultInstrumentForUser(string userName);

        bool SetDefaultInstrumentForUser(string userName, string serialNumber);

        void SetDefaultPlateTemplate(string userName, PlateTemplate template);

        PlateTemplate GetDefaultPlateTemplate(string userName, InstrumentType instrumentType);

        ApplicationSettings GetApplicationSettings();

        void SaveApplicationSettings(ApplicationSettings settings);

        IEnumerable<User> GetUsers();

        IEnumerable<UserGroup> GetUserGroups();

        IEnumerable<Privilege> GetPrivileges();

        bool RemoveUserGroup(Guid id);

        bool AddUserGroup(UserGroup userGroup);

        bool UpdateUserGroup(UserGroup userGroup);

        IEnumerable<PlateAdapter> GetPlateAdapters();

        void UpdateAdapterPlateTemplateLinks(Guid adapterId, IEnumerable<Guid> plateTemplateIds);

        IEnumerable<PlateTemplate> GetPlateTemplates();

        void UpdatePlateTemplate(PlateTemplate plateTemplate);

        void AddPlateTemplate(PlateTemplate plateTemplate, string message);

        bool RemovePlateTemplate(Guid id, string message);

        IEnumerable<InstrumentType> GetInstrumentTypes();

        IEnumerable<KFactor> GetKFactors();

        void AddKFactor(KFactor kFactor);

        void RemoveKFactor(Guid id);

        void UpdateKFactor(KFactor kFactor);

        bool IsCloudSessionsEnabled();

        string GetCloudUrl(bool includeDataFileName);
    }

    public interface IExecutionEngine
    {
        bool Executing();

        /// <summary>
        /// The bool travels together with the beam type; when a serial has no engine, the
        /// instrument facade yields (false, BeamType.Linear) without calling this.
        /// </summary>
        Tuple<bool, BeamType> GetBeamType();
    }

    public interface IInstrumentProcedure
    {
        string Procedure { get; }
    }

    public interface IResponse
    {
    }

    public interface IProtocolRules
    {
    }

    public interface IStepManager
    {
    }

    public interface IResultRules
    {
    }

    public interface IResultManager
    {
    }

    public interface ILayoutManager
    {
    }

    public interface IUserActionPackage
    {
    }
}
