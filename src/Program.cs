using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace RalviTix;

/// <summary>
/// Entry point (the XAML compiler's generated Main is off: DISABLE_XAML_GENERATED_MAIN).
/// </summary>
public static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(p =>
        {
            var context = new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread());
            SynchronizationContext.SetSynchronizationContext(context);
            new App();
        });
    }
}
