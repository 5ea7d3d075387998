// Stand-in for the NetSparkleUpdater package, which is not served here: the interfaces
// AppUpdater (src/Services/AppUpdater.cs) implements or hands to SparkleUpdater.
namespace NetSparkleUpdater.Interfaces;

/// <summary>Receives the updater's log lines.</summary>
public interface ILogger
{
    void PrintMessage(string message, params object[] arguments);
}

/// <summary>The UI the updater asks to shut the program down once the installer has started.</summary>
public interface IUIFactory
{
    void Shutdown();
}

/// <summary>Checks a downloaded file against the signature the appcast gives for it.</summary>
public interface ISignatureVerifier
{
    bool VerifySignatureOfFile(string? signature, string filePath);
}
