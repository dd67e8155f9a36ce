/*
 * Tests InstrumentFacade over an NSubstitute instrument service. The tests check that queries and
 * commands reach the service and return its answer both through the task and through a matching
 * event, while PollNow is fire-and-forget. They also cover the beam-type fallback when a serial
 * has no engine and the per-id interest registry. Event forwarding is checked too: two events are
 * re-raised with the facade as sender, the rest keep the service as sender, and all forwarding
 * stops at Dispose.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Brimerel.MIP.Platform.Domain;
using NSubstitute;
using Xunit;

namespace Brimerel.MIP.Platform.Facade.Tests
{
    public class InstrumentFacadeTests
    {
        private readonly IInstrumentService _service = Substitute.For<IInstrumentService>();
        private readonly InstrumentFacade _facade;

        public InstrumentFacadeTests()
        {
            // Unlike ExecutionFacade, this constructor takes the scheduler before the action
            // manager.
            _facade = new InstrumentFacade(_service, TaskScheduler.Default, new FacadeActionManager());
        }

        [Fact]
        public async Task ListInstruments_ReturnsTheServicesAnswersWithEvents()
        {
            var known = new List<Instrument>();
            var connected = new List<InstrumentInfo>();
            var instrument = new Instrument();
            // Known instruments are fetched with known set to true and connected set to false.
            _service.GetInstruments(true, false).Returns(known);
            // Connected instruments are InstrumentInfo values taken from the AvailableInstruments
            // property rather than from GetInstruments.
            _service.AvailableInstruments.Returns(connected);
            _service.GetInstrument("S1").Returns(instrument);
            var knownRaised = Wait.For<GenericEvent<IEnumerable<Instrument>>>(h => _facade.GetKnownInstrumentsEvent += h);
            var connectedRaised = Wait.For<GenericEvent<IEnumerable<InstrumentInfo>>>(h => _facade.GetConnectedInstrumentsEvent += h);
            var instrumentRaised = Wait.For<GenericEvent<Instrument>>(h => _facade.GetInstrumentEvent += h);

            Assert.Same(known, await _facade.GetKnownInstruments());
            Assert.Same(connected, await _facade.GetConnectedInstruments());
            Assert.Same(instrument, await _facade.GetInstrument("S1"));
            Assert.Same(known, (await knownRaised).Result);
            Assert.Same(connected, (await connectedRaised).Result);
            Assert.Same(instrument, (await instrumentRaised).Result);
        }

        [Fact]
        public async Task RenameAndRemove_ReachTheService()
        {
            // RenameInstrument answers true and RemoveInstrument answers with the serial it
            // removed, even though both service calls return nothing.
            Assert.True(await _facade.RenameInstrument("S1", "Bench"));
            Assert.Equal("S2", await _facade.RemoveInstrument("S2"));
            _service.Received(1).RenameInstrument("S1", "Bench");
            _service.Received(1).RemoveInstrument("S2");
        }

        [Fact]
        public async Task Connect_PassesEachRequestToTheService()
        {
            // PollNow gives nothing to await, so the test learns that the call happened through
            // this completion source, with Wait.Timeout as the bound.
            var polled = new TaskCompletionSource();
            _service.When(s => s.PollNow()).Do(_ => polled.TrySetResult());
            _service.InitializeConnection("S1").Returns(true);
            _service.CloseConnection("S1", true).Returns(true);
            _service.ConnectSimulator("SIM").Returns(true);

            Assert.True(await _facade.InitializeConnection("S1"));
            Assert.True(await _facade.CloseConnection("S1", true));
            Assert.True(await _facade.ConnectSimulator("SIM"));
            // TryInstrumentReconnection also reports true over a void service call.
            Assert.True(await _facade.TryInstrumentReconnection("S1"));
            _facade.PollNow();
            await polled.Task.WaitAsync(Wait.Timeout);
            _service.Received(1).TryInstrumentReconnection("S1");
        }

        [Fact]
        public async Task ProcedureAndAbort_ReachTheService()
        {
            var procedure = Substitute.For<IInstrumentProcedure>();
            procedure.Procedure.Returns("Home");
            _service.ExecuteInstrumentProcedure("S1", procedure).Returns(true);

            Assert.True(await _facade.ExecuteInstrumentProcedure("S1", procedure));
            // Abort answers true after it passes the serial to the service.
            Assert.True(await _facade.Abort("S1"));
            _service.Received(1).Abort("S1");
        }

        [Fact]
        public void BeamTypeAndErrorText_ComeFromTheEngineAndService()
        {
            var engine = Substitute.For<IExecutionEngine>();
            var beam = Tuple.Create(true, BeamType.Linear);
            engine.GetBeamType().Returns(beam);
            _service.GetExistingEngine("S1", false).Returns(engine);
            // 42 is only the code handed through; the facade adds nothing to the service's text.
            _service.GetTranslatedErrorMessage("S1", 42, false, true).Returns("Lid open");

            // The engine is looked up with create false, so asking for a beam type never makes an
            // engine.
            Assert.Same(beam, _facade.GetBeamType("S1"));
            Assert.Equal("Lid open", _facade.GetTranslatedErrorMessage("S1", 42, false, true));
            _service.GetExistingEngine("S9", false).Returns((IExecutionEngine)null);
            // With no engine the answer is (false, BeamType.Linear). Tuple compares by value, so a
            // freshly built tuple matches.
            Assert.Equal(Tuple.Create(false, BeamType.Linear), _facade.GetBeamType("S9"));
        }

        [Fact]
        public void Interest_SecondAddUnderTheSameIdKeepsTheFirstSerial_WithdrawingClearsIt()
        {
            var id = Guid.NewGuid();

            // Interest is keyed by the id, so the second add under the same id leaves S1
            // registered and never records S2.
            _facade.SetInterestOnInstrument(id, "S1", true);
            _facade.SetInterestOnInstrument(id, "S2", true);
            Assert.True(_facade.AnyInterestOnInstrument("S1"));
            Assert.False(_facade.AnyInterestOnInstrument("S2"));

            // Withdrawing takes the id together with the serial it holds; after that, no interest
            // in S1 remains.
            _facade.SetInterestOnInstrument(id, "S1", false);
            Assert.False(_facade.AnyInterestOnInstrument("S1"));
        }

        [Fact]
        public void ServiceEvents_AreForwardedUntilDispose()
        {
            var seen = new List<(string, object, object)>();
            // Each entry keeps the event name, sender and argument, so the check can tell which
            // events the facade re-raises as its own and which it passes on with the service as
            // sender.
            EventHandler<T> Log<T>(string name) => (sender, e) => seen.Add((name, sender, e));
            _facade.InstrumentInfoUpdate += Log<InstrumentInfoEventArgs>("info");
            _facade.InstrumentError += Log<CommunicationMessageEventArgs>("error");
            _facade.InstrumentProcedure += Log<InstrumentProcedureEventArgs>("procedure");
            _facade.InstrumentUpdated += Log<Instrument>("updated");
            _facade.AbortFromInstrumentEvent += Log<string>("abort");
            _facade.FirmwareUpdateRequiredEvent += Log<FirmwareUpdateRequiredEventArgs>("firmware");
            var info = new InstrumentInfoEventArgs();
            var error = new CommunicationMessageEventArgs();
            var procedure = new InstrumentProcedureEventArgs();
            var instrument = new Instrument();
            var firmware = new FirmwareUpdateRequiredEventArgs();
            void RaiseAll()
            {
                _service.InstrumentInfoUpdate += Raise.EventWith(_service, info);
                _service.InstrumentError += Raise.EventWith(_service, error);
                _service.InstrumentProcedure += Raise.EventWith(_service, procedure);
                _service.InstrumentUpdated += Raise.Event<EventHandler<Instrument>>(_service, instrument);
                _service.AbortFromInstrument += Raise.Event<EventHandler<string>>(_service, "S1");
                _service.FirmwareUpdateRequired += Raise.EventWith(_service, firmware);
            }

            // The second round comes after Dispose and must add nothing, so the list holds exactly
            // one entry per event.
            RaiseAll();
            _facade.Dispose();
            RaiseAll();

            // info and error arrive with the facade as sender, while procedure, updated, abort and
            // firmware keep the service as sender.
            Assert.Equal(new List<(string, object, object)>
            {
                ("info", _facade, info),
                ("error", _facade, error),
                ("procedure", _service, procedure),
                ("updated", _service, instrument),
                ("abort", _service, "S1"),
                ("firmware", _service, firmware),
            }, seen);
            // Responses is the service's own observable, passed through without wrapping.
            Assert.Same(_service.Responses, _facade.Responses);
        }
    }
}
