/*
 * Checks SettingsFacade against substitutes for the settings, audit-trail and instrument services:
 * reads return the service's object unchanged, writes reach the service with the expected
 * arguments, and per-user calls use the principal name "ann". Saving application settings also
 * passes their communication-log flag to the instrument service, and a service-side settings
 * update raises the facade's update event. Plate-template tests pin the audit messages built by
 * the facade, and the K-factor tests show that a throwing service call yields false rather than an
 * exception. The last test builds the facade from a container and shows it resolves the same three
 * services.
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
    public class SettingsFacadeTests
    {
        private readonly ISettingsService _settings = Substitute.For<ISettingsService>();
        private readonly IAuditTrailService _audit = Substitute.For<IAuditTrailService>();
        private readonly IInstrumentService _instruments = Substitute.For<IInstrumentService>();
        private readonly SettingsFacade _facade;

        public SettingsFacadeTests()
        {
            Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity("ann"), null);
            // Uses the constructor that takes the three services directly; the container-based
            // constructor is exercised in the last test.
            _facade = new SettingsFacade(_settings, _audit, _instruments, TaskScheduler.Default, new FacadeActionManager());
        }

        [Fact]
        public async Task UserSettings_AreReadAndWrittenForTheCurrentUser()
        {
            var settings = new UserSettings();
            _settings.GetUserSettings("ann").Returns(settings);

            Assert.Same(settings, await _facade.GetUserSettings());
            // The service's UpdateUserSettings is not configured, so this true comes from the
            // facade, and Received(1) confirms the single call with "ann".
            Assert.True(await _facade.UpdateUserSettings(settings));
            _settings.Received(1).UpdateUserSettings("ann", settings);
        }

        [Fact]
        public async Task ApplicationSettings_SavedWithTheLogFlagPassedToTheInstrumentService_ServiceSideUpdatesRaised()
        {
            // The flag is set to true so the instrument-service check below tells a pass-through
            // apart from the default false.
            var settings = new ApplicationSettings { GenerateIntrumentCommunicationLog = true };
            _settings.GetApplicationSettings().Returns(settings);
            var raised = Wait.For<GenericEvent<bool>>(h => _facade.UpdateApplicationSettingsEvent += h);

            // Raising the service event must make the facade raise UpdateApplicationSettingsEvent;
            // awaiting it fails the test after the Wait timeout if it never comes.
            _settings.ApplicationSettingsUpdated += Raise.Event<EventHandler<ApplicationSettings>>(_settings, settings);
            await raised;
            Assert.Same(settings, await _facade.GetApplicationSettings());
            Assert.True(await _facade.UpdateApplicationSettings(settings));
            _settings.Received(1).SaveApplicationSettings(settings);
            _instruments.Received(1).SetGenerateInstrumentCommunicationsLog(true);
        }

        [Fact]
        public async Task DefaultInstrument_IsReadAndSetForTheCurrentUser()
        {
            var instrument = new Instrument();
            _settings.GetDefaultInstrumentForUser("ann").Returns(instrument);
            _settings.SetDefaultInstrumentForUser("ann", "S1").Returns(true);

            Assert.Same(instrument, await _facade.GetCurrentUserDefaultInstrument());
            Assert.True(await _facade.SetCurrentUserDefaultInstrument("S1"));
        }

        [Fact]
        public async Task UsersAndGroups_ComeFromAndGoToTheService()
        {
            var users = new List<User>();
            var groups = new List<UserGroup>();
            var privileges = new List<Privilege>();
            var group = new UserGroup();
            var groupId = Guid.NewGuid();
            _settings.GetUsers().Returns(users);
            _settings.GetUserGroups().Returns(groups);
            _settings.GetPrivileges().Returns(privileges);
            _settings.AddUserGroup(group).Returns(true);
            _settings.UpdateUserGroup(group).Returns(true);
            _settings.RemoveUserGroup(groupId).Returns(true);

            Assert.Same(users, await _facade.GetUsers());
            Assert.Same(groups, await _facade.GetUserGroups());
            Assert.Same(privileges, await _facade.GetPrivileges());
            Assert.True(await _facade.AddUserGroup(group));
            Assert.True(await _facade.UpdateUserGroup(group));
            Assert.True(await _facade.RemoveUserGroup(groupId));
        }

        [Fact]
        public async Task PlateAdapters_AreReadAndLinked()
        {
            var adapters = new List<PlateAdapter>();
            var adapterId = Guid.NewGuid();
            var templateIds = new[] { Guid.NewGuid() };
            _settings.GetPlateAdapters().Returns(adapters);

            Assert.Same(adapters, await _facade.GetPlateAdapters());
            _facade.UpdateAdapterPlateTemplateLinks(adapterId, templateIds);
            _settings.Received(1).UpdateAdapterPlateTemplateLinks(adapterId, templateIds);
        }

        [Fact]
        public async Task PlateTemplates_AreManagedWithTheirAuditMessages()
        {
            var template = new PlateTemplate { Id = Guid.NewGuid() };
            var other = new PlateTemplate();
            var templates = new List<PlateTemplate> { template, other };
            var type = new InstrumentType();
            _settings.GetPlateTemplates().Returns(templates);
            // Arg.Any lets the stub answer true whatever message the facade builds; the exact
            // message is checked afterwards with Received.
            _settings.RemovePlateTemplate(template.Id, Arg.Any<string>()).Returns(true);
            _settings.GetDefaultPlateTemplate("ann", type).Returns(template);

            Assert.Same(templates, await _facade.GetPlateTemplates());
            Assert.True(await _facade.AddPlateTemplate(template));
            Assert.True(await _facade.UpdatePlateTemplate(template));
            Assert.True(await _facade.UpdatePlateTemplates(templates));
            Assert.True(await _facade.DeletePlateTemplate(template));
            // The user name is given explicitly here rather than taken from the principal, so
            // "bob" must reach the service as is.
            Assert.True(await _facade.SetDefaultPlateTemplate("bob", template));
            Assert.Same(template, await _facade.GetCurrentUserDefaultPlateTemplate(type));
            _settings.Received(1).AddPlateTemplate(template, "Added a plate template");
            // Two calls for template: one from UpdatePlateTemplate and one from
            // UpdatePlateTemplates, which passes each list element to the service separately, so
            // other is updated once.
            _settings.Received(2).UpdatePlateTemplate(template);
            _settings.Received(1).UpdatePlateTemplate(other);
            // The ID is the Guid's default text form upper-cased, for example
            // 3f2504e0-4f89-11d3-9a0c-0305e82c3301 gives "Deleted plate template. ID:
            // 3F2504E0-4F89-11D3-9A0C-0305E82C3301".
            _settings.Received(1).RemovePlateTemplate(template.Id, "Deleted plate template. ID: " + template.Id.ToString().ToUpper());
            _settings.Received(1).SetDefaultPlateTemplate("bob", template);
        }

        [Fact]
        public async Task InstrumentTypes_ComeFromTheService()
        {
            var types = new List<InstrumentType>();
            _settings.GetInstrumentTypes().Returns(types);

            Assert.Same(types, await _facade.GetInstrumentTypes());
        }

        [Fact]
        public async Task KFactors_AreReadAddedUpdatedAndDeletedById()
        {
            var factor = new KFactor { Id = Guid.NewGuid() };
            var factors = new List<KFactor>();
            _settings.GetKFactors().Returns(factors);

            Assert.Same(factors, await _facade.GetKFactors());
            Assert.True(await _facade.AddKFactor(factor));
            Assert.True(await _facade.UpdateKFactor(factor));
            Assert.True(await _facade.DeleteKFactor(factor));
            _settings.Received(1).AddKFactor(factor);
            _settings.Received(1).UpdateKFactor(factor);
            // Deletion sends only the factor's Id to RemoveKFactor, not the factor object.
            _settings.Received(1).RemoveKFactor(factor.Id);
        }

        [Fact]
        public async Task KFactors_ServiceThrows_GivesFalse()
        {
            var factor = new KFactor();
            // WhenForAnyArgs makes each K-factor call throw whatever the argument; the asserts
            // below show the facade turns the exception into false.
            _settings.WhenForAnyArgs(s => s.AddKFactor(default)).Throw(new InvalidOperationException());
            _settings.WhenForAnyArgs(s => s.UpdateKFactor(default)).Throw(new InvalidOperationException());
            _settings.WhenForAnyArgs(s => s.RemoveKFactor(default)).Throw(new InvalidOperationException());

            Assert.False(await _facade.AddKFactor(factor));
            Assert.False(await _facade.UpdateKFactor(factor));
            Assert.False(await _facade.DeleteKFactor(factor));
        }

        [Fact]
        public async Task AuditTrail_FiltersArePassedOn()
        {
            var userId = Guid.NewGuid();
            var types = new List<AuditTrailRecordType>();
            var after = new DateTime(2026, 1, 1);
            var before = new DateTime(2026, 2, 1);
            var selection = new Dictionary<Guid, AuditTrailRecordType>();
            var records = new AuditTrailRecordModel();
            var xml = new XmlRecordModel();
            _audit.GetAuditTrailRecords(userId, types, after, before).Returns(records);
            _audit.GetXmlStringFromAuditTrailRecords(selection).Returns(xml);

            // The stubs match only these exact filter objects and values, so getting the same
            // records back proves all four filters reached the service unchanged.
            Assert.Same(records, await _facade.GetAuditTrailRecords(userId, types, after, before));
            Assert.Same(xml, await _facade.GetXmlStringFromAuditTrailRecords(selection));
        }

        [Fact]
        public void Cloud_AnswersComeFromTheService()
        {
            _settings.IsCloudSessionsEnabled().Returns(true);
            // The stub answers only for the argument true, so the assert also checks that the
            // facade passes the flag on.
            _settings.GetCloudUrl(true).Returns("sessions/data.xml");

            Assert.True(_facade.IsCloudSessionsEnabled());
            Assert.Equal("sessions/data.xml", _facade.GetCloudUrl(true));
        }

        [Fact]
        public async Task FacadeFromContainer_UsesTheServicesItExports()
        {
            var container = Substitute.For<IContainer>();
            // Each GetExportedValue<T> is stubbed to return the same substitutes the other tests
            // use, so the Received checks on them work for this facade too.
            container.GetExportedValue<ISettingsService>().Returns(_settings);
            container.GetExportedValue<IAuditTrailService>().Returns(_audit);
            container.GetExportedValue<IInstrumentService>().Returns(_instruments);
            var facade = new SettingsFacade(container, TaskScheduler.Default, new FacadeActionManager());
            var settings = new ApplicationSettings();

            Assert.True(await facade.UpdateApplicationSettings(settings));
            _settings.Received(1).SaveApplicationSettings(settings);
            // A freshly constructed ApplicationSettings is saved here, and the test expects false
            // to be passed on as the log flag.
            _instruments.Received(1).SetGenerateInstrumentCommunicationsLog(false);
        }
    }
}
