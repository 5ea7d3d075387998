using System.Collections.Generic;

namespace RalviTix.Models
{
    /// <summary>
    /// Snapshot of one drive health reading. Nullable members stay null when the drive did not
    /// report that value, and the display properties show them as a dash.
    /// </summary>
    public sealed class DriveHealthData
    {
        // --- Temperature ---
        public int? TempC { get; set; }
        // --- Humidity ---
        public int? HumidityPct { get; set; }
        // --- Humidity and temperature lifetime extremes ---
        public int? HumidityLifetimeMaxPct  { get; set; }
        public int? HumidityLifetimeMinPct  { get; set; }
        public int? TempLifetimeMaxC { get; set; }
        public int? TempLifetimeMinC { get; set; }
        public int? TempPowerOnMaxC  { get; set; }
        public int? TempPowerOnMinC  { get; set; }

        // --- Usage ---
        public uint? PowerOnHours  { get; set; }
        public uint? LoadCount     { get; set; }

        // --- Lifetime counters ---
        public uint? LifetimeCleaningOps  { get; set; }
        public uint? LifetimePowerCycles  { get; set; }
        public uint? MmhSinceLastClean    { get; set; }
        public string? MfgSerialNumber     { get; set; }
        public string? LibrarySerialNumber { get; set; }
        public ulong? LifetimeMBWritten    { get; set; }
        public ulong? LifetimeMBRead       { get; set; }
        public ulong? SessionMBWritten     { get; set; }
        public ulong? SessionMBRead        { get; set; }
        public ulong? TotalNativeCapacityMB { get; set; }
        public ulong? UsedNativeCapacityMB  { get; set; }
        public double? WriteCompressionRatio { get; set; }
        public double? ReadCompressionRatio  { get; set; }
        public bool?   WriteProtected        { get; set; }
        public bool?   IsWORM                { get; set; }
        // The MAM read failed this time and the cartridge's MAM attributes are from an earlier read
        // (set by the drive layer).
        public bool    MamStale              { get; set; }
        public ulong?  LifetimeDatasetsWritten { get; set; }
        public ulong?  LifetimeWriteRetries    { get; set; }
        public ulong?  LifetimeUnrecoveredWriteErrors { get; set; }
        public ulong?  LifetimeDatasetsRead    { get; set; }
        public ulong?  LifetimeReadRetries     { get; set; }
        public ulong?  LifetimeUnrecoveredReadErrors { get; set; }
        public ulong?  WriteErrorsCorrected    { get; set; }
        public ulong?  WriteErrorsUncorrected  { get; set; }
        public ulong?  ReadErrorsCorrected     { get; set; }
        public ulong?  ReadErrorsUncorrected   { get; set; }
        public ulong? ReadServoPermsOutbound         { get; set; }
        public ulong? ReadServoPermsInbound          { get; set; }
        /// <summary>
        /// A missing direction counts as zero, so this is 0 even when neither direction was
        /// reported. Use the nullable parts to tell "none" from "unknown".
        /// </summary>
        public ulong  ReadServoPerms  => (ReadServoPermsOutbound ?? 0) + (ReadServoPermsInbound ?? 0);
        public ulong? WriteServoPermsOutbound        { get; set; }
        public ulong? WriteServoPermsInbound         { get; set; }
        /// <summary>
        /// Treats null components the same way ReadServoPerms does.
        /// </summary>
        public ulong  WriteServoPerms => (WriteServoPermsOutbound ?? 0) + (WriteServoPermsInbound ?? 0);
        // Per-volume servo write errors and perms, counted for this volume
        // rather than summed across volumes.
        public ulong? VolumeWriteServoErrors      { get; set; }
        public ulong? VolumeWriteServoPerms       { get; set; }
        public uint?  DriveLifetimeMotionMeters    { get; set; }
        public bool   CleaningRequired            { get; set; }
        // Volume-specific and lifetime cartridge counters
        public uint?  VolLifetimeMounts            { get; set; }
        public ulong? VolLifetimeMBWritten        { get; set; }
        public ulong? VolLifetimeMBRead           { get; set; }
        public uint?  DriveLifetimeMounts          { get; set; }
        public ulong? DriveLifetimeMBWritten      { get; set; }
        public ulong? DriveLifetimeMBRead         { get; set; }
        public uint?  CleanLifetimeMounts         { get; set; }
        public ulong? MBWrittenSinceClean  { get; set; }
        public ulong? MBReadSinceClean     { get; set; }
        public uint?  MountsSinceClean     { get; set; }
        public uint?  DriveLifetimeWritePerms     { get; set; }
        public uint?  DriveLifetimeReadPerms      { get; set; }
        public uint?  DriveLifetimeLoadPerms      { get; set; }
        public uint?  DriveLifetimeUnloadPerms    { get; set; }
        public uint?  DriveLifetimeWriteTemps     { get; set; }
        public uint?  DriveLifetimeReadTemps      { get; set; }
        // Power-on time + reset
        public ulong? LifetimePowerOnSeconds  { get; set; }
        public ulong? SessionPowerOnSeconds   { get; set; }
        public ulong? ResetSeconds            { get; set; }
        // Head element faults
        public byte?  OpenDataReaders    { get; set; }
        public byte?  OpenServoReaders   { get; set; }
        public byte?  ShortedDataReaders { get; set; }
        public byte?  ShortedServoReaders { get; set; }
        public byte?  OpenDataWriters    { get; set; }
        public ulong  NonMediumErrors    { get; set; }
        // True when the drive reports its cartridge memory copy as stale (no cartridge loaded to
        // refresh it).
        public bool   MamStale           { get; set; }

