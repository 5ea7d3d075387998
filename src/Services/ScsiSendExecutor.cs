namespace RalviTix.Services;

/// <summary>
/// Builds the drive-tool command line that reaches a library drive by its data transfer element:
/// the tool in the given folder, the command, then the DTE serial, port and assert mask.
/// </summary>
public static class SCSICommands
{
    public static (string exe, string args) BuiltSend(string cmd, string exeDir, string dteSerial, int? port, uint mask) =>
        (Path.Combine(exeDir, "rensara-tapediag.exe"),
         $"{cmd} --dte \"{dteSerial}\"{(port.HasValue ? $" --port {port.Value}" : "")} --mask 0x{mask:X8}");
}

/// <summary>
/// Runs built send commands one drive step at a time. Reset stops whatever an earlier step left
/// running, so no step inherits another's command.
/// </summary>
public sealed class ScsiSendExecutor
{
    private CancellationTokenSource _cts = new();

    public void Reset()
    {
        _cts.Cancel();
        _cts.Dispose();
        _cts = new CancellationTokenSource();
    }

    public Task<(int exitCode, string output)> RunScsiAsync((string exe, string args) command, int timeoutSeconds) =>
        DiagProcess.RunAsync(command.exe, command.args, null, _cts.Token, timeoutSeconds * 1000);
}
