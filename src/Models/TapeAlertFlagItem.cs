namespace RalviTix.Models;

/// <summary>
/// One TapeAlert flag — descriptive label plus whether to surface it as critical.
/// </summary>
public sealed class TapeAlertFlagItem
{
    /// <summary>
    /// Defaults to empty so a flag built without a label never holds null.
    /// </summary>
    public string Label      { get; init; } = "";
    public bool   IsCritical { get; init; }
}
