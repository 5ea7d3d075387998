using System;

namespace RalviTix.Models
{
    /// <summary>
    /// Attributes read from the cartridge memory (MAM) via READ ATTRIBUTE (0x8C):
    /// media information, host vendor specific data, media usage information,
    /// barcode, owning host and tape directory validity.
    /// </summary>
    public sealed class MamAttributes
    {
        // ---------------------------------------------------------------
        // Remaining / Maximum Capacity
        // ---------------------------------------------------------------
        public ulong? RemainingCapacityRaw { get; set; }
        public ulong? MaximumCapacityRaw   { get; set; }

        // Convenience: remaining as 0–100%. Null if raw values are missing.
        public int? RemainingPercent
        {
            get
            {
                // Returns null when either raw value is absent or the maximum is zero, so the
                // division below never divides by zero.
                if (RemainingCapacityRaw is not ulong r || MaximumCapacityRaw is not ulong m || m == 0)
                    return null;
                // Clamped to 100 because remaining can exceed maximum in the raw data. Example: r
                // = 300, m = 1200 gives 25. The multiply by 100 happens in ulong before dividing,
                // so raw values beyond about 1.8e17 would wrap.
                return (int)Math.Min(100, r * 100 / m);
            }
        }

        // ---------------------------------------------------------------
        // Media Information
        // ---------------------------------------------------------------
        public string? Manufacturer          { get; set; }
        public string? MediumSerial          { get; set; }
        public string? ManufactureDate       { get; set; } // YYYYMMDDHHMMSSZ raw
        public ulong?  MamCapacityBytes      { get; set; }
        public ulong?  MediumType            { get; set; }
        public ulong?  MediumDensityCode     { get; set; }

        // ---------------------------------------------------------------
        // Host Vendor Specific
        // ---------------------------------------------------------------
        public string? AppName     { get; set; }
        public string? AppVersion  { get; set; }
        public string? UserLabel   { get; set; }
        public string? DateTimeLastWritten { get; set; }

        // ---------------------------------------------------------------
        // Media Usage Information
        // ---------------------------------------------------------------
        public ulong? LoadCount              { get; set; }
        public ulong? FormattedDensityCode   { get; set; }
        public ulong? InitCount              { get; set; }
        public ulong? VolumeChangeRef        { get; set; }
        // Serial number of the drive that last loaded this tape (ASCII,
        // space-padded). Blank when no such drive is recorded.
        public string? LastLoadDriveSerial   { get; set; }

        // ---------------------------------------------------------------
        // Medium Serial Number — authoritative source for the barcode/cartridge label.
        // ---------------------------------------------------------------
        public string? Barcode { get; set; }

        public ulong? LifetimeMBWritten      { get; set; }
        public ulong? LifetimeMBRead         { get; set; }
        public ulong? SessionMBWritten       { get; set; }
        public ulong? SessionMBRead          { get; set; }

        // Assigned Owning Host Identifier.
        public string? OwningHost { get; set; }

        // End-of-data / tape directory validity indicator (see EodValidityDisplay).
        public ulong? EodValidity { get; set; }

        // Tape Motion Meters lifetime total, in metres.
        public ulong? TapeMotionMeters { get; set; }

        public ulong? MediumOptimizationVersion { get; set; }

        public ulong? MediaOptRaw { get; set; }

        // Letter LTFS has the cartridge mounted at, when the drive tool reports one; null otherwise.
        public string? MountedDriveLetter { get; set; }

        // ---------------------------------------------------------------
        // Display-friendly computed properties
        // ---------------------------------------------------------------

        public string ManufacturerDisplay =>
            !string.IsNullOrWhiteSpace(Manufacturer) ? Manufacturer! : "–";

        public string MediumSerialDisplay =>
            !string.IsNullOrWhiteSpace(MediumSerial) ? MediumSerial! : "–";