        /// <summary>Ambient temp in °C = drive temp minus 21.</summary>
        public int? AmbientTempC => TempC is > 21 ? TempC - 21 : null;

        /// <summary>True if any head element fault counter is non-zero.</summary>
        public bool HasHeadElementFault =>
            (OpenDataReaders   ?? 0) > 0 ||
            (OpenServoReaders  ?? 0) > 0 ||
            (ShortedDataReaders  ?? 0) > 0 ||
            (ShortedServoReaders ?? 0) > 0 ||
            (OpenDataWriters ?? 0) > 0;

        /// <summary>Human-readable summary of non-zero head element faults, or null if all clear.</summary>
        public string? HeadFaultSummary
        {
            get
            {
                // Checked first so an all-clear drive gives null instead of an empty string.
                if (!HasHeadElementFault) return null;
                var parts = new List<string>();
                if ((OpenDataReaders   ?? 0) > 0) parts.Add(string.Format(RalviTix.Services.Loc.Get("HfOpenRdFormat"), OpenDataReaders));
                if ((OpenServoReaders  ?? 0) > 0) parts.Add(string.Format(RalviTix.Services.Loc.Get("HfOpenSrvRdFormat"), OpenServoReaders));
                if ((ShortedDataReaders  ?? 0) > 0) parts.Add(string.Format(RalviTix.Services.Loc.Get("HfShortRdFormat"), ShortedDataReaders));
                if ((ShortedServoReaders ?? 0) > 0) parts.Add(string.Format(RalviTix.Services.Loc.Get("HfShortSrvRdFormat"), ShortedServoReaders));
                if ((OpenDataWriters ?? 0) > 0) parts.Add(string.Format(RalviTix.Services.Loc.Get("HfOpenWrFormat"), OpenDataWriters));
                // Parts are joined with two spaces in a fixed order: open readers, open servo
                // readers, shorted readers, shorted servo readers, open writers.
                return string.Join("  ", parts);
            }
        }

        // --- TapeAlert flags (active flag numbers) ---
        public List<ushort> TapeAlertCodes { get; set; } = new();
        /// <summary>
        /// Never null after construction unless a caller assigns null, in which case this throws.
        /// </summary>
        public bool HasAlerts => TapeAlertCodes.Count > 0;

