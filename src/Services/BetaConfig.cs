using System.Globalization;
using System.Reflection;

namespace RalviTix.Services;

/// <summary>
/// Beta build identity and expiry. The build stamps its date into the assembly
/// (AssemblyMetadata "BuildDate"); a beta build expires a fixed period after that date.
/// </summary>
internal static class BetaConfig
{
    public static readonly TimeSpan BetaPeriod = TimeSpan.FromDays(90);

    /// <summary>Build date stamped by the build; null when the stamp is missing or unreadable.</summary>
    public static DateTime? BuildDate
    {
        get
        {
            var stamp = typeof(BetaConfig).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "BuildDate")?.Value;
            return DateTime.TryParse(stamp, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d)
                ? d : null;
        }
    }

    /// <summary>True once the beta period after the build date has passed (or the build carries no date).</summary>
    public static bool IsExpired => IsExpiredAt(BuildDate, DateTime.UtcNow);

    internal static bool IsExpiredAt(DateTime? buildDate, DateTime utcNow) =>
        buildDate is not DateTime built || utcNow >= built + BetaPeriod;

    /// <summary>Marketing version "major.minor.build" from the assembly version.</summary>
    public static string MarketingVersion
    {
        get
        {
            var v = typeof(BetaConfig).Assembly.GetName().Version ?? new Version(1, 0, 0);
            return $"{v.Major}.{v.Minor}.{Math.Max(v.Build, 0)}";
        }
    }
}
