using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using RalviTix.Services;

namespace RalviTix.Models;

/// <summary>
/// Drive model bound by the UI; every setter raises change events for itself and for each computed
/// property that reads its field, so a new derived property must be added to those lists.
/// </summary>
public sealed class TapeDrive : INotifyPropertyChanged, IDisposable
{
    // Index in the snapshot list captured at device-list time
    public int TapeIndex { get; init; }
    // Device index from the scan — immutable
    public int ScanIndex { get; init; }

    // Device argument string taken from ScanIndex.
    public string DeviceArg => ScanIndex.ToString();

    // Index in HBTL (Host:Bus:Target:LUN) SCSI topology order — stable identifier
    public int HbtlTarget { get; init; }

    // HBTL SCSI address, e.g. H0-B0-T0-L0. Null until scan completes.
    public string? HbtlAddress
    {
        // Setting this also raises HbtlConfirmed because that value is computed from the same
        // field.
        get => _hbtlAddress;
        set
        {
            _hbtlAddress = value;
            OnPropertyChanged(nameof(HbtlAddress));
            OnPropertyChanged(nameof(HbtlConfirmed));
        }
    }
    private string? _hbtlAddress;
    // True once an HBTL address has been assigned
    public bool HbtlConfirmed => _hbtlAddress is not null;

    // Device identifier for the LTFS CLI commands.
    // For iSCSI drives (and drives with an unknown connection) returns "tapeN".
    // For all other drives returns the HBTL address.
    public string ItdtDeviceArg => Connection is ConnectionProtocol.ISCSI or ConnectionProtocol.Unknown
        ? $"tape{TapeIndex}"
        : HbtlAddress!;

    // Dotted host.channel.device.lun form of the HBTL
    // (e.g. H0-B0-T0-L0 -> "0.0.0.0"). Null when no valid HBTL address is known.
    public string? LtfsDottedAddress => HbtlToLtfsDotted(_hbtlAddress);

    private static string? HbtlToLtfsDotted(string? hbtl)
    {
        // Null and empty input return null without running the regex.
        if (string.IsNullOrEmpty(hbtl)) return null;
        var m = System.Text.RegularExpressions.Regex.Match(hbtl,
            @"^H(\d+)-B(\d+)-T(\d+)-L(\d+)$");
        return m.Success
            ? $"{m.Groups[1].Value}.{m.Groups[2].Value}.{m.Groups[3].Value}.{m.Groups[4].Value}"
            : null;
    }

    // ── Identity strings from INQUIRY ────────────────────────────────────────

    // Part number, e.g. "3560-HH9", "3411E-TD9", "3526-2Y9".
    public string PartNumber
    {
        get => _partNumber;
        set { _partNumber = value; OnPropertyChanged(nameof(PartNumber)); OnPropertyChanged(nameof(AuthDisplay)); }
    }
    private string _partNumber;

    // Authorisation state of this drive.
    public DriveAuthorisation Auth
    {
        get => _auth;
        // Auth drives four computed flags and the display text, so each one is raised here as
        // well.
        set { _auth = value; OnPropertyChanged(nameof(Auth)); OnPropertyChanged(nameof(IsRensaraApproved)); OnPropertyChanged(nameof(IsAuthKnown)); OnPropertyChanged(nameof(IsNonRensaraConfirmed)); OnPropertyChanged(nameof(AuthDisplay)); }
    }
    private DriveAuthorisation _auth = DriveAuthorisation.Checking;

    // True when the drive is definitely Rensara or unknown.
    public bool IsRensaraApproved => Auth is DriveAuthorisation.Rensara or DriveAuthorisation.Unknown;

    // True once the authorisation is known (Rensara or NonRensara).
    public bool IsAuthKnown => Auth is DriveAuthorisation.Rensara or DriveAuthorisation.NonRensara;

    // True when the drive is confirmed as NOT a Rensara drive.
    // Requires authorization to be confirmed — false while still Checking or Unknown.
    public bool IsNonRensaraConfirmed => IsAuthKnown && !IsRensaraApproved;

