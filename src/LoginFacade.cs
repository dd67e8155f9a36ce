/*
 * Serves the login dialog by running user lookup, security-key updates and login auditing as tasks
 * through the base class's CreateAndStartTask, each with its own completion event. The container
 * constructor only resolves the settings and audit-trail services and passes them to the explicit
 * constructor.
 */
using System;
using System.Threading.Tasks;
using Brimerel.MIP.Platform.Common;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.Facade
{

    public class LoginFacade : FacadeBase, ILoginFacade
    {
        //// It provides functions to the Login dialog
        #region Constructor and Properties
        private readonly ISettingsService _settingsService;
        private readonly IAuditTrailService _auditTrailService;

        public LoginFacade(IContainer container, TaskScheduler taskScheduler, IFacadeActionManager manager)
        : this(container.GetExportedValue<ISettingsService>(), container.GetExportedValue<IAuditTrailService>(), taskScheduler, manager)
        {
        }

        public LoginFacade(ISettingsService settingsService, IAuditTrailService auditTrailService, TaskScheduler taskScheduler, IFacadeActionManager manager)
            : base(manager, taskScheduler)
        {
            _settingsService = settingsService;
            _auditTrailService = auditTrailService;
        }
        #endregion

        #region Events

        public event EventHandler<GenericEvent<User>> GetUserEvent;
        public event EventHandler<GenericEvent<User>> UpdateSecurityKeysEvent;
        public event EventHandler<GenericEvent<bool>> LoginTracked;
        #endregion Events

        #region Task created from method

        public Task<User> GetUser(UserLoginInfo userInfo)
        {
            var tid = "GetUser".GetHashCode() + userInfo.GetHashCode();
            return CreateAndStartTask(tid, () =>
            {
                var user = _settingsService.GetUserWithLoginInfo(userInfo);
                // A user that is found has any locks recorded for this computer's name released
                // before being returned; a null user skips this step and the task result is null.
                if (user != null) // unlock any dirty locks for this computer
                    _settingsService.ReleaseUserLocks(user, ComputerInfo.ComputerName());

                return user;
            }
                , GetUserEvent);
        }

        public Task<User> UpdateSecurityKeys(User user)
        {
            var tid = "UpdateSecurityKeys".GetHashCode() + user.GetHashCode();
            // Whatever the settings service returns becomes the task's result.
            return CreateAndStartTask(tid, () => _settingsService.UpdateSecurityKeys(user)
                , UpdateSecurityKeysEvent);
        }

        public Task<bool> LoginTrack(string userDomainName, bool success)
        {
            // The success flag's hash is part of the id, so a successful and a failed attempt for
            // the same name get different ids; a null name throws here.
            var tid = "LoginTrack".GetHashCode() + userDomainName.GetHashCode() + success.GetHashCode();
            return CreateAndStartTask(tid, () =>
            {
                try
                {
                    // The timestamp is taken in UTC when the task body runs, not when LoginTrack
                    // was called.
                    var audit = new AuditTrailLogin
                    {
                        UserDomainName = userDomainName,
                        Success = success,
                        Date = DateTime.UtcNow
                    };
                    _auditTrailService.AddLoginAudit(audit);
                }
                catch (Exception)
                {
                    // Any failure while building or storing the audit record yields false instead
                    // of an exception, so callers only learn whether the record was written.
                    return false; // ignore all errors
                }

                return true;
            }, LoginTracked);
        }
        #endregion Task created from method

    }
}
