/*
 * Starts a file or program through the shell and force-stops every running process with a given
 * name.
 */
using System.Diagnostics;

namespace BrivaVo.ConnectHub.WPF.Utility
{
    public class ProcessManager
    {
        /// <summary>
        /// Any failure to start, such as a missing file, is swallowed. A non-empty verb is passed
        /// to the shell as given.
        /// </summary>
        public static void ExcuteProcess(string path, string? verb = null)
        {
            var psi = new ProcessStartInfo();
            psi.FileName = path;
            if (!string.IsNullOrEmpty(verb))
            {
                psi.Verb = verb;
            }
            psi.UseShellExecute = true;
            try
            {
                Process.Start(psi);
            }
            catch { }
        }
        /// <summary>
        /// Matches by process name without the file extension. An exception from Kill stops the
        /// loop and reaches the caller.
        /// </summary>
        public static void KillProcess(string processName)
        {
            var ps = Process.GetProcessesByName(processName);

            // プロセスが存在する場合はすべて強制終了する
            foreach (var p in ps)
                p.Kill();
        }
    }
}