    // "Rensara", "Non-Rensara (limited)", "Checking…" or "" — used in the banner warning.
    public string AuthDisplay => Auth switch
    {
        DriveAuthorisation.Rensara    => "Rensara",
        DriveAuthorisation.NonRensara => "Non-Rensara (limited)",
        DriveAuthorisation.Checking  => "Checking…",
        _                            => "",
    };

    // Drive connection type, determined at scan time.
    public ConnectionProtocol Connection
    {
        get => _connectionProtocol;
        set { _connectionProtocol = value; OnPropertyChanged(nameof(Connection)); OnPropertyChanged(nameof(ConnectionDisplay)); }
    }
    private ConnectionProtocol _connectionProtocol = ConnectionProtocol.Unknown;

    // Short human-readable label for the connection type.
    // "Thunderbolt", "SAS", "iSCSI" or "Unknown".
    public string ConnectionDisplay => Connection switch
    {
        ConnectionProtocol.Thunderbolt => "Thunderbolt",
        ConnectionProtocol.SAS         => "SAS",
        ConnectionProtocol.ISCSI       => "iSCSI",
        _                              => "Unknown",
    };

    // Official drive name, e.g "Rensara LTO-8 HH".
    // A name containing "XTL" switches the chassis to Library; otherwise a Library chassis falls back to Desktop.
    public string RensaraDescription
    {
        get => _rensaraDescription;
        set
        {
            _rensaraDescription = value;
            OnPropertyChanged(nameof(RensaraDescription));
            OnPropertyChanged(nameof(DisplayName));
            // A null value counts as not Library, so clearing the description moves a Library
            // chassis back to Desktop.
            bool isLibrary = value?.Contains("XTL", StringComparison.OrdinalIgnoreCase) == true;
            // A saved chassis outranks the hint, so the hint neither changes nor overwrites it
            // before LoadPersistedSettings reads it.
            bool saved = ReadSetting($"chassisType_{SerialNumber}") != null;
            // Checking the field before assigning stops the Chassis setter from running, which
            // would reset Position and rewrite the settings file, when the type is already right.
            if (!saved && isLibrary && _chassisType != ChassisType.Library)
            { Chassis = ChassisType.Library; }
            else if (!saved && !isLibrary && _chassisType == ChassisType.Library)
            { Chassis = ChassisType.Desktop; }
        }
    }
    private string _rensaraDescription;

    // 3-tier display name used for sidebar and toolbar dropdown:
    //   1. RensaraDescription when set
    //   2. "Rensara LTO-8 HH" — from GenerationLabel and the form factor in Product
    //   3. INQUIRY raw text  — OEM or unknown
    public string DisplayName
    {
        get
        {
            // Tier 1 wins even when a generation label is known.
            if (!string.IsNullOrWhiteSpace(RensaraDescription))
                return RensaraDescription;
            if (!string.IsNullOrWhiteSpace(GenerationLabel))
            {
                // HH is tested first, so a product containing both "-HH" and "-TD" is labelled HH;
                // TD and FH both show as FH, and no match leaves the suffix off.
                var isHH = Product.Trim().ToUpperInvariant().Contains("-HH");
                var isTD = Product.Trim().ToUpperInvariant().Contains("-TD");
                var isFH = Product.Trim().ToUpperInvariant().Contains("-FH");
                var factor = isHH ? "HH" : (isTD || isFH ? "FH" : "");
                return $"Rensara {GenerationLabel}" + (string.IsNullOrEmpty(factor) ? "" : $" {factor}");
            }
            // The outer Trim removes the joining space when Vendor or Product is empty.
            return (Vendor.Trim() + " " + Product.Trim()).Trim();
        }
    }

    // Result of the firmware check against the manifest.
    public FirmwareCheckStatus FirmwareStatus
    {
        get => _firmwareStatus;
        // FirmwareStatus feeds the display text and HasFirmwareUpdate, so both are raised with it.
        set { _firmwareStatus = value; OnPropertyChanged(nameof(FirmwareStatus)); OnPropertyChanged(nameof(FirmwareStatusDisplay)); OnPropertyChanged(nameof(HasFirmwareUpdate)); }
    }
    private FirmwareCheckStatus _firmwareStatus = FirmwareCheckStatus.ManifestUnavailable;

