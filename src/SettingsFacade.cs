/*
 * Exposes settings, user-group, plate-template, K-factor and audit-trail operations as tasks, each
 * wrapping one call into the settings, instrument or audit-trail service. Most public methods
 * derive an integer action id from the hash of the operation name. They wrap the service call in a
 * delegate and pass the id, the delegate, that operation's event and false to the base class's
 * CreateAndStartTask. Methods that need the current user take the name from
 * Thread.CurrentPrincipal. A few members call the service directly and return synchronously. The
 * constructor subscribes to the settings service's ApplicationSettingsUpdated and Dispose removes
 * that subscription.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.Facade
{
	public class SettingsFacade: FacadeBase, ISettingsFacade
	{
		/// <summary>
		/// Used only by the two audit-trail queries; the other operations go through
		/// SettingsService or InstrumentService.
		/// </summary>
		private readonly IAuditTrailService _auditTrailService;

		/// <summary>
		/// Resolves the three services from the container and chains to the explicit constructor,
		/// so both paths end up with the same subscription.
		/// </summary>
		public SettingsFacade(IContainer container, TaskScheduler taskScheduler, IFacadeActionManager manager)
			: this(container.GetExportedValue<ISettingsService>(),
				   container.GetExportedValue<IAuditTrailService>(),
				   container.GetExportedValue<IInstrumentService>(),
				   taskScheduler,
				   manager)
		{
		}

		public SettingsFacade(ISettingsService settingsService, IAuditTrailService auditTrailService, IInstrumentService instrumentService, TaskScheduler taskScheduler, IFacadeActionManager manager)
			: base(manager, taskScheduler)
		{
			this.SettingsService = settingsService;
			this.InstrumentService = instrumentService;
			this._auditTrailService = auditTrailService;
			// The service's event list then holds a reference to this facade until Dispose removes
			// the handler, so a facade that is never disposed stays reachable from the service. A
			// null settingsService throws here.
			this.SettingsService.ApplicationSettingsUpdated += SettingsServiceOnApplicationSettingsUpdated;
		}

		/// <summary>
		/// Set once in the constructor; the private setters keep derived classes from swapping the
		/// service after the handler is attached.
		/// </summary>
		protected ISettingsService SettingsService { get; private set; }
		protected IInstrumentService InstrumentService { get; private set; }

		/// <summary>
		/// Each task-based operation below passes its own event to CreateAndStartTask.
		/// UpdatePlateTemplates reuses UpdatePlateTemplateEvent, and the service's settings-updated
		/// notification is also forwarded through UpdateApplicationSettingsEvent.
		/// </summary>
		public event EventHandler<GenericEvent<UserSettings>> GetUserSettingsEvent;

		public event EventHandler<GenericEvent<ApplicationSettings>> GetApplicationSettingsEvent;

		public event EventHandler<GenericEvent<bool>> UpdateUserSettingsEvent;

		public event EventHandler<GenericEvent<bool>> UpdateApplicationSettingsEvent;

		public event EventHandler<GenericEvent<Instrument>> GetCurrentUserDefaultInstrumentEvent;

		public event EventHandler<GenericEvent<bool>> SetCurrentUserDefaultInstrumentEvent;

		public event EventHandler<GenericEvent<IEnumerable<User>>> GetUsersEvent;

		public event EventHandler<GenericEvent<IEnumerable<UserGroup>>> GetUserGroupsEvent;

		public event EventHandler<GenericEvent<IEnumerable<Privilege>>> GetPrivilegesEvent;

		public event EventHandler<GenericEvent<bool>> RemoveUserGroupEvent;

		public event EventHandler<GenericEvent<bool>> UpdateUserGroupEvent;

		public event EventHandler<GenericEvent<bool>> AddUserGroupEvent;

		public event EventHandler<GenericEvent<IEnumerable<PlateAdapter>>> GetPlateAdaptersEvent;

		public event EventHandler<GenericEvent<IEnumerable<PlateTemplate>>> GetPlateTemplatesEvent;

		public event EventHandler<GenericEvent<bool>> SetDefaultPlateTemplateEvent;

		public event EventHandler<GenericEvent<PlateTemplate>> GetDefaultPlateTemplateEvent;

		public event EventHandler<GenericEvent<bool>> UpdatePlateTemplateEvent;

		public event EventHandler<GenericEvent<bool>> AddPlateTemplateEvent;

		public event EventHandler<GenericEvent<bool>> DeletePlateTemplateEvent;

		public event EventHandler<GenericEvent<IEnumerable<InstrumentType>>> GetInstrumentTypesEvent;

		public event EventHandler<GenericEvent<bool>> UpdateKFactorEvent;
		public event EventHandler<GenericEvent<bool>> AddKFactorEvent;
		public event EventHandler<GenericEvent<bool>> DeleteKFactorEvent;
		public event EventHandler<GenericEvent<IEnumerable<KFactor>>> GetKFactorsEvent;

		public event EventHandler<GenericEvent<AuditTrailRecordModel>> GetAuditTrailRecordsEvent;
		public event EventHandler<GenericEvent<XmlRecordModel>> GetXmlStringFromAuditTrailRecordsEvent;

		public Task<UserSettings> GetUserSettings()
		{
			// The id depends only on the name, so two calls to this method produce the same id,
			// unlike the update methods, which add a Guid hash.
			int actionId = "GetUserSettings".GetHashCode();
			Func<UserSettings> action = () =>
			{
				// The principal is read inside the delegate, so the name comes from the thread
				// that runs the task, not necessarily the caller's thread.
				string user = Thread.CurrentPrincipal.Identity.Name;
				return this.SettingsService.GetUserSettings(user);
			};

			return this.CreateAndStartTask(actionId, action, this.GetUserSettingsEvent, false);
		}

		public Task<bool> UpdateUserSettings(UserSettings settings)
		{
			// Need the guid here to prevent problems when the UI is requesting a settings update on two different threads
			int actionId = "UpdateUserSettings".GetHashCode() + Guid.NewGuid().GetHashCode();
			// Returns true whenever the service call returns; a failure surfaces as an exception
			// from the delegate, not as false.
			Func<bool> action = () =>
			{
				string user = Thread.CurrentPrincipal.Identity.Name;
				this.SettingsService.UpdateUserSettings(user, settings);
				return true;
			};

			return this.CreateAndStartTask(actionId, action, this.UpdateUserSettingsEvent, false);
		}

		public Task<ApplicationSettings> GetApplicationSettings()
		{
			int actionId = "GetApplicationSettings".GetHashCode();
			Func<ApplicationSettings> action = () =>
			{
				return this.SettingsService.GetApplicationSettings();
			};

			return CreateAndStartTask(actionId, action, this.GetApplicationSettingsEvent, false);
		}

		public Task<bool> UpdateApplicationSettings(ApplicationSettings settings)
		{
			// Need the guid here to prevent problems when the UI is requesting a settings update on two different threads
			int actionId = "UpdateApplicationSettings".GetHashCode() + Guid.NewGuid().GetHashCode();
			Func<bool> action = () =>
			{
				// Settings are saved before the logging flag is applied, so if the save throws,
				// the instrument service's flag is left unchanged.
				this.SettingsService.SaveApplicationSettings(settings);
				// The logging flag follows whatever the settings object holds when the task runs.
				this.InstrumentService.SetGenerateInstrumentCommunicationsLog(settings.GenerateIntrumentCommunicationLog);
				return true;
			};

			return this.CreateAndStartTask(actionId, action, this.UpdateApplicationSettingsEvent, false);
		}

		public Task<Instrument> GetCurrentUserDefaultInstrument()
		{
			int actionId = "GetCurrentUserDefaultInstrument".GetHashCode();
			Func<Instrument> action = () =>
			{
				string userSid = Thread.CurrentPrincipal.Identity.Name;
				return SettingsService.GetDefaultInstrumentForUser(userSid);
			};

			return CreateAndStartTask(actionId, action, GetCurrentUserDefaultInstrumentEvent, false);
		}

		/// <summary>
		/// Unlike the other current-user methods, this reads the principal on the calling thread
		/// before any task starts, then delegates to GetDefaultPlateTemplate with that name.
		/// </summary>
		public Task<PlateTemplate> GetCurrentUserDefaultPlateTemplate(InstrumentType iType)
		{
			string user = Thread.CurrentPrincipal.Identity.Name;
			return GetDefaultPlateTemplate(user, iType);
		}

		public Task<bool> SetCurrentUserDefaultInstrument(string serialNumber)
		{
			int actionId = "SetCurrentUserDefaultInstrument".GetHashCode();
			Func<bool> action = () =>
			{
					string userSid = Thread.CurrentPrincipal.Identity.Name;
					// Passes on the service's own bool, whereas SetDefaultPlateTemplate returns
					// true unconditionally once its call returns.
					return this.SettingsService.SetDefaultInstrumentForUser(userSid, serialNumber);
			};

			return CreateAndStartTask(actionId, action, SetCurrentUserDefaultInstrumentEvent, false);
		}

		public Task<IEnumerable<User>> GetUsers()
		{

			int actionId = "GetUsers".GetHashCode();
			Func<IEnumerable<User>> action = () =>
			{
				return this.SettingsService.GetUsers();
			};

			return CreateAndStartTask(actionId, action, this.GetUsersEvent, false);
		}

		public Task<IEnumerable<UserGroup>> GetUserGroups()
		{
			int actionId = "GetUserGroups".GetHashCode();
			Func<IEnumerable<UserGroup>> action = () =>
			{
				return this.SettingsService.GetUserGroups();
			};

			return CreateAndStartTask(actionId, action, this.GetUserGroupsEvent, false);
		}

		public Task<IEnumerable<Privilege>> GetPrivileges()
		{
			int actionId = "GetPrivileges".GetHashCode();
			Func<IEnumerable<Privilege>> action = () =>
			{
				return this.SettingsService.GetPrivileges();
			};

			return CreateAndStartTask(actionId, action, this.GetPrivilegesEvent, false);
		}

		/// <summary>
		/// The id ignores the group id, so removing two different groups gives the same action id,
		/// as do AddUserGroup and UpdateUserGroup for different groups.
		/// </summary>
		public Task<bool> RemoveUserGroup(Guid id)
		{
			int actionId = "RemoveUserGroup".GetHashCode();
			Func<bool> action = () =>
			{
				return this.SettingsService.RemoveUserGroup(id);
			};

			return CreateAndStartTask(actionId, action, this.RemoveUserGroupEvent, false);
		}

		public Task<bool> AddUserGroup(UserGroup userGroup)
		{
			int actionId = "AddUserGroup".GetHashCode();
			Func<bool> action = () =>
			{
				return this.SettingsService.AddUserGroup(userGroup);
			};

			return CreateAndStartTask(actionId, action, this.AddUserGroupEvent, false);
		}

		public Task<bool> UpdateUserGroup(UserGroup userGroup)
		{
			int actionId = "UpdateUserGroup".GetHashCode();
			Func<bool> action = () =>
			{
				return this.SettingsService.UpdateUserGroup(userGroup);
			};

			return CreateAndStartTask(actionId, action, this.UpdateUserGroupEvent, false);
		}

		public Task<IEnumerable<PlateAdapter>> GetPlateAdapters()
		{
			int actionId = "GetPlateAdapters".GetHashCode();
			Func<IEnumerable<PlateAdapter>> action = () =>
			{
				return this.SettingsService.GetPlateAdapters();
			};

			return CreateAndStartTask(actionId, action, this.GetPlateAdaptersEvent, false);
		}

		/// <summary>
		/// Runs synchronously on the caller's thread with no task, action id or event; exceptions
		/// from the service reach the caller directly.
		/// </summary>
		public void UpdateAdapterPlateTemplateLinks(Guid adapterId, IEnumerable<Guid> plateTemplateIds)
		{
			SettingsService.UpdateAdapterPlateTemplateLinks(adapterId, plateTemplateIds);
		}

		public Task<IEnumerable<PlateTemplate>> GetPlateTemplates()
		{
			int actionId = "GetPlateTemplates".GetHashCode();
			Func<IEnumerable<PlateTemplate>> action = () =>
			{
				return this.SettingsService.GetPlateTemplates();
			};

			return CreateAndStartTask(actionId, action, this.GetPlateTemplatesEvent, false);
		}

		public Task<bool> SetDefaultPlateTemplate(string userSid, PlateTemplate template)
		{
			int actionId = "SetDefaultPlateTemplate".GetHashCode();
			Func<bool> action = () =>
			{
				this.SettingsService.SetDefaultPlateTemplate(userSid, template);
				return true;
			};

			return CreateAndStartTask(actionId, action, this.SetDefaultPlateTemplateEvent, false);
		}


		/// <summary>
		/// A null instrumentType, the default, is passed to the service as is.
		/// </summary>
		public Task<PlateTemplate> GetDefaultPlateTemplate(string userSid, InstrumentType instrumentType = null)
		{
			int actionId = "GetDefaultPlateTemplate".GetHashCode();
			Func<PlateTemplate> action = () =>
			{
				return this.SettingsService.GetDefaultPlateTemplate(userSid, instrumentType);
			};

			return CreateAndStartTask(actionId, action, this.GetDefaultPlateTemplateEvent, false);
		}

		public Task<bool> UpdatePlateTemplate(PlateTemplate plateTemplate)
		{
			int actionId = "UpdatePlateTemplate".GetHashCode();
			Func<bool> action = () =>
			{
				this.SettingsService.UpdatePlateTemplate(plateTemplate);
				return true;
			};

			return CreateAndStartTask(actionId, action, this.UpdatePlateTemplateEvent, false);
		}

		/// <summary>
		/// Shares UpdatePlateTemplate's event but uses a distinct action id. An empty list returns
		/// true after no service calls. If one update throws, the templates before it stay updated
		/// and the rest are skipped; a null list throws inside the delegate.
		/// </summary>
		public Task<bool> UpdatePlateTemplates(List<PlateTemplate> plateTemplates)
		{
			int actionId = "UpdatePlateTemplates".GetHashCode();
			Func<bool> action = () =>
			{
				foreach (var template in plateTemplates)
				{
					this.SettingsService.UpdatePlateTemplate(template);
				}

				return true;
			};

			return CreateAndStartTask(actionId, action, this.UpdatePlateTemplateEvent, false);
		}

		public Task<bool> AddPlateTemplate(PlateTemplate plateTemplate)
		{
			int actionId = "AddPlateTemplate".GetHashCode();
			Func<bool> action = () =>
			{
				// The description text is fixed for every template added.
				this.SettingsService.AddPlateTemplate(plateTemplate, "Added a plate template");
				return true;
			};

			return CreateAndStartTask(actionId, action, this.AddPlateTemplateEvent, false);
		}

		public Task<bool> DeletePlateTemplate(PlateTemplate plateTemplate)
		{
			int actionId = "DeletePlateTemplate".GetHashCode();
			Func<bool> action = () =>
			{
				// The template's Id goes to the service both as the key and, upper-cased, in the
				// description text. A null template throws inside the delegate before the service
				// is called.
				return SettingsService.RemovePlateTemplate(plateTemplate.Id, "Deleted plate template. ID: " + plateTemplate.Id.ToString().ToUpper());
			};

			return CreateAndStartTask(actionId, action, this.DeletePlateTemplateEvent, false);
		}

		public Task<IEnumerable<InstrumentType>> GetInstrumentTypes()
		{
			int actionId = "GetInstrumentTypes".GetHashCode();
			Func<IEnumerable<InstrumentType>> action = () =>
			{
				return this.SettingsService.GetInstrumentTypes();
			};

			return CreateAndStartTask(actionId, action, this.GetInstrumentTypesEvent, false);
		}

		public Task<IEnumerable<KFactor>> GetKFactors()
		{
			int actionId = "GetKFactors".GetHashCode();
			Func<IEnumerable<KFactor>> action = () =>
			{
				return this.SettingsService.GetKFactors();
			};

			return CreateAndStartTask(actionId, action, this.GetKFactorsEvent, false);
		}

		public Task<bool> AddKFactor(KFactor kFactor)
		{
			int actionId = "AddKFactor".GetHashCode();
			Func<bool> action = () =>
			{
				// Any exception from the service, whatever its type, becomes a false result, so
				// callers of the K-factor methods see failure as false, not as a faulted call.
				// DeleteKFactor and UpdateKFactor follow the same pattern.
				try
				{
					this.SettingsService.AddKFactor(kFactor);
				}
				catch
				{
					return false;
				}
				
				return true;
			};

			return CreateAndStartTask(actionId, action, this.AddKFactorEvent, false);
		}

		public Task<bool> DeleteKFactor(KFactor kFactor)
		{
			int actionId = "DeleteKFactor".GetHashCode();
			Func<bool> action = () =>
			{
				try
				{
					// kFactor.Id is read inside the try, so a null kFactor also yields false and
					// no exception.
					this.SettingsService.RemoveKFactor(kFactor.Id);
				}
				catch
				{
					return false;
				}

				return true;
			};

			return CreateAndStartTask(actionId, action, this.DeleteKFactorEvent, false);
		}

		public Task<bool> UpdateKFactor(KFactor kFactor)
		{
			int actionId = "UpdateKFactor".GetHashCode();
			Func<bool> action = () =>
			{
				try
				{
					this.SettingsService.UpdateKFactor(kFactor);
				}
				catch
				{
					return false;
				}

				return true;
			};

			return CreateAndStartTask(actionId, action, this.UpdateKFactorEvent, false);
		}

		public Task<AuditTrailRecordModel> GetAuditTrailRecords(Guid? userId, IList<AuditTrailRecordType> recordTypes, DateTime? afterDate, DateTime? beforeDate)
		{
			// Each absent filter contributes 0, so with only afterDate set the id is the name hash
			// plus that date's hash. For a List<T>, the list term is the reference-based object
			// hash. Two different list instances with the same record types therefore usually
			// yield different ids.
			int actionId = "GetAuditTrailRecords".GetHashCode() +
							(!userId.HasValue ? 0 : userId.GetHashCode()) +
							(recordTypes == null ? 0 : recordTypes.GetHashCode()) +
							(!afterDate.HasValue ? 0 : afterDate.GetHashCode()) +
							(!beforeDate.HasValue ? 0 : beforeDate.GetHashCode());
			Func<AuditTrailRecordModel> action = () =>
			{
				return _auditTrailService.GetAuditTrailRecords(userId, recordTypes, afterDate, beforeDate);
			};

			return CreateAndStartTask(actionId, action, this.GetAuditTrailRecordsEvent, false);
		}

		public Task<XmlRecordModel> GetXmlStringFromAuditTrailRecords(IDictionary<Guid, AuditTrailRecordType> records)
		{
			// The dictionary term is likewise its own GetHashCode, reference-based for
			// Dictionary<TKey,TValue>. A null records argument throws here, on the caller's
			// thread, before any task is created.
			int actionId = "GetXmlStringFromAuditTrailRecords".GetHashCode() + records.GetHashCode();
			Func<XmlRecordModel> action = () =>
			{
				return _auditTrailService.GetXmlStringFromAuditTrailRecords(records);
			};

			return CreateAndStartTask(actionId, action, this.GetXmlStringFromAuditTrailRecordsEvent, false);
		}

		/// <summary>
		/// Synchronous pass-through to the settings service; no task or event is involved, and the
		/// same holds for GetCloudUrl.
		/// </summary>
		public bool IsCloudSessionsEnabled()
		{
			return this.SettingsService.IsCloudSessionsEnabled();
		}

		public string GetCloudUrl(bool includeDataFileName = false)
		{
			return this.SettingsService.GetCloudUrl(includeDataFileName);
		}

		/// <summary>
		/// Releases unmanaged and - optionally - managed resources.
		/// </summary>
		/// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
		protected override void Dispose(bool disposing)
		{
			// The unsubscribe runs only once and only for an explicit dispose. base.Dispose is
			// still called on every path, including repeat calls and finalizer calls.
			if (!this._disposed)
			{
				if (disposing)
				{
					if (this.SettingsService != null)
					{
						this.SettingsService.ApplicationSettingsUpdated -= this.SettingsServiceOnApplicationSettingsUpdated;
					}
				}
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// The ApplicationSettings argument is ignored. Listeners receive a new
		/// GenericEvent&lt;bool&gt; on UpdateApplicationSettingsEvent, the same event that
		/// UpdateApplicationSettings hands to CreateAndStartTask, so they must re-read the settings
		/// themselves.
		/// </summary>
		private void SettingsServiceOnApplicationSettingsUpdated(object sender, ApplicationSettings applicationSettings)
		{
			// HandleEvent reads the field once, so a listener leaving on another thread cannot
			// make it invoke null.
			this.HandleEvent(this, new GenericEvent<bool>(), this.UpdateApplicationSettingsEvent);
		}
	}
}
