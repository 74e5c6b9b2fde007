/*
 * The hub's log: Log.logger.Info/Error append a time-stamped line to a daily file under
 * <LocalApplicationData>/BrivaVo Connect/logs. Logging never throws; a line that cannot be
 * written is dropped.
 */
namespace BrivaVo.ConnectHub3.Core.Utility
{
    public static class Log
    {
        public static readonly LogWriter logger = new LogWriter(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrivaVo Connect", "logs"));

        public sealed class LogWriter
        {
            private readonly string _folder;
            private readonly object _lock = new object();

            public LogWriter(string folder) => _folder = folder;

            public void Info(string message) => Write("INFO", message);

            public void Error(string message) => Write("ERROR", message);

            private void Write(string level, string message)
            {
                var now = DateTimeOffset.Now;
                try
                {
                    lock (_lock)
                    {
                        Directory.CreateDirectory(_folder);
                        File.AppendAllText(Path.Combine(_folder, $"ConnectHub_{now:yyyyMMdd}.log"),
                            $"{now:yyyy-MM-dd HH:mm:ss.fff zzz} [{level}] {message}{Environment.NewLine}");
                    }
                }
                catch (Exception)
                {
                    // logging must not break the caller
                }
            }
        }
    }
}
