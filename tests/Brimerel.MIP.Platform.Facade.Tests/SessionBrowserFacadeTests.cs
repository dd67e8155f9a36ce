/*
 * Checks that SessionBrowserFacade hands recent-session, cloud-search, import and plate-template
 * requests to substituted services and returns their answers unchanged, and that service events
 * reach the facade's own events. Each test stubs a service call with exact arguments, runs the
 * facade method and asserts identity with Assert.Same or element equality, so a facade that
 * altered an argument would get an unconfigured default back and fail. Calls keyed by user name
 * use "ann", the principal set in the constructor. Event checks subscribe through Wait.For before
 * the triggering call, because only an event raised after subscribing completes the task, which
 * otherwise fails after ten seconds.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Domain.FileSerialization;
using NSubstitute;
using Xunit;

namespace Brimerel.MIP.Platform.Facade.Tests
{
    public class SessionBrowserFacadeTests
    {
        private readonly ISessionBrowserService _browser = Substitute.For<ISessionBrowserService>();
        private readonly IReportingService _reporting = Substitute.For<IReportingService>();
        private readonly ISettingsService _settings = Substitute.For<ISettingsService>();
        private readonly SessionBrowserFacade _facade;

        public SessionBrowserFacadeTests()
        {
            // xUnit builds a new instance for each test, so this principal is set again per test;
            // stubs below use "ann" and match only if the facade passes this principal's name.
            Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity("ann"), null);
            _facade = new SessionBrowserFacade(_browser, _reporting, Substitute.For<ISessionService>(), TaskScheduler.Default, new FacadeActionManager(), _settings);
        }

        [Fact]
        public async Task RecentSessions_OfTheCurrentUser_PinnedAndUpdatesForwarded()
        {
            var recent = new RecentSessionPersistClass();
            var pinned = new RecentSessionPersistClass();
            var listId = Guid.NewGuid();
            _settings.GetRecentSessions("ann").Returns(new[] { recent });
            _settings.ChangeIsPinned("ann", "a.ses", true).Returns(pinned);
            // Subscribing here, before the service event is raised below, is required: Wait.For
            // completes only on an event raised after its handler is attached.
            var listUpdated = Wait.For<Guid>(h => _facade.RecentListUpdated += h);

            // Assert.Equal on the arrays compares element by element, so the facade must return
            // the single stubbed entry.
            Assert.Equal(new[] { recent }, await _facade.GetRecentSessions());
            Assert.Same(pinned, await _facade.UpdateIsPinned("a.ses", true));
            // Fires RecentListUpdated on the browser-service substitute; the facade must re-raise
            // it with the same Guid for the awaited task to equal listId.
            _browser.RecentListUpdated += Raise.Event<EventHandler<Guid>>(_browser, listId);
            Assert.Equal(listId, await listUpdated);
        }

        [Fact]
        public async Task CloudSearchStrings_AreReadAndWrittenForTheCurrentUser()
        {
            var strings = new[] { "elisa" };
            _settings.GetCloudSearchStrings("ann").Returns(new[] { "pcr" });
            _settings.GetIsPredefinedCloudSearchStringsSet("ann").Returns(true);

            Assert.Equal(new[] { "pcr" }, await _facade.GetCloudSearchStrings());
            Assert.True(await _facade.GetIsPredefinedCloudSearchStringsSet());
            await _facade.SetCloudSearchStrings(strings);
            await _facade.SetIsPredefinedCloudSearchStringsSet(true);
            // Received(1) shows each setter reached the service exactly once, with "ann" and the
            // very array passed to the facade.
            _settings.Received(1).SetCloudSearchStrings("ann", strings);
            _settings.Received(1).SetIsPredefinedCloudSearchStringsSet("ann", true);
        }

        [Fact]
        public async Task Import_ReadsTheItemsAndImportsThem_AlsoWithAnEmptyPath()
        {
            var user = new User();
            var items = new List<ImportItem> { new ImportItem() };
            var sessions = new List<Session>();
            _reporting.GetImportItemsFromExportData("x.zip", ImportFileType.Export).Returns(_ =>
                _facade.GetImportItems("x.zip", (ImportFileType)1).Id == Task.CurrentId ? null : items);
            _reporting.Import(user, "files", items, ImportFileType.Export, "import").Returns(sessions);
            _reporting.Import(user, "", items, ImportFileType.Export, null).Returns(sessions);
            var imported = Wait.For<GenericEvent<IEnumerable<Session>>>(h => _facade.XmlImportedEvent += h);

            Assert.Same(items, await _facade.GetImportItems("x.zip", ImportFileType.Export));
            Assert.Same(sessions, await _facade.ImportSessions(user, "files", items, ImportFileType.Export, "import"));
            Assert.Same(sessions, (await imported).Result);
            Assert.Same(sessions, await _facade.ImportSessions(user, "", items));
        }

        [Fact]
        public async Task GetPlateTemplates_ComeFromTheSettingsService()
        {
            var templates = new List<PlateTemplate>();
            _settings.GetPlateTemplates().Returns(templates);

            Assert.Same(templates, await _facade.GetPlateTemplates());
        }
    }
}