        public string ManufactureDateDisplay
        {
            get
            {
                // Fewer than eight characters cannot hold a yyyyMMdd prefix, and slicing [..8]
                // would throw, so those show as a dash.
                if (string.IsNullOrEmpty(ManufactureDate) || ManufactureDate.Length < 8)
                    return "–";
                // YYYYMMDDHHMMSSZ — show date portion only
                if (DateTime.TryParseExact(ManufactureDate[..8], "yyyyMMdd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var dt))
                    return dt.ToString("d MMM yyyy");
                // An eight-character prefix that is not a valid date falls back to the raw string
                // rather than a dash, so odd values stay visible.
                return ManufactureDate;
            }
        }

        /// <summary>
        /// A null MediumType matches none of the numeric arms and reaches the default arm, which
        /// shows a dash. Any other value shows as hex, e.g. 2 becomes "0x02".
        /// </summary>
        public string MediumTypeDisplay => MediumType switch
        {
            0   => "Data",
            1   => "Cleaning",
            128 => "WORM",
            _   => MediumType.HasValue ? $"0x{MediumType.Value:X2}" : "–"
        };

        public string LoadCountDisplay =>
            LoadCount.HasValue ? $"{LoadCount.Value:N0}" : "–";

        public string AppNameDisplay =>
            !string.IsNullOrWhiteSpace(AppName) ? AppName! : "–";

        public string AppVersionDisplay =>
            !string.IsNullOrWhiteSpace(AppVersion) ? AppVersion! : "–";

        /// <summary>
        /// Combined "App Version" string suitable for a single table cell.
        /// Returns the trimmed name and version joined with a space if both exist,
        /// the name alone if there is no version, or "–" when the name is missing.
        /// </summary>
        public string AppNameVersionDisplay
        {
            get
            {
                // Name and version are trimmed before the emptiness checks, so whitespace-only
                // values count as missing. A version with no name still returns a dash.
                var name = AppName?.Trim();
                var vers = AppVersion?.Trim();
                if (string.IsNullOrEmpty(name)) return "–";
                if (string.IsNullOrEmpty(vers)) return name;
                return $"{name} {vers}";
            }
        }

        public string BarcodeDisplay =>
            !string.IsNullOrWhiteSpace(Barcode) ? Barcode! : "–";

        /// <summary>
        /// Decoded Data Density Code label. Covers known LTO codes; returns "0xHH"
        /// for unknown/future codes so we don't silently display the wrong generation.
        /// </summary>
        private static string DensityCodeDisplay(byte code) => code switch
        {
            0x44 => "LTO-3 (44h)",
            0x46 => "LTO-4 (46h)",
            0x58 => "LTO-5 (58h)",
            0x5A => "LTO-6 (5Ah)",
            0x5C => "LTO-7 (5Ch)",
            0x5D => "LTO-M8 (5Dh)",
            0x5E => "LTO-8 (5Eh)",
            0x60 => "LTO-9 (60h)",
            0x62 => "LTO-10 (62h)",
            0x63 => "LTO-10P (63h)",
            _    => $"0x{code:X2}h",
        };

        /// <summary>
        /// Only the low byte is decoded. Higher bits are dropped, so 0x15E shows as the 5Eh label.
        /// </summary>
        public string? FormattedDensityDisplay => FormattedDensityCode.HasValue
            ? DensityCodeDisplay((byte)(FormattedDensityCode.Value & 0xFF))
            : null;

        /// <summary>
        /// Uses the same low-byte masking as FormattedDensityDisplay, so both density fields decode
        /// identically.
        /// </summary>
        public string? MediumDensityDisplayFull => MediumDensityCode.HasValue
            ? DensityCodeDisplay((byte)(MediumDensityCode.Value & 0xFF))
            : null;

        /// <summary>
        /// EOD validity display string from the EodValidity raw value.
        /// 0 = unknown, 1 = valid, 2 = invalid after power loss, 3 = invalid after write error.
        /// Returns null if raw value isn't present.
        /// </summary>
        public string? EodValidityDisplay => EodValidity is ulong v
            ? (v switch
            {
                0 => RalviTix.Services.Loc.Get("EodUnknown"),
                1 => RalviTix.Services.Loc.Get("EodValid"),
                2 => RalviTix.Services.Loc.Get("EodInvalidPowerLoss"),
                3 => RalviTix.Services.Loc.Get("EodInvalidWriteError"),
                _ => $"0x{EodValidity.Value:X4}",
            })
            : null;

        /// <summary>
        /// Human-readable kilometres from raw Tape Motion Meters value.
        /// Raw is in meters.
        /// </summary>
        public string? TapeMotionKmDisplay
        {
            // Values of 1000 m or more show with one decimal in km. Example: 12345 m gives
            // "12.3km" and 850 m gives "850m".
            get
            {
                if (!TapeMotionMeters.HasValue) return null;
                double km = TapeMotionMeters.Value / 1_000.0;
                return km >= 1.0
                    ? $"{km:F1}km"
                    : $"{TapeMotionMeters.Value}m";
            }
        }

        /// <summary>
        /// Strips a leading identifier from a Last Load Drive serial number,
        /// returning just the portion after the first whitespace. Falls back
        /// to the full value when there's no space or nothing follows it.
        /// </summary>
        public string? LastLoadDriveSerialDisplay
        {
            get
            {
                // Null and empty both give null rather than a dash, unlike the other display
                // properties.
                if (string.IsNullOrEmpty(LastLoadDriveSerial)) return null;
                // The count of 2 keeps everything after the first space in the second part.
                // RemoveEmptyEntries skips leading spaces, so "  ABC 123" splits as ["ABC",
                // "123"].
                var parts = LastLoadDriveSerial
                    .Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2)
                {
                    var serial = parts[1].Trim();
                    if (!string.IsNullOrEmpty(serial)) return serial;
                    // The second part can trim to empty only when it is all whitespace. The
                    // untouched original is returned then.
                    return LastLoadDriveSerial;
                }
                return LastLoadDriveSerial;
            }
        }

        /// <summary>
        /// Format a capacity value in MiB as TB (≥1048576 MiB), GB (≥1024), else MiB.
        /// </summary>
        public static string FormatMiB(ulong mib)
        {
            // Binary steps of 1024, though the suffix reads "MB". Example: 2621440 MiB gives "2.5
            // TB" and 5120 MiB gives "5 GB".
            if (mib >= 1048576UL) return $"{mib / 1048576.0:F1} TB";
            if (mib >= 1024UL)    return $"{mib / 1024.0:F0} GB";
            return $"{mib} MB";
        }
    }
}
