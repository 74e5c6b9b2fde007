/*
 * Declares the one native entry point used from the Windows App runtime library; ExactSpelling
 * binds to exactly this export name.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
  /// <summary>
  /// Class that contains the P/Invoke declarations we need.
  /// </summary>
  internal static class NativeMethods
  {
    [DllImport("Microsoft.WindowsAppRuntime.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    internal static extern int WindowsAppRuntime_EnsureIsLoaded();
  }
}
