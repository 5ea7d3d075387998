/*
 * Enumerations for support work: the kinds of error a support request can report, whether it
 * targets a new or existing ticket, and what started a report.
 */
namespace RalviTix.Services
{
    public enum SupportErrorKind
    {
        InvalidTicketId,
        MissingRequesterEmail,
        InvalidEmailFormat,
        MissingSubject,
        MissingDescription,
        NoArtifactsSelected,
        ZipFailed,
        UploadFailed,
        BrokerError,
        OwnershipVerificationFailed,
        CommandFailed,
        Cancelled,
        General
    }

    public enum SupportTicketDestination
    {
        NewTicket,
        ExistingTicket
    }

    /// <summary>
    /// Unlike the two public enums above, this one is internal to its assembly.
    /// </summary>
    internal enum ReportTrigger
    {
        Manual,
        SupportBundle,
        RunTest,
        HostValidation,
        FullWrite,
        FirmwareUpgrade,
        Scan
    }
}
