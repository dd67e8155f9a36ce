using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.Facade
{
    /// <summary>
    /// Facade class for instrument-related functionality.
    /// </summary>
    public class InstrumentFacade : FacadeBase, IInstrumentFacade
    {
        /// <summary>
        /// Instrument service.
        /// </summary>
        private IInstrumentService _service;

        /// <summary>
        /// Each key is a caller's Guid and each value is the serial of the instrument that caller
        /// is interested in. A Guid holds at most one serial.
        /// </summary>
        private Dictionary<Guid, string> _instrumentInterest = new Dictionary<Guid, string>();

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="container">Container from which to get exported imports.</param>
        /// <param name="taskScheduler">Scheduler to use for future tasks.</param>
        /// <param name="manager">Manager for unexpected errors.</param>
        public InstrumentFacade(IContainer container, TaskScheduler taskScheduler, IFacadeActionManager manager)
            : this(container.GetExportedValue<IInstrumentService>(), taskScheduler, manager)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="service">Instrument service.</param>
        /// <param name="taskScheduler">Scheduler to use for future tasks.</param>
        /// <param name="manager">Manager for unexpected errors.</param>
        public InstrumentFacade(IInstrumentService service, TaskScheduler taskScheduler, IFacadeActionManager manager)
            : base(manager, taskScheduler)
        {
            _service = service;
            // These subscriptions keep this facade reachable from the service until Dispose
            // removes them. Dispose must unhook the same six handlers.
            _service.InstrumentInfoUpdate += _service_InstrumentInfoUpdate;
            _service.InstrumentError += _service_InstrumentError;
            _service.InstrumentProcedure += _service_InstrumentProcedure;
            _service.InstrumentUpdated += _service_InstrumentUpdated;
            _service.AbortFromInstrument += _service_AbortFromInstrument;
            _service.FirmwareUpdateRequired += _service_FirmwareUpdateRequired;
            // Exposes the service's response stream as it is, with no extra scheduling added by
            // the facade.
            Responses = _service.Responses;

            // The facade is marked active only after all handlers are attached and Responses is
            // set.
            IsActive = true;
        }

        public event EventHandler<InstrumentInfoEventArgs> InstrumentInfoUpdate;
        public event EventHandler<CommunicationMessageEventArgs> InstrumentError;
        public event EventHandler<InstrumentProcedureEventArgs> InstrumentProcedure;
        public event EventHandler<Instrument> InstrumentUpdated;
        public event EventHandler<GenericEvent<string>> RemoveInstrumentEvent;
        public event EventHandler<GenericEvent<bool>> RenameInstrumentEvent;
        public event EventHandler<GenericEvent<Instrument>> GetInstrumentEvent;
        public event EventHandler<GenericEvent<IEnumerable<Instrument>>> GetKnownInstrumentsEvent;
        public event EventHandler<GenericEvent<IEnumerable<InstrumentInfo>>> GetConnectedInstrumentsEvent;
        public event EventHandler<GenericEvent<bool>> InitializeConnectionEvent;
        public event EventHandler<GenericEvent<bool>> CloseConnectionEvent;
        public event EventHandler<GenericEvent<bool>> ExecuteInstrumentProcedureEvent;
        public event EventHandler<string> AbortFromInstrumentEvent;
        public event EventHandler<GenericEvent<bool>> TryInstrumentReconnectionEvent;
        public event EventHandler<FirmwareUpdateRequiredEventArgs> FirmwareUpdateRequiredEvent;

        /// <summary>
        /// Communication response data stream. First item is the instrument serial number, second item is the communication response.
        /// </summary>
        public IObservable<Tuple<string, IResponse>> Responses { get; private set; }

        /// <summary>
        /// Gets all known instruments.
        /// </summary>
        /// <returns>Task with collection of all known instruments.</returns>
        public Task<IEnumerable<Instrument>> GetKnownInstruments()
        {
            // Every call to this method gets the same id, because the id comes only from the
            // method name; the string hash is built in and the same for each call within one run.
            var taskId = "GetKnownInstruments".GetHashCode();
            Func<IEnumerable<Instrument>> func = () => { return _service.GetInstruments(true, false); };

            return CreateAndStartTask(taskId, func, GetKnownInstrumentsEvent, false);
        }

        /// <summary>
        /// Gets known instruments that are currently connected.
        /// </summary>
        /// <returns>Task with collection of all connected instruments.</returns>
        public Task<IEnumerable<InstrumentInfo>> GetConnectedInstruments()
        {
            var taskId = "GetConnectedInstruments".GetHashCode();

            Func<IEnumerable<InstrumentInfo>> func = () => { return _service.AvailableInstruments; };

            return CreateAndStartTask(taskId, func, GetConnectedInstrumentsEvent, false);
        }
        
        /// <summary>
        /// Removes a known instrument given a serial number.
        /// </summary>
        /// <param name="serialNumber">Instrument serial number.</param>
        /// <returns>Task contain result serial number.</returns>
        public Task<string> RemoveInstrument(string serialNumber)
        {
            // The task id adds the operation name's hash to the serial number's hash, so the same
            // operation on the same serial gets the same id. A null serialNumber throws here, on
            // the caller's thread, before any task is created.
            var taskId = "RemoveInstrument".GetHashCode() + serialNumber.GetHashCode();

            Func<string> func = () =>
            {
                _service.RemoveInstrument(serialNumber);
                return serialNumber;
            };

            return CreateAndStartTask(taskId, func, RemoveInstrumentEvent, false);
        }

        /// <summary>
        /// Renames an instrument.
        /// </summary>
        /// <param name="serialNumber">Serial number of the instrument to rename.</param>
        /// <param name="newName">The newInstrument name.</param>
        /// <returns>Task containing true once the rename has been performed.</returns>
        public Task<bool> RenameInstrument(string serialNumber, string newName)
        {
            // The id hashes only the serial number, not the new name, so two renames of one
            // instrument to different names get the same id.
            var taskId = "RenameInstrument".GetHashCode() + serialNumber.GetHashCode();

            Func<bool> func = () =>
            {
                _service.RenameInstrument(serialNumber, newName);
                return true;
            };

            return CreateAndStartTask(taskId, func, RenameInstrumentEvent, false);
        }

        /// <summary>
        /// Returns an Instrument for the provided serialNumber.
        /// </summary>
        /// <param name="serialNumber">Instrument's serial number.</param>
        /// <returns>Instrument object.</returns>
        public Task<Instrument> GetInstrument(string serialNumber)
        {
            var taskId = "GetInstrument".GetHashCode() + serialNumber.GetHashCode();

            Func<Instrument> func = () =>
             {
                 return _service.GetInstrument(serialNumber);
            };

            return CreateAndStartTask(taskId, func, GetInstrumentEvent, false);
        }

        /// <summary>
        /// Polls the instruments immediately.
        /// </summary>
        public void PollNow()
        {
            // This task is started directly on the default scheduler, not through
            // CreateAndStartTask. No task is returned, no event is raised, and no one observes an
            // exception thrown by PollNow.
            Task.Factory.StartNew(() =>
            {
                _service.PollNow();
            });
        }

        /// <summary>
        /// Initiate simulator connection.
        /// </summary>
        /// <param name="serialNumber">Instrument's serial number.</param>
        /// <returns>True if connect is successful, false otherwise.</returns>
        public Task<bool> ConnectSimulator(string serialNumber)
        {
            var taskId = "ConnectSimulator".GetHashCode() + serialNumber.GetHashCode();

            Func<bool> func = () =>
            {
                return _service.ConnectSimulator(serialNumber);
            };

            // No completion event is passed here, so a caller learns the result only from the
            // returned task.
            return CreateAndStartTask(taskId, func, null, false);
        }

        /// <summary>
        /// Returns the beam type.
        /// </summary>
        /// <param name="serialNumber">Instrument serial number.</param>
        public Tuple<bool, BeamType> GetBeamType(string serialNumber)
        {
            // With no engine for this serial, the method returns false with BeamType.Linear.
            // Callers must check the bool before using the beam type.
            var engine = _service.GetExistingEngine(serialNumber, false);
            if (engine != null)
                return engine.GetBeamType();
            else
                return new Tuple<bool, BeamType>(false, BeamType.Linear);
        }

        /// <summary>
        /// Initialize connection to the instrument.
        /// </summary>
        /// <param name="serialNumber">Instrument serial number to connect to.</param>
        /// <returns>Task containing true if initializing connection to the instrument succeeded.</returns>
        public Task<bool> InitializeConnection(string serialNumber)
        {
            var taskId = "InitializeConnection".GetHashCode() + serialNumber.GetHashCode();

            Func<bool> func = () =>
            {
                return _service.InitializeConnection(serialNumber);
            };

            return CreateAndStartTask(taskId, func, InitializeConnectionEvent, false);
        }

        /// <summary>
        /// Closes connection to the instrument.
        /// </summary>
        /// <param name="serialNumber">Instrument serial number to disconnect.</param>
        /// <param name="forceClose">True to force closing the connection.</param>
        /// <returns>A task with a boolean representing success of the close operation.</returns>
        public Task<bool> CloseConnection(string serialNumber, bool forceClose = false)
        {
            var taskId = "CloseConnection".GetHashCode() + serialNumber.GetHashCode();

            Func<bool> func = () =>
            {
                return _service.CloseConnection(serialNumber, forceClose);
            };

            return CreateAndStartTask(taskId, func, CloseConnectionEvent, false);
        }

        /// <summary>
        /// Executes a procedure on the instrument
        /// </summary>
        /// <param name="instrumentSerial">Serial number of the instrument for procedure execution.</param>
        /// <param name="procedure">Procedure to execute on the instrument.</param>
        /// <returns>Task resulting in the result of the procedure execution.</returns>
        public Task<bool> ExecuteInstrumentProcedure(string instrumentSerial, IInstrumentProcedure procedure)
        {
            // Unlike the other operations, this id comes from the procedure's Procedure value and
            // not the instrument serial, so the same procedure on two instruments gets the same
            // id. A null procedure throws here, before any task is created.
            var taskId = "ExecuteInstrumentProcedure".GetHashCode() + procedure.Procedure.GetHashCode();

            Func<bool> func = () =>
            {
                return _service.ExecuteInstrumentProcedure(instrumentSerial, procedure);
            };

            return CreateAndStartTask(taskId, func, ExecuteInstrumentProcedureEvent, false);
        }

        /// <summary>
        /// Attempt reconnection after unable to communicate with an instrument after being connected.
        /// </summary>
        /// <param name="serialNumber">Instrument serial number.</param>
        /// <returns>Task resulting in true once the reconnection attempt has been made.</returns>
        public Task<bool> TryInstrumentReconnection(string serialNumber)
        {
            var taskId = "TryInstrumentReconnection".GetHashCode() + serialNumber.GetHashCode();

            Func<bool> func = () =>
            {
                // The returned true only means the call returned. It says nothing about whether
                // the reconnection worked.
                _service.TryInstrumentReconnection(serialNumber);
                return true;
            };

            return CreateAndStartTask(taskId, func, TryInstrumentReconnectionEvent, false);
        }

        /// <summary>
        /// Aborts the instrument.
        /// </summary>
        /// <param name="serialNumber">Instrument serial number.</param>
        /// <returns>Task containing true once the abort has been requested.</returns>
        public Task<bool> Abort(string serialNumber)
        {
            var taskId = "Abort".GetHashCode() + serialNumber.GetHashCode();

            Func<bool> func = () =>
            {
                _service.Abort(serialNumber);
                return true;
            };

            // No completion event is raised for abort. The result is seen only through the
            // returned task.
            return CreateAndStartTask(taskId, func, null, false);
        }

        /// <summary>
        /// Returns the error message for a specific code.
        /// </summary>
        /// <param name="instrumentSerial">Instrument serial number.</param>
        /// <param name="errorCode">Error code from which to get the message.</param>
        /// <param name="isWarning">True if code is for a warning, false otherwise.</param>
        /// <param name="isError">True if code is for an error, false otherwise.</param>
        /// <returns>The error messages for the specified code.</returns>
        public string GetTranslatedErrorMessage(string instrumentSerial, int errorCode, bool isWarning = true, bool isError = false)
        {
            // This runs on the caller's thread, not on a background task like most other members.
            return _service.GetTranslatedErrorMessage(instrumentSerial, errorCode, isWarning, isError);
        }

        /// <summary>
        /// Registers or withdraws one caller's interest in an instrument. Adding a Guid that is
        /// already present keeps its first serial, even if a different serial is passed. Removing a
        /// Guid that is absent does nothing. The dictionary has no lock, so calls must not overlap
        /// with one another or with AnyInterestOnInstrument.
        /// </summary>
        public void SetInterestOnInstrument(Guid id, string instrumentSerial, bool isInterested)
        {
            if (isInterested)
            {
                if (!_instrumentInterest.ContainsKey(id))
                    _instrumentInterest.Add(id, instrumentSerial);
            }
            else
            {
                if (_instrumentInterest.ContainsKey(id))
                    _instrumentInterest.Remove(id);
            }
        }

        public bool AnyInterestOnInstrument(string instrumentSerial)
        {
            // Returns true if at least one registered Guid is mapped to this serial, compared
            // exactly and case-sensitively. A registered null serial throws here, when Equals is
            // called on it.
            return _instrumentInterest.Any(i => i.Value.Equals(instrumentSerial));
        }
        #region Overrides

        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Unsubscribing happens only on an explicit Dispose and only once, because of
                    // the _disposed check. After that, service events no longer reach the facade's
                    // subscribers.
                    _service.InstrumentInfoUpdate -= _service_InstrumentInfoUpdate;
                    _service.InstrumentError -= _service_InstrumentError;
                    _service.InstrumentProcedure -= _service_InstrumentProcedure;
                    _service.InstrumentUpdated -= _service_InstrumentUpdated;
                    _service.AbortFromInstrument -= _service_AbortFromInstrument;
                    _service.FirmwareUpdateRequired -= _service_FirmwareUpdateRequired;
                }
            }

            // The base class runs even on a repeated call, so it must handle being called more
            // than once.
            base.Dispose(disposing);
        }

        #endregion


        #region Events

        private void _service_InstrumentInfoUpdate(object sender, InstrumentInfoEventArgs e)
        {
            // The info and error events are re-raised with this facade as the sender. The others
            // pass on the service's sender.
            HandleEvent(this, e, InstrumentInfoUpdate);
        }

        private void _service_InstrumentError(object sender, CommunicationMessageEventArgs e)
        {
            HandleEvent(this, e, InstrumentError);
        }

        private void _service_InstrumentProcedure(object sender, InstrumentProcedureEventArgs e)
        {
            HandleEvent(sender, e, InstrumentProcedure);
        }

        private void _service_InstrumentUpdated(object sender, Instrument e)
        {
            HandleEvent(sender, e, InstrumentUpdated);
        }

        private void _service_AbortFromInstrument(object sender, string e)
        {
            HandleEvent(sender, e, AbortFromInstrumentEvent);
        }

        private void _service_FirmwareUpdateRequired(object sender, FirmwareUpdateRequiredEventArgs e)
        {
            HandleEvent(sender, e, FirmwareUpdateRequiredEvent);
        }

        #endregion
    }
}
