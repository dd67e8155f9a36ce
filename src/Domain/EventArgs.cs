/*
 * Payload types for the service events, each an empty EventArgs subclass. Having one class per
 * event keeps the handler signatures distinct, and the instrument facade's tests expect each
 * instance to reach the facade's subscribers unchanged.
 */
using System;

namespace Brimerel.MIP.Platform.Domain
{
    public class ResponseEventArgs : EventArgs
    {
    }

    public class SessionExecutedEventArgs : EventArgs
    {
    }

    public class ExecutionErrorEventArgs : EventArgs
    {
    }

    public class UserActionEventArgs : EventArgs
    {
    }

    public class SessionAbortedEventArgs : EventArgs
    {
    }

    public class CommunicationMessageEventArgs : EventArgs
    {
    }

    public class StepStartedEventArgs : EventArgs
    {
    }

    public class StepEndedEventArgs : EventArgs
    {
    }

    public class StepIterationChangedEventArgs : EventArgs
    {
    }

    public class InstrumentInfoEventArgs : EventArgs
    {
    }

    public class InstrumentProcedureEventArgs : EventArgs
    {
    }

    public class FirmwareUpdateRequiredEventArgs : EventArgs
    {
    }
}
