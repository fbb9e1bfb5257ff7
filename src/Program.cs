/*
 * Starts the WinUI application on an STA thread, giving its UI thread a dispatcher-queue
 * synchronization context before the App is created.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace IxvoLin;

public static class Program
{
    [STAThread]
    private static void Main()
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(_ =>
        {
            // Set before App exists, so code that captures the current context, like
            // ProjectTransfer's constructor, posts back to this thread.
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
    }
}
