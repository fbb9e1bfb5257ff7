#pragma warning disable
namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    using System;

    internal class AutoInitialize
    {
        internal static void AccessWindowsAppSDK()
        {
            // Make the .NET application folder available for the
            // Windows App Runtime initialization.
            Environment.SetEnvironmentVariable(
                "MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", AppContext.BaseDirectory);

            // This must come after the variable is set, so the runtime is loaded from the
            // application folder.
            NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }
}
#pragma warning restore
