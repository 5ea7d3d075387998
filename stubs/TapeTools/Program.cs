// TapeTools: a stand-in for the outside programs RalviTix drives, for tests off Windows.
// It emulates ONE LTO drive with ONE cartridge and answers as the maker's rensara-tapediag.exe,
// IBM's itdt.exe and the IBM LTFS for Windows commands (LtfsCmdDrives/Assign/Eject/Unassign/
// Format/Unformat, mkltfs, ltfsck), in the output formats RalviTix's parsers read (DiagProcess,
// LTFSService). The wrappers in tools/ (named like the .exe files) run this with the tool name
// first. The drive's state lives in $TAPETOOLS_STATE/drive.json and changes with every command:
// cartridge seated/loaded, LTFS letter, LTFS formatted or wiped (MAM barcode/application name),
// index generations, consistency, health counters. Tests set up a drive by writing drive.json
// with only the fields they change; the rest take the defaults below.
using System.Text.Json;

namespace TapeTools;

public sealed class DriveState
{
    // Identity
    public string Vendor = "IBM", Product = "ULTRIUM-HH9", Revision = "Q3F4", Serial = "10WT036912";
    public string PartNumber = "3560-HH9", Generation = "LTO-9", Manufactured = "2024-03-11", EcLevel = "053054";
    public string Hbtl = "H0-B0-T3-L0";
    public int TapeIndex = 0;
    public string Connection = "sas";            // sas | thunderbolt | none (no ATTO adapter)
    // Cartridge
    public bool TapePresent = true, TapeLoaded = true, WriteProtected = false;
    public int Activity = 0;                     // log page 11h activity (0x0A/0x0B = characterising)
    public string CartridgeSerial = "WD7073L8";
    public ulong TapeLoads = 12, TapeMBWritten = 120_000, TapeMBRead = 80_000, TapeCapacityMB = 18_000_000;
    // LTFS
    public string? Letter = null;
    public bool Formatted = true, Consistent = true;
    public string Barcode = "WD7073L8", VolumeName = "BACKUP01", VolumeUuid = "C886BDCE7BF84F66876BD38BF92ABD16";
    public string FormatTime = "2026-05-18 12:51:13";
    public List<Gen> Generations = [new(1, "2026-05-18 12:51:13", 0, 5, null), new(2, "2026-05-18 14:02:40", 1, 120, "Nightly"), new(3, "2026-05-19 09:15:02", 1, 260, null)];
    public int CurrentGeneration = 3;
    // Drive health
    public int TempC = 38, Humidity = 41;
    public uint PowerOnHours = 1530, DriveLoads = 412, Cleanings = 3, PowerCycles = 97;
    public ulong DriveMBWritten = 9_500_000, DriveMBRead = 7_200_000;
    public byte HeadFault = 0;                   // open data readers; non-zero = head element fault
    public string HeadFaultMode = "none";        // none | cleanable (a cleaning clears it) | hard; each load then counts a hit
    public List<ushort> TapeAlerts = [];
    public bool DriveFault = false;              // itdt tests fail on a faulty drive

    public record Gen(int Number, string Time, int Partition, int Position, string? Message);

    public bool HeldByLtfs => Letter != null && TapeLoaded;
    public string Dotted => string.Join('.', Hbtl.Split('-').Select(p => p[1..]));
}

public static class Program
{
    static DriveState S = new();
    static readonly JsonSerializerOptions Json = new() { IncludeFields = true, WriteIndented = true };
    static string StatePath => Path.Combine(Environment.GetEnvironmentVariable("TAPETOOLS_STATE") ?? ".", "drive.json");

