/*
 * Plain data types shared by the facades and the caller-implemented services. Session,
 * PlateTemplate and KFactor carry only a Guid Id, and most other classes here have no members at
 * all, so they pass between facades and services as opaque references that tests compare by
 * identity. AuditTrailLogin is the one record with content, and it describes a single login
 * attempt.
 */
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

    /// <summary>
    /// LoginFacade's tests expect Date to hold the moment of the attempt in UTC, so readers should
    /// not treat it as local time.
    /// </summary>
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
}

namespace Brimerel.MIP.Platform.Domain.FileSerialization
{
    public class RecentSessionPersistClass
    {
    }
}
