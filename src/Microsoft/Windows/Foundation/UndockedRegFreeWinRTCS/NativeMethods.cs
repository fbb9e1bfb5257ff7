namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    using global::System.Runtime.InteropServices;

    internal static class NativeMethods
    {
        /// <summary>Loads the Windows App Runtime from the program's folder (self-contained).</summary>
        [DllImport("Microsoft.WindowsAppRuntime.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
