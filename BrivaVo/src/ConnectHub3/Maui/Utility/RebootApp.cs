/*
 * Restarts the app by writing a batch file to the temp folder, running it through a hidden cmd,
 * and then asking MAUI to quit. The script waits, changes to the executable's folder and starts
 * CyvaTor.exe there. KillgRPCProcess separately ends a helper process found by name.
 */
using System.Diagnostics;
using BrivaVo.ConnectHub3.Core.Utility;

namespace BrivaVo.ConnectHub3.Maui.Utility
{
    public static class RebootApp
    {
        public static void Execute()
        {
            Reboot();
        }

        private static void Reboot()
        {
            try
            {
                // MainModule or its FileName may be null; the empty fallback leads to the log-only
                // branch, but the quit below still runs.
                string exeFilePath = Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;
                string path = string.Empty;
                if (!string.IsNullOrEmpty(exeFilePath))
                {
                    path = Path.GetDirectoryName(exeFilePath) ?? string.Empty;
                }
                if (string.IsNullOrEmpty(path))
                {
                    Log.logger.Info("Failed to get application path.");
                } else
                {
                    string tempBat = Path.Combine(Path.GetTempPath(), "CyvaTorReboot.bat");
                    // The five-second wait gives this process time to exit before the new instance
                    // starts; WriteAllText replaces any script left from an earlier restart.
                    File.WriteAllText(tempBat, "timeout 5 /NOBREAK > NUL" + Environment.NewLine);
                    // The folder is quoted so paths with spaces still work.
                    File.AppendAllText(tempBat, "cd \"" + path + "\"" + Environment.NewLine);
                    File.AppendAllText(tempBat, "CyvaTor.exe" + Environment.NewLine);
                    File.AppendAllText(tempBat, "exit" + Environment.NewLine);

                    Process.Start(new ProcessStartInfo("cmd", $"/c call \"{tempBat}\"")
                    {
                        CreateNoWindow = true,
                        UseShellExecute = false,
                    });
                }

                // Quit is dispatched to the UI thread; if there is no current Application, nothing
                // quits.
                Microsoft.Maui.Controls.Application.Current?.Dispatcher.Dispatch(() => { Microsoft.Maui.Controls.Application.Current?.Quit(); });

            }
            catch (Exception ex)
            {
                Log.logger.Info("Failed to restart application: " + ex);
            }
        }

        public static bool KillgRPCProcess()
        {
            try
            {
                var grpcProc = ProcessManager.GetProcess("EVLEBEX.gRPC");
                if (grpcProc is not null)
                {
                    grpcProc.Kill();
                }
                // Also returns true when no such process exists; false only when lookup or Kill
                // throws.
                return true;
            }
            catch
            {
               return false;
            }
        }
    }
}
