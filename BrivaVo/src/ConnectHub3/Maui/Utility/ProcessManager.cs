/*
 * Static helpers that open a file or program through the Windows shell and find or kill running
 * processes by exact process name, given without the ".exe" extension.
 */
using System.Diagnostics;

namespace BrivaVo.ConnectHub3.Maui.Utility
{
    public class ProcessManager
    {
        public static void ExcuteProcess(string path, string verb = null)
        {
            ProcessStartInfo processStartInfo = new ProcessStartInfo();
            processStartInfo.FileName = path;
            // A null or empty verb leaves the shell's default action for the file.
            if( !string.IsNullOrEmpty(verb))
            {
                processStartInfo.Verb = verb;
            }
            // Shell execution lets path be a document opened by its associated program and is
            // needed for Verb to apply.
            processStartInfo.UseShellExecute = true;
            try
            {
                // Any failure to start is swallowed, so the caller gets no result or error.
                Process.Start(processStartInfo);

            }
            catch (Exception)
            {
            }
        }
        public static void KillProcess(string processName)
        {
            var processes = Process.GetProcessesByName(processName);
            // Kills only when exactly one process has the name; with none or several, all are left
            // running.
            if (processes.Length == 1)
            {
                processes[0].Kill();

            }
        }
        private static string ParseMountPoint(string mountOutput)
        {
            string[] lines = mountOutput.Split("\n");
            foreach (var line in lines)
            {
                if (line.Contains("/Volumes/"))
                {
                    return line.Substring(line.IndexOf("/Volumes/")).Trim();
                }
            }

            return string.Empty;
        }

        public static Process GetProcess( string processName)
        {
            var procs = Process.GetProcesses();
            foreach( var proc in procs )
            {
                // Returns the first match in enumeration order, or null when none matches.
                if( proc.ProcessName == processName )
                {
                    return proc;
                }
            }
            return null;

        }
    }
}
