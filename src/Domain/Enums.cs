/*
 * Enumerations passed to and from the services; Linear, as BeamType's first member, equals
 * default(BeamType).
 */
namespace Brimerel.MIP.Platform.Domain
{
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
