using System;

namespace Brimerel.MIP.Platform.Domain
{
    public class Session
    {
        public Guid Id { get; set; }
    }

    public class PlateTemplate
    {
        public Guid Id { get; set; }
    }

    public class KFactor
    {
        public Guid Id { get; set; }
    }

    public class ApplicationSettings
    {
        public bool GenerateIntrumentCommunicationLog { get; set; }
    }

    public class AuditTrailLogin
    {
        public string UserDomainName { get; set; }

        public bool Success { get; set; }

        public DateTime Date { get; set; }
    }

    public class User
    {
    }

    public class UserLoginInfo
    {
    }

    public class Instrument
    {
    }

    public class InstrumentInfo
    {
    }

    public class InstrumentType
    {
    }

    public class UserSettings
    {
    }

    public class UserGroup
    {
    }

    public class Privilege
    {
    }

    public class PlateAdapter
    {
    }

    public class RetValSessionBoolString
    {
    }

    public class ImportItem
    {
    }

    public class Protocol
    {
    }

    public class PreExecutionInformation
    {
    }

    public class ExecutionLog
    {
    }

    public class AuditTrailRecordModel
    {
    }

    public class XmlRecordModel
    {
    }

    public class ExportData
    {
    }

    public class ReportExportUiData
    {
    }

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

    public enum BeamType
    {
        Linear,
    }

    public enum ImportFileType
    {
        Export,
    }

    public enum AbortType
    {
    }

    public enum AuditTrailActionType
    {
    }

    public enum AuditTrailRecordType
    {
    }

    public enum ReportExportType
    {
    }

    public enum ExportCommand
    {
    }
}

namespace Brimerel.MIP.Platform.Domain.FileSerialization
{
    public class RecentSessionPersistClass
    {
    }
}
