// Stand-in for the NetSparkleUpdater.UI.WPF package, which is not served here. AppUpdater's
// WorkingUIFactory derives from UIFactory and implements IUIFactory.Shutdown itself; the stand-in
// has no windows of its own, so the base class holds nothing.
namespace NetSparkleUpdater.UI.WPF;

public class UIFactory
{
}