    public string FirmwareLatestVersion
    {
        get => _firmwareLatestVersion;
        set { _firmwareLatestVersion = value; OnPropertyChanged(nameof(FirmwareLatestVersion)); OnPropertyChanged(nameof(FirmwareStatusDisplay)); }
    }
    private string _firmwareLatestVersion;

    // True when the manifest contains a newer firmware version than what is installed.
    public bool HasFirmwareUpdate => FirmwareStatus == FirmwareCheckStatus.UpdateAvailable;

    // The installed revision alone when no update information applies.
    // "3.40 → 4.00" when update available, "3.40 ✓" when up to date.
    public string FirmwareStatusDisplay => FirmwareStatus switch
    {
        FirmwareCheckStatus.UpToDate         => Revision + " ✓",
        FirmwareCheckStatus.UpdateAvailable  => Revision + " → " + FirmwareLatestVersion,
        FirmwareCheckStatus.AheadOfManifest  => string.Format(Loc.Get("AheadOfManifestFormat"), Revision),
        FirmwareCheckStatus.DriveNotInManifest => Revision,
        _                                    => Revision,
    };

    // Manufacture date text for the drive
    public string ManufactureDateDisplay
    {
        get => _manufactureDateDisplay;
        set { _manufactureDateDisplay = value; OnPropertyChanged(nameof(ManufactureDateDisplay)); }
    }
    private string _manufactureDateDisplay;

    // Engineering change level, e.g. "053054"
    public string EcLevel
    {
        get => _ecLevel;
        set { _ecLevel = value; OnPropertyChanged(nameof(EcLevel)); }
    }
    private string _ecLevel;

    // Friendly status text. Ready in English, otherwise translated 
    public string StatusText
    {
        get => _statusText;
        // TapeStatusIsNotReady is raised here even though it does not read StatusText.
        set { _statusText = value; OnPropertyChanged(nameof(StatusText)); OnPropertyChanged(nameof(TapeStatusIsNotReady)); }
    }
    private string _statusText = "Ready";
    // Original English string — tooltips and result messages stay in English always
    public string StatusTextEnglish { get; set; } = "Ready";

    // The drive's Windows class instance ID, its tracking ID in the activity log; null until known.
    public string? ClassInstanceId { get; set; }
    // Outcome line and exit code of the last firmware, Reset TDS or retrieve-log action.
    public string LastActionResult { get; set; } = "";
    public int LastExitCode { get; set; }

    // mkltfs exit status — "DESTINATION_UNFORMATTED", "LTFS_MEDIA", "PHYSICAL_WRITE_PROTECTED", etc.
    // "" = not yet checked
    public string LtfsStatus { get; set; } = "";

    public string Vendor { get; init; } = "";
    public string Product { get; init; } = "";
    public string Revision { get; init; } = "";
    public string SerialNumber { get; init; } = "";
    public string GenerationLabel { get; init; } = "";

    // ── UI state (mutable) ───────────────────────────────────────

    // Drive letter of the LTFS mount. Null when unmounted.
    public string? MountedDriveLetter
    {
        get => _mountedDriveLetter;
        set
        {
            _mountedDriveLetter = value;
            OnPropertyChanged(nameof(MountedDriveLetter));
            OnPropertyChanged(nameof(IsMounted));
            OnPropertyChanged(nameof(MountLabel));
        }
    }
    private string? _mountedDriveLetter;

    public bool IsMounted => _mountedDriveLetter is not null;

    // Mount button text: mount prompt when unmounted, eject text with the drive letter when mounted.
    public string MountLabel => IsMounted
        ? string.Format(Loc.Get("MountLabelEjectFormat"), _mountedDriveLetter)
        : Loc.Get("MountLabelMountLtfs");

