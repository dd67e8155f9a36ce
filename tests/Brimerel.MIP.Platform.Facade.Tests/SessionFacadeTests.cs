/*
 * Verifies that SessionFacade forwards session creation, saving, recovery, rule lookups and
 * settings reads to ISessionService or ISettingsService and returns their results, raising a
 * matching facade event for each create, update and save. The save variants share a local helper
 * that attaches a fresh event waiter before each call, so every kind must raise UpdateSessionEvent
 * with its own result. Two synchronous tests raise the service's TemporarySessionUpdated and
 * SessionUpdated and record what the facade re-raises, once with no filter and once with
 * AttachedSessionId set. The current principal "ann" is the user name the recent-session check
 * expects.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Brimerel.MIP.Platform.Domain;
using NSubstitute;
using Xunit;

namespace Brimerel.MIP.Platform.Facade.Tests
{
    public class SessionFacadeTests
    {
        private readonly ISessionService _sessions = Substitute.For<ISessionService>();
        private readonly ISettingsService _settings = Substitute.For<ISettingsService>();
        private readonly SessionFacade _facade;

        public SessionFacadeTests()
        {
            Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity("ann"), null);
            _facade = new SessionFacade(_sessions, _settings, Substitute.For<IAuditTrailService>(), Substitute.For<IReportingService>(), TaskScheduler.Default, new FacadeActionManager(), Substitute.For<IEntityCopier>());
        }

        [Fact]
        public async Task CreateAndEdit_ReturnTheServicesSessionsWithEvents()
        {
            var created = new Session();
            var updated = new Session();
            _sessions.CreateNewSession("PCR").Returns(created);
            _sessions.UpdateTemporarySession(created).Returns(updated);
            // Both waiters are attached before either call, so the asserts below hold whichever
            // order the facade raises its two events in.
            var createdRaised = Wait.For<GenericEvent<Session>>(h => _facade.CreateNewSessionEvent += h);
            var updatedRaised = Wait.For<GenericEvent<Session>>(h => _facade.UpdateTemporarySessionEvent += h);

            Assert.Same(created, await _facade.CreateNewSession("PCR"));
            Assert.Same(updated, await _facade.UpdateTemporarySession(created));
            Assert.Same(created, (await createdRaised).Result);
            Assert.Same(updated, (await updatedRaised).Result);
        }

        [Fact]
        public async Task Save_EachKindRaisesUpdateSessionEvent_RecentSessionForTheCurrentUser()
        {
            var session = new Session();
            // Each call attaches a new UpdateSessionEvent waiter; earlier waiters stay subscribed
            // but their tasks are already complete, so TrySetResult on them does nothing and only
            // the new waiter takes the next result.
            async Task Saves(Func<Task<RetValSessionBoolString>> save, RetValSessionBoolString expected)
            {
                var raised = Wait.For<GenericEvent<RetValSessionBoolString>>(h => _facade.UpdateSessionEvent += h);
                Assert.Same(expected, await save());
                Assert.Same(expected, (await raised).Result);
            }

            var saved = new RetValSessionBoolString();
            var savedAs = new RetValSessionBoolString();
            var savedAsNew = new RetValSessionBoolString();
            // default(AuditTrailActionType) is used both in the stub and in the facade call below
            // so the arguments match exactly.
            _sessions.SubmitSession(session, "save", default(AuditTrailActionType)).Returns(saved);
            _sessions.SessionSaveAs(session, "as", "a.ses").Returns(savedAs);
            _sessions.SessionSaveAsNew(session, "new", "b.ses").Returns(savedAsNew);

            await Saves(() => _facade.UpdateSession(session, "save", default(AuditTrailActionType)), saved);
            await Saves(() => _facade.SessionSaveAs(session, "as", "a.ses"), savedAs);
            await Saves(() => _facade.SessionSaveAsNew(session, "new", "b.ses"), savedAsNew);

            // UpdateRecentSession is not awaited, so the test waits for its event before checking
            // that the service was called with the session and "ann".
            var recent = Wait.For<GenericEvent<bool>>(h => _facade.UpdateRecentSessionEvent += h);
            _facade.UpdateRecentSession(session);
            Assert.True((await recent).Result);
            _sessions.Received(1).UpdateRecentSession(session, "ann");
        }

        [Fact]
        public async Task RecoverAndRelease_ReturnTheServicesAnswers()
        {
            var paths = new List<string> { "a.ses" };
            _sessions.RecoverInterruptedSessions().Returns(paths);
            _sessions.TryReleaseSession("a.ses").Returns(true);

            Assert.Same(paths, await _facade.RecoverInterruptedSessions());
            Assert.True(await _facade.TryReleaseSession("a.ses"));
        }

        [Fact]
        public void RulesAndManagers_ComeFromTheSessionService()
        {
            var session = new Session();
            var protocol = new Protocol();
            var protocolRules = Substitute.For<IProtocolRules>();
            var resultRules = Substitute.For<IResultRules>();

            // None of these service calls is configured, so NSubstitute returns its own value, the
            // same one for repeated calls with equal arguments; Assert.Same thus checks that the
            // facade passes the arguments through and returns what the service gives.
            Assert.Same(_sessions.GetProtocolRules(session), _facade.GetProtocolRules(session));
            Assert.Same(_sessions.GetProtocolManager(protocol, protocolRules), _facade.GetProtocolManager(protocol, protocolRules));
            Assert.Same(_sessions.GetResultRules(session), _facade.GetResultRules(session));
            Assert.Same(_sessions.GetResultManager(protocol, resultRules), _facade.GetResultManager(protocol, resultRules));
            Assert.Same(_sessions.GetLayoutManager(), _facade.GetLayoutManager());
        }

        [Fact]
        public void SessionUpdates_AreForwarded_DirtyCheckRaisesItsEvent()
        {
            var session = new Session { Id = Guid.NewGuid() };
            var forwarded = new List<(string, Session)>();
            var dirty = false;
            _facade.TemporarySessionUpdated += (sender, e) => forwarded.Add(("temporary", e));
            _facade.SessionUpdated += (sender, e) => forwarded.Add(("saved", e));
            _facade.DirtyCheckEvent += (sender, e) => dirty = true;

            // The list is checked right after these raises with no waiting, so the test passes
            // only if the facade forwards the events synchronously.
            _sessions.TemporarySessionUpdated += Raise.Event<EventHandler<Session>>(_sessions, session);
            _sessions.SessionUpdated += Raise.Event<EventHandler<Session>>(_sessions, session);
            _facade.DirtyCheck();

            // Expected order follows the raise order: the temporary update first, then the saved
            // one, each carrying the same session.
            Assert.Equal(new[] { ("temporary", session), ("saved", session) }, forwarded);
            Assert.True(dirty);
        }

        [Fact]
        public void SessionUpdates_WithAttachedSessionId_OnlyThatSessionsAreForwarded()
        {
            var mine = new Session { Id = Guid.NewGuid() };
            var other = new Session { Id = Guid.NewGuid() };
            var forwarded = new List<Session>();
            _facade.TemporarySessionUpdated += (sender, e) => forwarded.Add(e);
            _facade.SessionUpdated += (sender, e) => forwarded.Add(e);
            // With AttachedSessionId set, updates for other sessions are dropped; other is raised
            // first, so a facade that ignored the filter would put it at the front of the list.
            _facade.AttachedSessionId = mine.Id;

            foreach (var session in new[] { other, mine })
            {
                _sessions.TemporarySessionUpdated += Raise.Event<EventHandler<Session>>(_sessions, session);
                _sessions.SessionUpdated += Raise.Event<EventHandler<Session>>(_sessions, session);
            }

            // Two entries for mine, one from each service event; other appears in neither.
            Assert.Equal(new[] { mine, mine }, forwarded);
        }

        [Fact]
        public async Task SettingsReads_ComeFromTheSettingsService()
        {
            var settings = new ApplicationSettings();
            var templates = new List<PlateTemplate>();
            _settings.GetApplicationSettings().Returns(settings);
            _settings.GetPlateTemplates().Returns(templates);

            Assert.Same(settings, await _facade.GetApplicationSettings());
            Assert.Same(templates, await _facade.GetPlateTemplates());
        }
    }
}
