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
            _settings.Received(1).ReleaseUserLocks(user, Environment.MachineName);
        }

        [Fact]
        public async Task GetUser_NoUserFound_ReleasesNoLocks()
        {
            _settings.GetUserWithLoginInfo(Arg.Any<UserLoginInfo>()).Returns((User)null);

            Assert.Null(await _facade.GetUser(new UserLoginInfo()));
            _settings.DidNotReceiveWithAnyArgs().ReleaseUserLocks(default, default);
        }
    }
}
