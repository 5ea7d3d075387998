namespace RalviTix.Services;

/// <summary>
/// Records in the session log when a drive operation starts and how it ends, with the drive's
/// tracking ID ("—" when it has none).
/// </summary>
internal static class ActivityLogService
{
    public static void LogOperationStart(string operation, string? driveId) =>
        LogManager.AppendLine($"[ACTIVITY] {operation} started (drive {driveId ?? "—"})");

    public static void LogOperationComplete(string operation, string? driveId, bool succeeded) =>
        LogManager.AppendLine($"[ACTIVITY] {operation} {(succeeded ? "succeeded" : "failed")} (drive {driveId ?? "—"})");
}
