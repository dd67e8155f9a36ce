/*
 * Tests LoginFacade over substituted settings and audit-trail services. Fetching a user also
 * releases that user's locks on this machine, and security-key updates return the service's user.
 * Login tracking writes a UTC-dated audit record and turns a failed write into false instead of a
 * fault.
 */
using System;
using System.Threading.Tasks;
using Brimerel.MIP.Platform.Domain;
using NSubstitute;
using Xunit;

namespace Brimerel.MIP.Platform.Facade.Tests
{
    public class LoginFacadeTests
    {
        private readonly ISettingsService _settings = Substitute.For<ISettingsService>();
        private readonly IAuditTrailService _audit = Substitute.For<IAuditTrailService>();
        private readonly LoginFacade _facade;

        public LoginFacadeTests()
        {
            _facade = new LoginFacade(_settings, _audit, TaskScheduler.Default, new FacadeActionManager());
        }

        [Fact]
        public async Task GetUser_ReturnsServiceUserAndReleasesItsLocksForThisComputer()
        {
            var info = new UserLoginInfo();
            var user = new User();
            _settings.GetUserWithLoginInfo(info).Returns(user);
            var raised = Wait.For<GenericEvent<User>>(h => _facade.GetUserEvent += h);

            Assert.Same(user, await _facade.GetUser(info));
            Assert.Same(user, (await raised).Result);
            // Locks are released for Environment.MachineName, the same name that
            // ComputerInfo.ComputerName reports.
            _settings.Received(1).ReleaseUserLocks(user, Environment.MachineName);
        }

        [Fact]
        public async Task GetUser_NoUserFound_ReleasesNoLocks()
        {
            // With no user found there is nothing to unlock, and the facade returns null.
            _settings.GetUserWithLoginInfo(Arg.Any<UserLoginInfo>()).Returns((User)null);

            Assert.Null(await _facade.GetUser(new UserLoginInfo()));
            _settings.DidNotReceiveWithAnyArgs().ReleaseUserLocks(default, default);
        }

        [Fact]
        public async Task UpdateSecurityKeys_ReturnsTheServicesUser()
        {
            var user = new User();
            var updated = new User();
            _settings.UpdateSecurityKeys(user).Returns(updated);
            var raised = Wait.For<GenericEvent<User>>(h => _facade.UpdateSecurityKeysEvent += h);

            Assert.Same(updated, await _facade.UpdateSecurityKeys(user));
            Assert.Same(updated, (await raised).Result);
        }

        [Fact]
        public async Task LoginTrack_WritesTheAttemptWithItsUtcDate()
        {
            AuditTrailLogin written = null;
            // Arg.Do captures the record the facade builds, so its fields can be checked
            // afterwards.
            _audit.AddLoginAudit(Arg.Do<AuditTrailLogin>(a => written = a));
            var raised = Wait.For<GenericEvent<bool>>(h => _facade.LoginTracked += h);
            // Taking UtcNow before the call and again after it bounds the date the facade records.
            var before = DateTime.UtcNow;

            // Success is written as given, so a failed attempt is still recorded and the task
            // still answers true.
            Assert.True(await _facade.LoginTrack(@"LAB\ann", false));
            Assert.True((await raised).Result);
            Assert.Equal(@"LAB\ann", written.UserDomainName);
            Assert.False(written.Success);
            Assert.Equal(DateTimeKind.Utc, written.Date.Kind);
            Assert.InRange(written.Date, before, DateTime.UtcNow);
        }

        [Fact]
        public async Task LoginTrack_AuditWriteThrows_GivesFalse()
        {
            _audit.WhenForAnyArgs(a => a.AddLoginAudit(default)).Throw(new InvalidOperationException());

            // An exception from the audit service is swallowed, and the task completes with false
            // rather than faulting.
            Assert.False(await _facade.LoginTrack("ann", true));
        }
    }
}