    // True when a tape is loaded in the drive.
    public bool TapeLoaded
    {
        get => _tapeLoaded;
        // TapeLoaded also forces TapePresent to true, so TapePresent and the not-ready flag are
        // raised with it, as are the flags that hold only for a loaded tape.
        set { _tapeLoaded = value; OnPropertyChanged(nameof(TapeLoaded)); OnPropertyChanged(nameof(HasWrittenData)); OnPropertyChanged(nameof(TapePresent)); OnPropertyChanged(nameof(TapeStatusIsNotReady));
              OnPropertyChanged(nameof(IsWorm)); OnPropertyChanged(nameof(HasUncorrectedErrors)); OnPropertyChanged(nameof(IsLtfsFormatted)); }
    }
    private bool _tapeLoaded = false;

    // True when a cartridge is present in the drive; always true while TapeLoaded is set.
    public bool TapePresent
    {
        // A loaded tape counts as present even when _tapePresent was never set.
        get => _tapePresent || _tapeLoaded;
        set { _tapePresent = value; OnPropertyChanged(nameof(TapePresent)); OnPropertyChanged(nameof(TapeStatusIsNotReady)); }
    }
    private bool _tapePresent = false;

    public bool TurReady { get; set; } = false;

    /// <summary>
    /// True only for a cartridge that is present but neither loaded nor mounted.
    /// </summary>
    public bool TapeStatusIsNotReady => TapePresent && !TapeLoaded && !IsMounted;

    // True while a characterisation check is running in the background for this drive
    public bool IsCharacterising
    {
        get => _isCharacterising;
        set { _isCharacterising = value; OnPropertyChanged(nameof(IsCharacterising)); }
    }
    private bool _isCharacterising = false;

    // Volume label of the tape's LTFS index.
    public string VolumeLabel
    {
        get => _volumeLabel;
        set { _volumeLabel = value; OnPropertyChanged(nameof(VolumeLabel)); OnPropertyChanged(nameof(IsLtfsFormatted)); OnPropertyChanged(nameof(HasVolumeLabel)); }
    }
    private string _volumeLabel;

    // Name of the application that formatted the tape.
    public string? AppName
    {
        get => _appName;
        set { _appName = value; OnPropertyChanged(nameof(AppName)); OnPropertyChanged(nameof(IsLtfsFormatted)); }
    }
    private string? _appName;

    // True when the loaded tape is LTFS formatted: either by LtfsStatus, or by a volume label
    // together with an LTFS or SCSILIB application name
    public bool IsLtfsFormatted =>
        TapeLoaded && (
            LtfsStatus is "LTFS_MEDIA" or "LTFS_WRITE_PROTECTED" ||
            (!string.IsNullOrEmpty(VolumeLabel) && (AppName?.Contains("LTFS",    StringComparison.OrdinalIgnoreCase) == true ||
                                                    AppName?.Contains("SCSILIB", StringComparison.OrdinalIgnoreCase) == true)));

    // Generation checks
    public bool IsLto9  => GenerationLabel.Equals("LTO-9",  StringComparison.OrdinalIgnoreCase);
    public bool IsLto10 => GenerationLabel.Equals("LTO-10", StringComparison.OrdinalIgnoreCase);

    // True when a volume label is known
    public bool HasVolumeLabel => !string.IsNullOrEmpty(VolumeLabel);

    // MAM User Medium Text Label, taken from MamData.
    public string? UserLabel => MamData?.UserLabel;
    public bool HasUserLabel => !string.IsNullOrWhiteSpace(UserLabel);

    // ── Library drive addressing (data transfer element): set only for drives reached through a
    // library, whose commands are sent by DTE serial, port and assert mask ──
    public bool IsScirius { get; set; }
    public int? Port { get; set; }
    public string? DTESerialNumber { get; set; }
    public uint DTEAssertMask { get; set; }

    // ── Drive settings persistence ───────────────────────────────────────
    private static string SettingsPath
    {
        get
        {
            var dir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RalviTix");
            // Creates the folder on every access so the later read or write never fails because it
            // is missing.
            Directory.CreateDirectory(dir);
            return System.IO.Path.Combine(dir, "drive_settings.json");
        }
    }