        /// <summary>Human-readable label for a TapeAlert flag number.</summary>
        public static string TapeAlertLabel(ushort code) => code switch
        {
            // Informational
            1  => RalviTix.Services.Loc.Get("TaReadWarning"),
            2  => RalviTix.Services.Loc.Get("TaWriteWarning"),
            // Tape / hard errors
            3  => RalviTix.Services.Loc.Get("TaHardError"),
            4  => RalviTix.Services.Loc.Get("TaMedia"),
            5  => RalviTix.Services.Loc.Get("TaReadFailure"),
            6  => RalviTix.Services.Loc.Get("TaWriteFailure"),
            // Media life
            7  => RalviTix.Services.Loc.Get("TaMediaLife"),
            8  => RalviTix.Services.Loc.Get("TaNotDataGrade"),
            9  => RalviTix.Services.Loc.Get("TaWriteProtect"),
            10 => RalviTix.Services.Loc.Get("TaNoRemoval"),
            // Cleaning
            11 => RalviTix.Services.Loc.Get("TaCleaningMedia"),
            12 => RalviTix.Services.Loc.Get("TaUnsupportedFormat"),
            // Hardware
            14 => RalviTix.Services.Loc.Get("TaUnrecoverableSnappedTape"),
            15 => RalviTix.Services.Loc.Get("TaMemoryChipFailure"),
            16 => RalviTix.Services.Loc.Get("TaForcedEject"),
            17 => RalviTix.Services.Loc.Get("TaReadOnlyFormat"),
            18 => RalviTix.Services.Loc.Get("TaTapeDirCorrupted"),
            19 => RalviTix.Services.Loc.Get("TaNearingMediaLife"),
            // Cleaning
            20 => RalviTix.Services.Loc.Get("TaCleanNow"),
            21 => RalviTix.Services.Loc.Get("TaCleanPeriodic"),
            22 => RalviTix.Services.Loc.Get("TaExpiredCleaningMedia"),
            23 => RalviTix.Services.Loc.Get("TaInvalidCleaningTape"),
            // Hardware
            25 => RalviTix.Services.Loc.Get("TaHostChannelFailure"),
            26 => RalviTix.Services.Loc.Get("TaCoolingFanFailure"),
            27 => RalviTix.Services.Loc.Get("TaPowerSupplyFailure"),
            30 => RalviTix.Services.Loc.Get("TaHardwareA"),
            31 => RalviTix.Services.Loc.Get("TaHardwareB"),
            32 => RalviTix.Services.Loc.Get("TaInterface"),
            33 => RalviTix.Services.Loc.Get("TaEjectMedia"),
            34 => RalviTix.Services.Loc.Get("TaDownloadFault"),
            35 => RalviTix.Services.Loc.Get("TaHumidity"),
            36 => RalviTix.Services.Loc.Get("TaDriveTemperature"),
            37 => RalviTix.Services.Loc.Get("TaDriveVoltage"),
            38 => RalviTix.Services.Loc.Get("TaPredictiveFailure"),
            39 => RalviTix.Services.Loc.Get("TaDiagnosticsRequired"),
            // Tape directory / lifecycle
            49 => RalviTix.Services.Loc.Get("TaDiminishedNativeCapacity"),
            50 => RalviTix.Services.Loc.Get("TaLostStatistics"),
            51 => RalviTix.Services.Loc.Get("TaTapeDirInvalidAtUnload"),
            52 => RalviTix.Services.Loc.Get("TaSysAreaWriteFailure"),
            53 => RalviTix.Services.Loc.Get("TaSysAreaReadFailure"),
            54 => RalviTix.Services.Loc.Get("TaNoStartOfData"),
            55 => RalviTix.Services.Loc.Get("TaLoadingFailure"),
            56 => RalviTix.Services.Loc.Get("TaUnrecoverableUnloadFailure"),
            57 => RalviTix.Services.Loc.Get("TaAutomationInterfaceFailure"),
            58 => RalviTix.Services.Loc.Get("TaFirmwareFailure"),
            59 => RalviTix.Services.Loc.Get("TaWormIntegrityCheckFailed"),
            60 => RalviTix.Services.Loc.Get("TaWormOverwriteAttempted"),
            61 => RalviTix.Services.Loc.Get("TaEncryptionPolicyViolation"),
            _  => $"Alert 0x{code:X4}",
        };

