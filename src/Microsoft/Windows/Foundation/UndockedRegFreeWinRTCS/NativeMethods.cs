/*
 * Imports one native Windows App Runtime function; PreserveSig returns its int status as-is
 * instead of raising an exception.
 */
namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    static internal partial class NativeMethods
    {
        [System.Runtime.InteropServices.DllImport("Microsoft.WindowsAppRuntime.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, ExactSpelling = true, PreserveSig = true)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