    private static Dictionary<string, string> LoadAllSettings()
    {
        var all = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            // A missing file yields an empty map; any read error is swallowed and gives the
            // entries parsed before it.
            if (!System.IO.File.Exists(SettingsPath)) return all;
            foreach (var line in System.IO.File.ReadAllLines(SettingsPath))
            {
                var eq = line.IndexOf('=');
                // Splits at the first '=', so values may contain '='; lines without one or
                // starting with '=' are dropped, and a repeated key keeps the last value.
                if (eq > 0) all[line[..eq]] = line[(eq + 1)..];
            }
        }
        catch { }
        return all;
    }

    /// <summary>
    /// Read-modify-write of the whole file; errors are swallowed, so a failed save only loses the
    /// choice.
    /// </summary>
    private static void SaveSetting(string key, string value)
    {
        try
        {
            var all = LoadAllSettings();
            all[key] = value;
            // Rewrites every line, keeping other drives' entries alongside the changed one.
            System.IO.File.WriteAllLines(SettingsPath, all.Select(kv => $"{kv.Key}={kv.Value}"));
        }
        catch { }
    }

    private static string? ReadSetting(string key)
    {
        var all = LoadAllSettings();
        return all.TryGetValue(key, out var v) ? v : null;
    }

    // chassisType_<serial> / drivePosition_<serial> in drive_settings.json persist across
    // rescans and restarts.
    /// <summary>
    /// Drive chassis types supported by the app.
    /// </summary>
    public enum ChassisType { Desktop, Rack, Library }

    /// <summary>
    /// Known drive positions in a chassis.
    /// </summary>
    public enum DrivePosition { Unset, Top, Lower, Left, Right, Lone, Slot1, Slot2, Slot3, Slot4, ExpSlot1, ExpSlot2, ExpSlot3, ExpSlot4 }

    public sealed class PositionOption
    {
        public DrivePosition Value { get; init; }
        public string Label { get; init; } = "";
        public override string ToString() => Label;
    }

    private static PositionOption MakeOpt(DrivePosition v, string label) =>
        new() { Value = v, Label = label };

    // Static arrays — these never change, so we allocate them once at class load time
    private static PositionOption[] DesktopOptions { get; } = new[]
    {
        MakeOpt(DrivePosition.Unset,  Loc.Get("PositionSelectPosition")),
        MakeOpt(DrivePosition.Top,    Loc.Get("PositionTopDrive")),
        MakeOpt(DrivePosition.Lower,  Loc.Get("PositionLowerDrive")),
        MakeOpt(DrivePosition.Lone,   Loc.Get("PositionLoneDrive"))
    };

    private static PositionOption[] RackOptions { get; } = new[]
    {
        MakeOpt(DrivePosition.Unset, Loc.Get("PositionSelectPosition")),
        MakeOpt(DrivePosition.Left,  Loc.Get("PositionLeftDrive")),
        MakeOpt(DrivePosition.Right, Loc.Get("PositionRightDrive")),
        MakeOpt(DrivePosition.Lone,  Loc.Get("PositionLoneDrive"))
    };

    private static PositionOption[] LibraryOptions { get; } = new[]
    {
        MakeOpt(DrivePosition.Unset,    Loc.Get("PositionSelectPosition")),
        MakeOpt(DrivePosition.Slot1,    Loc.Get("PositionSlot1")),
        MakeOpt(DrivePosition.Slot2,    Loc.Get("PositionSlot2")),
        MakeOpt(DrivePosition.Slot3,    Loc.Get("PositionSlot3")),
        MakeOpt(DrivePosition.Slot4,    Loc.Get("PositionSlot4")),
        MakeOpt(DrivePosition.ExpSlot1, Loc.Get("PositionExpSlot1")),
        MakeOpt(DrivePosition.ExpSlot2, Loc.Get("PositionExpSlot2")),
        MakeOpt(DrivePosition.ExpSlot3, Loc.Get("PositionExpSlot3")),
        MakeOpt(DrivePosition.ExpSlot4, Loc.Get("PositionExpSlot4"))
    };

    /// <summary>
    /// Any chassis value not listed falls back to the Desktop options.
    /// </summary>
    public static PositionOption[] PositionsFor(ChassisType ct) => ct switch
    {
        ChassisType.Rack    => RackOptions,
        ChassisType.Library => LibraryOptions,
        _                   => DesktopOptions,
    };

    // Rank for sorting: desktop/rack have Top+Lower; library slots sort after them.
    public int PositionRank => _position switch
    {
        DrivePosition.Top   or DrivePosition.Left => 0,
        DrivePosition.Lone  or DrivePosition.Unset => 1,
        DrivePosition.Lower or DrivePosition.Right => 2,
        DrivePosition.Slot1    => 10,
        DrivePosition.Slot2    => 11,
        DrivePosition.Slot3    => 12,
        DrivePosition.Slot4    => 13,
        DrivePosition.ExpSlot1 => 14,
        DrivePosition.ExpSlot2 => 15,
        DrivePosition.ExpSlot3 => 16,
        DrivePosition.ExpSlot4 => 17,
        _ => 1,
    };

    /// <summary>
    /// Chassis type for this drive. Defaults to Desktop.
    /// Changing the type updates available position options accordingly.
    /// </summary>
    public ChassisType Chassis
    {
        get => _chassisType;
        set
        {
            _chassisType = value;
            OnPropertyChanged(nameof(Chassis));
            OnPropertyChanged(nameof(ChassisDesktopSelected));
            OnPropertyChanged(nameof(ChassisRackSelected));
            OnPropertyChanged(nameof(ChassisLibrarySelected));
            OnPropertyChanged(nameof(IsLibraryChassis));
            // A position belongs to one chassis layout, so changing chassis clears it; this writes
            // the field directly, so the cleared position is not persisted here.
            _position = DrivePosition.Unset;
            OnPropertyChanged(nameof(PositionOptions));
            OnPropertyChanged(nameof(SelectedPositionOption));
            OnPropertyChanged(nameof(PositionRank));
            // Saved on every assignment, including the automatic switch from RensaraDescription.
            PersistChassis();
        }
    }
    private ChassisType _chassisType;
    public bool ChassisDesktopSelected => _chassisType == ChassisType.Desktop;
    public bool ChassisRackSelected    => _chassisType == ChassisType.Rack;
    public bool ChassisLibrarySelected => _chassisType == ChassisType.Library;
    public bool IsLibraryChassis => _chassisType == ChassisType.Library;

    public DrivePosition Position
    {
        get => _position;
        set
        {
            // Skipping equal values avoids a needless file write.
            if (_position == value) return;
            _position = value;
            OnPropertyChanged(nameof(Position));
            OnPropertyChanged(nameof(SelectedPositionOption));
            OnPropertyChanged(nameof(PositionRank));
            PersistPosition();
        }
    }
    private DrivePosition _position;

    public PositionOption[] PositionOptions => PositionsFor(_chassisType);

    public PositionOption? SelectedPositionOption
    {
        // Null when the current position is not in this chassis's list, e.g. a persisted Slot1 on
        // a Desktop chassis.
        get => System.Array.Find(PositionOptions, o => o.Value == _position);
        // Null selections are ignored so a list reset in the UI does not clear the stored
        // position.
        set { if (value != null) Position = value.Value; }
    }

    // Stored in drive_settings.json keyed by serial number
    // so they survive full app restarts without needing a database.
    private void PersistChassis()  => SaveSetting($"chassisType_{SerialNumber}", _chassisType.ToString());
    private void PersistPosition() => SaveSetting($"drivePosition_{SerialNumber}", _position.ToString());

    // Call this once device enumeration is done and RensaraDescription is available.
    // Order of precedence: persisted user choice > breadcrumb "XTL" hint > Desktop/Unset default.
    public void LoadPersistedSettings()
    {
        // Fields are set directly so loading does not clear the position or rewrite the file; a
        // missing or unparsable value keeps the current one.
        if (Enum.TryParse<ChassisType>(ReadSetting($"chassisType_{SerialNumber}"), out var ct))
            _chassisType = ct;
        if (Enum.TryParse<DrivePosition>(ReadSetting($"drivePosition_{SerialNumber}"), out var pos))
            _position = pos;
        // Raised by hand because the backing fields were set without their setters.
        OnPropertyChanged(nameof(Chassis));
        OnPropertyChanged(nameof(ChassisDesktopSelected));
        OnPropertyChanged(nameof(ChassisRackSelected));
        OnPropertyChanged(nameof(ChassisLibrarySelected));
        OnPropertyChanged(nameof(IsLibraryChassis));
        OnPropertyChanged(nameof(PositionOptions));
        OnPropertyChanged(nameof(SelectedPositionOption));
        OnPropertyChanged(nameof(Position));
        OnPropertyChanged(nameof(PositionRank));
    }

    // ── Drive health data ──────────────────────────────

    // True while health data is being fetched in the background
    public bool IsHealthFetching
    {
        get => _isHealthFetching;
        set { _isHealthFetching = value; OnPropertyChanged(nameof(IsHealthFetching)); }
    }
    private bool _isHealthFetching = false;

    // True when the shown MAM data is from an earlier read (DriveHealthData.MamStale).
    public bool IsMamStale
    {
        get => _isMamStale;
        set { _isMamStale = value; OnPropertyChanged(nameof(IsMamStale)); }
    }
    private bool _isMamStale = false;

    // True while the drive is in a passing state (connecting, fetching) that a failed fetch clears.
    public bool IsTransient
    {
        get => _isTransient;
        set { _isTransient = value; OnPropertyChanged(nameof(IsTransient)); }
    }
    private bool _isTransient = false;

    // Full health data — null until the first health query completes.
    // Setting this triggers individual field change notifications for bindings.
    public DriveHealthData? HealthData
    {
        get => _healthData;
        set
        {
            // HealthData feeds many pass-through properties, each of which must be raised here.
            _healthData = value;
            OnPropertyChanged(nameof(HealthData));
            OnPropertyChanged(nameof(HasTemp));
            OnPropertyChanged(nameof(HasHumidity));
            OnPropertyChanged(nameof(HasPoh));
            OnPropertyChanged(nameof(HasHeadFault));
            OnPropertyChanged(nameof(HasAlerts));
            OnPropertyChanged(nameof(TapeAlertFlags));
            OnPropertyChanged(nameof(HasWrittenData));
            OnPropertyChanged(nameof(HasUncorrectedErrors));
            OnPropertyChanged(nameof(ErrDisplay));
            OnPropertyChanged(nameof(IsWorm));
        }
    }
    private DriveHealthData? _healthData = null;

    // MAM attributes of the loaded cartridge
    public MamAttributes? MamData
    {
        get => _mamData;
        set
        {
            _mamData = value;
            OnPropertyChanged(nameof(MamData));
            OnPropertyChanged(nameof(UserLabel));
            OnPropertyChanged(nameof(HasUserLabel));
        }
    }
    private MamAttributes? _mamData = null;

    // Convenience pass-throughs so XAML bindings don't need to navigate through HealthData?
    public bool HasTemp       => HealthData?.HasTemp       ?? false;
    public bool HasHumidity   => HealthData?.HasHumidity   ?? false;
    public bool HasPoh        => HealthData?.HasPoh        ?? false;
    public bool HasHeadFault  => HealthData?.HasHeadFault  ?? false;
    public bool HasAlerts     => HealthData?.HasAlerts     ?? false;

    // Expanded list of active TapeAlert flag items for the UI badges
    public IEnumerable<TapeAlertFlagItem> TapeAlertFlags => 
        HealthData?.TapeAlertCodes.Select(c => new TapeAlertFlagItem 
        { 
            Label = DriveHealthData.TapeAlertLabel(c),
            IsCritical = DriveHealthData.TapeAlertIsCritical(c)
        }) ?? Enumerable.Empty<TapeAlertFlagItem>();

    /// <summary>Data symbol visible when any lifetime counter is populated.</summary>
    public bool HasWrittenData => HealthData?.DriveLifetimeMBWritten.HasValue == true || HealthData?.DriveLifetimeMBRead.HasValue == true;
    /// <summary>Non-recoverable uncorrected errors on the loaded cartridge.</summary>
    public bool HasUncorrectedErrors => TapeLoaded && ((HealthData?.WriteErrorsUncorrected ?? 0) > 0 || (HealthData?.ReadErrorsUncorrected ?? 0) > 0);
    /// <summary>W:x R:y text for the bracket strip.</summary>
    public string ErrDisplay => $"W:{HealthData?.WriteErrorsUncorrected ?? 0} R:{HealthData?.ReadErrorsUncorrected ?? 0}";
    /// <summary>WORM banner trigger — loaded tape reported as WORM.</summary>
    public bool IsWorm => TapeLoaded && (HealthData?.IsWORM ?? false);

    // Selection state in the drive list
    public bool IsSelected
    {
        get => _isSelected;
        set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
    }
    private bool _isSelected = false;

    // ── LTO-9 cartridge optimisation ───────────────────────────────────────
    public enum OptimisationStatus { NotNeeded, Needed, InProgress }

    // Null = not checked yet.
    public OptimisationStatus? MediaOptStatus
    {
        get => _optStatus;
        set { _optStatus = value; OnPropertyChanged(nameof(MediaOptStatus)); OnPropertyChanged(nameof(HasOptStatus)); OnPropertyChanged(nameof(OptStatusDisplay)); }
    }
    private OptimisationStatus? _optStatus;

    public bool HasOptStatus => _optStatus.HasValue && IsLto9;
    /// <summary>
    /// Null or any other value shows a dash.
    /// </summary>
    public string OptStatusDisplay => _optStatus switch
    {
        OptimisationStatus.NotNeeded  => Loc.Get("OptCharacterised"),
        OptimisationStatus.Needed     => Loc.Get("OptNeedsCharacterisation"),
        OptimisationStatus.InProgress => Loc.Get("OptInProgress"),
        _                             => "–",
    };

    // Window title / post-op headers, e.g. "Drive1 (0)" for HbtlTarget 0.
    public string DriveLabel => $"Drive{HbtlTarget + 1} ({HbtlTarget})";

    // One-line summary of the drive.
    public string DisplaySummary =>
        $"#{HbtlTarget}  tape{TapeIndex}  {Vendor.Trim()} {Product.Trim()}  [{GenerationLabel}]" +
        $"  S/N:{SerialNumber.Trim()}";

    // True while an operation runs on this drive; clearing it resets ActiveOperation to None.
    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            _isBusy = value;
            // Clearing busy resets the operation to None; setting busy leaves ActiveOperation
            // unchanged.
            if (!value) _activeOperation = ActiveOperation.None;
            OnPropertyChanged(nameof(IsBusy));
            OnPropertyChanged(nameof(IsNotBusy));
            if (!value) OnPropertyChanged(nameof(ActiveOperation));
        }
    }
    private bool _isBusy;

    public bool IsNotBusy => !_isBusy;

    // The operation currently running on this drive.
    public ActiveOperation ActiveOperation
    {
        get => _activeOperation;
        set { _activeOperation = value; OnPropertyChanged(nameof(ActiveOperation)); }
    }
    private ActiveOperation _activeOperation;

    /// <summary>Cancels any running operation and returns a fresh cancellation token.</summary>
    public CancellationToken NewCancellationToken()
    {
        // The old source is cancelled before disposal so work holding its token stops, and each
        // call hands out only the newest token.
        _cts.Cancel();
        _cts.Dispose();
        _cts = new CancellationTokenSource();
        return _cts.Token;
    }
    private CancellationTokenSource _cts = new();

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public void Dispose()
    {
        // Cancels running work before releasing the source.
        _cts.Cancel();
        _cts.Dispose();
    }
}