        /// <summary>Critical TapeAlert codes — errors that compromise data integrity or require action.</summary>
        public static bool TapeAlertIsCritical(ushort code) => code switch
        {
            4 or 5 or 6 or 9 or 14 or 16 or 22 or 23 or 30 or 31 or 33 or 38 or 52 or 53 or 54 or 55 or 56 or 57 => true,
            _ => false,
        };

        /// <summary>
        /// Per-port counters. Nothing in this class reads them.
        /// </summary>
        public uint? HostRecoveriesPort0 { get; set; }
        public uint? HostRecoveriesPort1 { get; set; }

        // --- Display-friendly ---
        public string TempDisplay        => TempC          is int t ? $"{t} °C" : "–";
        public string HumidityDisplay    => HumidityPct    is int h ? $"{h}%"   : "–";
        public string PohDisplay
        {
            get
            {
                // Days and leftover hours. Example: 50 h gives "2d 2h" and 5 h gives "5h". A known
                // load count is appended even when hours are shown alone.
                if (PowerOnHours is not uint poh) return "–";
                uint days  = poh / 24;
                uint hours = poh % 24;
                string main = days > 0 ? $"{days}d {hours}h" : $"{hours}h";
                string extra = LoadCount is uint lc ? $" · {lc:N0} loads" : "";
                return main + extra;
            }
        }
        /// <summary>
        /// Mixed bases: the thresholds are decimal, the divisors binary. Example: 1000 MB gives
        /// "1GB" and 1,000,000 MB gives "1.0TB".
        /// </summary>
        private static string FormatMB(ulong mb)
        {
            if (mb >= 1_000_000) return $"{mb / 1_048_576.0:F1}TB";
            if (mb >= 1_000) return $"{mb / 1024.0:F0}GB";
            return $"{mb}MB";
        }
        /// <summary>
        /// Public entry point to the decimal formatter, so code outside the class formats native
        /// capacities the same way.
        /// </summary>
        public static string FormatNativeMBStatic(ulong mb) => FormatNativeMB(mb);

        /// <summary>
        /// Fully decimal. Example: 12,000,000 MB gives "12.00 TB" and 2500 MB gives "2.5 GB". This
        /// differs from MamAttributes.FormatMiB, which steps by 1024.
        /// </summary>
        private static string FormatNativeMB(ulong mb)
        {
            if (mb >= 1_000_000) return $"{mb / 1_000_000.0:F2} TB";
            if (mb >= 1_000)     return $"{mb / 1000.0:F1} GB";
            return $"{mb} MB";
        }
        public string CapacityDisplay    => TotalNativeCapacityMB is ulong m ? FormatNativeMB(m) : "–";
        public string UsedCapacityDisplay => UsedNativeCapacityMB is ulong u ? FormatNativeMB(u) : "–";
        public bool   HasTemp            => TempC.HasValue;
        public bool   HasHumidity        => HumidityPct.HasValue;
        public bool   HasPoh             => PowerOnHours.HasValue;
        public bool   HasHeadFault       => HasHeadElementFault;
        /// <summary>
        /// The written / read pair for one cell. Each side falls back to a dash on its own.
        /// </summary>
        public string WrDisplay
        {
            get
            {
                string w = DriveLifetimeMBWritten is ulong wv ? FormatNativeMB(wv) : "–";
                string r = DriveLifetimeMBRead    is ulong rv ? FormatNativeMB(rv) : "–";
                return w + " / " + r;
            }
        }
        public string LoadCountDisplay   => LoadCount is uint l
            ? $"{l:N0}" : "–";
        public string WrittenDisplay     => DriveLifetimeMBWritten is ulong wv ? FormatNativeMB(wv) : "–";
        public string ReadDisplay        => DriveLifetimeMBRead    is ulong rv ? FormatNativeMB(rv) : "–";
    }
}
