using System.Collections.Generic;

namespace RalviTix.Services
{
    /// <summary>What a support request does with its ticket: start a new one or add to an existing one.</summary>
    public enum SupportRequestKind
    {
        CreateTicket,
        AnnotateExistingTicket
    }

    /// <summary>
    /// What a support submission attaches and where it goes, as the support form chose it.
    /// PiiReplacements maps each personal value found in the logs to the text that replaces it.
    /// </summary>
    public sealed record SupportSubmissionOptions(
        bool IncludeConnectedDrivesExport,
        bool IncludeSessionLog,
        bool IncludeAttoFirmwareUpgradeLogs,
        bool IncludeAttoDiagnostics,
        bool IncludeAttoScriptExport,
        bool IncludeCrashReports,
        bool IncludeToolLogs,
        IReadOnlyList<string>? ToolLogCategories,
        bool IncludeCurrentTapeLogs,
        SupportRequestKind RequestKind,
        string? TicketId,
        string? ExistingTicketEmail,
        bool PublicNote)
    {
        public IReadOnlyDictionary<string, string>? PiiReplacements { get; init; }
    }
}