    public static int Main(string[] args)
    {
        // Each command only loads and rewrites drive.json, and no device is opened, unlike the
        // tools it answers for, which act on a real drive.
        if (File.Exists(StatePath)) S = JsonSerializer.Deserialize<DriveState>(File.ReadAllText(StatePath), Json)!;
        var a = args.Skip(1).ToList();
        int rc = args.FirstOrDefault() switch
        {
            "rensara-tapediag" => Tapediag(a),
            "itdt"             => Itdt(a),
            "LtfsCmdDrives"    => Drives(),
            "LtfsCmdAssign"    => Assign(a),
            "LtfsCmdEject"     => OnLetter(a, () => { S.TapeLoaded = false; Console.WriteLine("Ejected."); }),
            "LtfsCmdUnassign"  => OnLetter(a, () => { S.Letter = null; Console.WriteLine("Unassigned."); }),
            "LtfsCmdFormat"    => OnLetter(a, () => Format(Opt(a, "/S:") ?? S.CartridgeSerial, Opt(a, "/N:") ?? "")),
            "LtfsCmdUnformat"  => OnLetter(a, Wipe),
            "mkltfs"           => Mkltfs(a),
            "ltfsck"           => Ltfsck(a),
            _                  => Say(9, $"TapeTools: unknown tool '{args.FirstOrDefault()}'"),
        };
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(StatePath))!);
        File.WriteAllText(StatePath, JsonSerializer.Serialize(S, Json));
        return rc;
    }

    static int Say(int rc, string msg) { Console.WriteLine(msg); return rc; }
    static int NoMedium() => Say(2, "CHECK CONDITION\nSense: Key=0x02 ASC=0x3A ASCQ=0x00 (MEDIUM NOT PRESENT)");
    static int Busy() => Say(5, "DeviceIoControl failed: the device is in use by another process (LTFS).");
    static string? Opt(List<string> a, string prefix) =>
        a.FirstOrDefault(x => x.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))?[prefix.Length..].Trim('"');

    // ── rensara-tapediag [-v] <command> [args] <device index> ───────────────────────────────────
    static int Tapediag(List<string> a)
    {
        bool verbose = a.Remove("-v");
        var cmd = a.FirstOrDefault() ?? "";
        if (cmd is not ("scan" or "hba") && a.LastOrDefault() != "0") return Say(3, $"No such device: {a.LastOrDefault()}");
        switch (cmd)
        {
            case "scan":
                Console.WriteLine($"Device 0: \\\\.\\Tape{S.TapeIndex}\n  Target     : {S.Hbtl.Split('-')[2][1..]}\n  Vendor     : {S.Vendor}\n" +
                                  $"  Product    : {S.Product}\n  Revision   : {S.Revision}\n  Serial     : {S.Serial}\n  Generation : {S.Generation}\n1 device(s) found.");
                return 0;
            case "hba":
                Console.WriteLine("Host adapters:");
                if (S.Connection != "none") Console.WriteLine("  HBA 0: ATTO ExpressSAS H1280 <port 0> SAS 12Gb/s");
                Console.WriteLine(S.Connection == "thunderbolt" ? "Thunderbolt: ATTO ThunderLink TLSS-3102 (connected)" : "Thunderbolt: none");
                return 0;
            case "tur":
                if (S.HeldByLtfs) return Busy();
                if (verbose) Console.WriteLine($"Medium: {(S.TapePresent ? $"{S.CartridgeSerial}, {(S.TapeLoaded ? "loaded" : "seated, not loaded")}" : "none")}");
                if (!S.TapePresent) return NoMedium();
                if (!S.TapeLoaded) return Say(2, "CHECK CONDITION\nSense: Key=0x02 ASC=0x04 ASCQ=0x02 (NOT READY, INITIALIZING COMMAND REQUIRED)");
                if (S.Activity is 0x0A or 0x0B) return Say(2, "CHECK CONDITION\nSense: Key=0x02 ASC=0x04 ASCQ=0x01 (NOT READY, BECOMING READY)");
                return Say(0, "TEST UNIT READY: GOOD");
            case "logpage":
                Console.WriteLine($"Log page 0x11 (DT Device Status)\n  Device activity : 0x{S.Activity:X2}");
                return 0;
            case "vpd":
                Console.WriteLine($"VPD page 0x80 (Unit Serial Number)\n  Serial number : {S.Serial}\n  Part number   : {S.PartNumber}\n" +
                                  $"  Manufactured  : {S.Manufactured}\n  EC level      : {S.EcLevel}");
                return 0;
            case "devinfo":
                Console.WriteLine($"{S.Vendor} {S.Product} rev {S.Revision} S/N {S.Serial} ({S.Generation}, P/N {S.PartNumber})\n  Address : {S.Hbtl}");
                return 0;
            case "mam":
                if (!S.TapePresent) return NoMedium();
                var only = a.Count == 3 ? Convert.ToInt32(a[1], 16) : (int?)null;
                foreach (var (id, name, value) in Mam())
                    if (only is null || only == id) Console.WriteLine($"[0x{id:X4}] {name,-28}: {value}");
                if (only is null && S.HeldByLtfs) Console.WriteLine($"LTFS mount : {S.Letter}:");
                return 0;
            case "health":
                var tape = S.TapeLoaded;
                Console.WriteLine($"Temperature (C)          : {S.TempC}\nHumidity (%)             : {S.Humidity}\nPower-on hours           : {S.PowerOnHours}\n" +
                                  $"Load count               : {S.DriveLoads}\nCleaning operations      : {S.Cleanings}\nPower cycles             : {S.PowerCycles}\n" +
                                  $"Lifetime MB written      : {S.DriveMBWritten}\nLifetime MB read         : {S.DriveMBRead}\n" +
                                  (tape ? $"Native capacity (MB)     : {S.TapeCapacityMB}\nUsed capacity (MB)       : {S.TapeMBWritten}\n" +
                                          $"Write protected          : {(S.WriteProtected ? "yes" : "no")}\nWORM                     : no\n" : "") +
                                  $"Write errors uncorrected : 0\nRead errors uncorrected  : 0\nCleaning required        : no\n" +
                                  $"Open data readers        : {S.HeadFault}\nOpen servo readers       : 0\nShorted data readers     : 0\n" +
                                  $"Shorted servo readers    : 0\nOpen data writers        : 0\n" +
                                  $"TapeAlert flags          : {(S.TapeAlerts.Count == 0 ? "none" : string.Join(' ', S.TapeAlerts))}\n" +
                                  $"MAM stale                : {(tape ? "no" : "yes")}");
                return 0;
            case "load":
                if (S.HeldByLtfs) return Busy();
                if (!S.TapePresent) return NoMedium();
                if (!S.TapeLoaded) { S.TapeLoaded = true; S.DriveLoads++; S.TapeLoads++; if (S.HeadFaultMode != "none") S.HeadFault++; }
                return Say(0, "LOAD: GOOD");
            case "unload":
                if (S.HeldByLtfs) return Busy();
                if (!S.TapePresent) return NoMedium();
                S.TapeLoaded = false;
                return Say(0, "UNLOAD: GOOD");
            case "clean":
                if (S.TapeLoaded) return Say(2, "Cannot clean: a data tape is loaded.");
                S.Cleanings++;
                if (S.HeadFaultMode == "cleanable") S.HeadFaultMode = "none";
                return Say(0, "Cleaning time: 45 s");
            case "resethf":
                Console.WriteLine($"Head fault counters reset: {S.HeadFault} hit(s) cleared");
                S.HeadFault = 0;
                return 0;
            default:
                return Say(3, $"Unknown command: {cmd}");
        }
    }

    /// <summary>
    /// Manufacturer, serial suffix, manufacture date, density code and medium type are fixed text
    /// here, whereas a real cartridge reports the values held in its own memory.
    /// </summary>
    static IEnumerable<(int id, string name, string value)> Mam()
    {
        yield return (0x0000, "Remaining capacity (MiB)", (S.TapeCapacityMB - S.TapeMBWritten).ToString());
        yield return (0x0001, "Maximum capacity (MiB)", S.TapeCapacityMB.ToString());
        yield return (0x0003, "Load count", S.TapeLoads.ToString());
        yield return (0x0006, "Formatted density code", "96");
        yield return (0x020A, "Last load drive", $"{S.Vendor} {S.Serial}");
        yield return (0x0220, "Lifetime MB written", S.TapeMBWritten.ToString());
        yield return (0x0221, "Lifetime MB read", S.TapeMBRead.ToString());
        yield return (0x0400, "Medium manufacturer", "FUJIFILM");
        yield return (0x0401, "Medium serial number", S.CartridgeSerial + "0000");
        yield return (0x0406, "Medium manufacture date", "20240110");
        yield return (0x0408, "Medium type", "0");
        yield return (0x0801, "Application name", S.Formatted ? "LTFS" : "");
        yield return (0x0802, "Application version", S.Formatted ? "2.4.5.1" : "");
        yield return (0x0803, "User medium text label", S.Formatted ? S.VolumeName : "");
        yield return (0x0806, "Barcode", S.Formatted ? S.Barcode : "");
    }

    // ── itdt scan | itdt -f <device> <command> ─────────────────────────────────────────────────
    static int Itdt(List<string> a)
    {
        if (a.FirstOrDefault() == "scan")
            return Say(0, $"Scan Results:\n#0 \\\\.\\Tape{S.TapeIndex} - [{S.Product}]-[{S.Revision}] S/N:{S.Serial} {S.Hbtl} (Generic-Device)");
        if (a.Count < 3 || a[0] != "-f" || (a[1] != S.Hbtl && a[1] != $"tape{S.TapeIndex}")) return Say(10, "Device not found.");
        if (S.HeldByLtfs) return Say(6, "Device is busy (in use by LTFS).");
        var cmd = a[2];
        var file = $"{S.Serial}_{cmd}.txt";
        switch (cmd)
        {
            case "standardtest" or "systemtest" or "fullwrite":
                if (!S.TapePresent) return Say(4, "No cartridge in drive.\nResult:FAILED");
                if (S.Formatted) return Say(45, "CARTRIDGE IS PARTITIONED - test needs an unpartitioned cartridge.\nResult:FAILED");
                if (!S.TapeLoaded) { S.TapeLoaded = true; S.DriveLoads++; S.TapeLoads++; }
                // The tests finish at once and simply record 4,096 MB, or the whole capacity for
                // fullwrite, as written; nothing is written to a tape.
                ulong mb = cmd == "fullwrite" ? S.TapeCapacityMB : 4_096;
                var result = S.DriveFault ? "FAILED" : "PASSED";
                if (!S.DriveFault) { S.TapeMBWritten = mb; S.DriveMBWritten += mb; S.DriveMBRead += mb; }
                var text = $"{cmd} on {S.Hbtl} S/N {S.Serial}\nWrite/read {mb} MB: {(S.DriveFault ? "error (write failure)" : "ok")}\nResult:{result}";
                File.WriteAllText(file, text);
                return Say(S.DriveFault ? 1 : 0, text);
            case "inquiry":
                return Say(0, $"Vendor identification : {S.Vendor}\nProduct identification : {S.Product}\n" +
                              $"Product revision level : {S.Revision}\nUnit serial number : {S.Serial}\nAddress : {S.Hbtl}");
            case "dump":
                // The dump file holds this program's JSON state, not a dump read from the drive.
                File.WriteAllText($"{S.Serial}_dump.dmp", JsonSerializer.Serialize(S, Json));
                return Say(0, $"Dump saved to {S.Serial}_dump.dmp");
            case "rmp":
                if (!S.TapeLoaded) return Say(4, "No cartridge loaded.");
                S.Activity = 0;
                File.WriteAllText(file, $"Media parameters reset on {S.CartridgeSerial}");
                return Say(0, "Resetting media parameters ... done");
            case "ucode":
                var fw = a.ElementAtOrDefault(3) ?? "";
                if (!File.Exists(fw)) return Say(2, $"Cannot open microcode file {fw}");
                // The new firmware level comes from the file name's second part, so "HH9_Q3F5.ro"
                // gives Q3F5, whereas a real drive reports the level it loaded from the file's
                // contents.
                var parts = Path.GetFileNameWithoutExtension(fw).Split('_', '.');
                var level = parts.Length > 1 ? parts[1].ToUpperInvariant() : "";
                Console.WriteLine($"Downloading microcode {Path.GetFileName(fw)} ...");
                if (level == S.Revision) return Say(1, "FW LEVEL DIDN'T CHANGE");
                S.Revision = level;
                File.WriteAllText(file, $"Firmware now {level}");
                return Say(0, $"Microcode download complete, level {level}.");
            default:
                return Say(3, $"Unknown command: {cmd}");
        }
    }

    // ── IBM LTFS ───────────────────────────────────────────────────────────────────────────────
    static int Drives()
    {
        string status = !S.TapePresent ? "NO_MEDIA"
            : S.Letter == null ? "RESET"
            : !S.TapeLoaded ? "NO_MEDIA"
            : !S.Formatted ? "LTFS_UNFORMATTED"
            : !S.Consistent ? "LTFS_ERROR"
            : S.WriteProtected ? "LTFS_WRITE_PROTECTED" : "LTFS_MEDIA";
        Console.WriteLine("Assigned   Serial          Address    Status\n" + new string('-', 52));
        Console.WriteLine($"{S.Letter ?? "",-9}  {S.Serial,-14}  {S.Dotted,-9}  {status}");
        return 0;
    }

    static int Assign(List<string> a)
    {
        if (a.Count < 2 || a[1] != S.Dotted) return Say(1, $"LTFS drive address not found: {a.ElementAtOrDefault(1)}");
        if (S.Letter != null) return Say(1, $"Drive already assigned to {S.Letter}:");
        S.Letter = a[0].TrimEnd(':').ToUpperInvariant();
        if (S.TapePresent && !S.TapeLoaded) { S.TapeLoaded = true; S.DriveLoads++; S.TapeLoads++; }
        return Say(0, $"Assigned {S.Letter}: to {S.Dotted}");
    }

    static int OnLetter(List<string> a, Action act)
    {
        if (S.Letter == null || a.FirstOrDefault()?.TrimEnd(':').ToUpperInvariant() != S.Letter)
            return Say(1, $"No LTFS drive at {a.FirstOrDefault()}:");
        act();
        return 0;
    }

    static void Format(string barcode, string name)
    {
        S.Formatted = true; S.Consistent = true; S.Barcode = barcode; S.VolumeName = name;
        S.VolumeUuid = Guid.NewGuid().ToString("N").ToUpperInvariant();
        S.FormatTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        S.Generations = [new(1, S.FormatTime, 0, 5, null)];
        S.CurrentGeneration = 1;
        Console.WriteLine($"LTFS15024I Medium formatted successfully (barcode {barcode}).");
    }

    static void Wipe()
    {
        S.Formatted = false; S.Consistent = true; S.Barcode = ""; S.VolumeName = ""; S.Generations = []; S.CurrentGeneration = 0;
        Console.WriteLine("LTFS15049I Medium unformatted successfully.");
    }

    static void AddGeneration(string? message)
    {
        if (!S.Formatted || S.Generations.Count == 0) return;
        var last = S.Generations[^1];
        // Each new generation sits a fixed 40 past the previous one on partition 1; these
        // positions are not read from any tape.
        S.Generations.Add(new(last.Number + 1, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), 1, last.Position + 40, message));
        S.CurrentGeneration = last.Number + 1;
    }

    // mkltfs --device=<addr> [--wipe | --volume-name=… --blocksize=… --force --tape-serial=…]
    static int Mkltfs(List<string> a)
    {
        if (Opt(a, "--device=") != S.Dotted) return Say(2, "LTFS12019E Cannot open device.");
        if (S.HeldByLtfs) return Say(2, "LTFS12019E Device is in use by the LTFS service.");
        if (!S.TapePresent) return Say(2, "LTFS12016E No medium in drive.");
        if (!S.TapeLoaded) { S.TapeLoaded = true; S.DriveLoads++; S.TapeLoads++; }
        if (a.Contains("--wipe"))
        {
            if (!S.Formatted) return Say(1, "LTFS15050I Medium is not LTFS formatted; nothing to remove.");
            Wipe();
            return 0;
        }
        if (S.Formatted && !a.Contains("--force")) return Say(1, "LTFS15047E Medium is already formatted.");
        Format(Opt(a, "--tape-serial=") ?? S.CartridgeSerial, Opt(a, "--volume-name=") ?? "");
        return 0;
    }

    // ltfsck [-l | --salvage-rollback-points | -g N (-n | -r -k|-j) | -z | -f] <addr>
    static int Ltfsck(List<string> a)
    {
        Console.WriteLine("LTFS16000I Starting ltfsck, LTFS version 2.4.5.1, log level 2.");
        if (a.LastOrDefault() != S.Dotted) return Say(2, "LTFS12019E Cannot open device.");
        if (S.HeldByLtfs) return Say(16, "LTFS12019E Device is in use by the LTFS service.");
        if (!S.TapePresent) return Say(2, "LTFS12016E No medium in drive.");
        if (!S.Formatted) return Say(8, "LTFS16013E Medium is not LTFS formatted.");
        // Block size, compression and both partition sizes are fixed text; only the barcode, UUID,
        // format time and current generation come from the state.
        Console.WriteLine($"LTFS10006I Volume information\n  Volser (bar code)  : {S.Barcode}\n  Volume UUID        : {S.VolumeUuid}\n" +
                          $"  Format time        : {S.FormatTime}\n  Current generation : {S.CurrentGeneration}\n  Block size         : 524288\n  Compression of LTFS1602 : Enabled\n" +
                          $"  Index partition    : ID = 0 , Size = 362229206 bytes\n  Data partition     : ID = 1 , Size = 17999637790720 bytes\n" +
                          $"  Medium Label = barcode={S.Barcode} application name=LTFS format version=2.4.0");
        int latest = S.Generations.Count > 0 ? S.Generations[^1].Number : 0;
        int gi = a.IndexOf("-g");
        int g = gi >= 0 && int.TryParse(a.ElementAtOrDefault(gi + 1), out var n) ? n : -1;

        if (a.Contains("-l") || a.Contains("--salvage-rollback-points"))
        {
            Console.WriteLine("LTFS16088I Listing rollback points");
            for (int i = S.Generations.Count - 1; i >= 0; i--)
            {
                var x = S.Generations[i];
                var link = i == 0 ? $"({x.Partition}, {x.Position}) <<Initial Index>>" : $"({x.Partition}, {x.Position} -> {S.Generations[i - 1].Partition}, {S.Generations[i - 1].Position})";
                Console.WriteLine($"  {x.Number}: {x.Time} {link}\n  ({DateTime.Parse(x.Time).ToUniversalTime():yyyy-MM-dd HH:mm:ss} UTC)\n  {x.Message ?? "No commit message"}");
            }
            return 0;
        }
        if (g >= 0)
        {
            if (!S.Generations.Any(x => x.Number == g)) return Say(4, $"LTFS16070E Generation {g} not found.");
            if (a.Contains("-n"))
                return g == latest && !S.Consistent ? Say(4, $"LTFS16071E Generation {g} index is damaged.") : Say(0, $"LTFS16072I Generation {g} is valid.");
            if (a.Contains("-r"))
            {
                // -j erases the later generations; -k keeps them and writes the rolled-back index
                // as a new generation.
                if (a.Contains("-j")) { S.Generations.RemoveAll(x => x.Number > g); S.CurrentGeneration = g; }
                else AddGeneration($"Rollback to generation {g}");
                S.Consistent = true;
                return Say(0, $"LTFS16080I Rolled back to generation {g}.\nLTFS16086I Volume is recovered.");
            }
        }
        if (a.Contains("-z") || a.Contains("-f"))
        {
            if (S.Consistent) return Say(0, "LTFS17141I EOD markers are intact.\nLTFS16022I Volume is consistent.");
            S.Consistent = true;
            AddGeneration("Recovered index");
            return Say(1, "LTFS16087I Index recovered from the data partition.\nLTFS16086I Volume is recovered.");
        }
        if (S.Consistent) return Say(0, "LTFS16022I Volume is consistent.");
        Console.WriteLine($"LTFS16029E Index generation {latest} on the data partition is not reachable (EOD missing).");
        if (latest > 1) Console.WriteLine($"  Recommendation: roll back to generation {latest - 1}");
        Console.WriteLine("LTFS16030W The index partition does not hold the latest index.\n  Recommendation: run a deep recovery (-z)");
        return Say(4, "LTFS16021E Volume is inconsistent and was not corrected.");
    }
}
