/*
 * Keeps the core's string preferences (language, What's New hash) for the WPF app in a small JSON
 * file beside the local database: %LOCALAPPDATA%\BrivaVo Connect\localdata\preferences.json.
 * A missing or unreadable file reads as empty, so Get returns the given default.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using BrivaVo.ConnectHub3.Core.UserPreferences;

namespace BrivaVo.ConnectHub.WPF.Models.Initializer
{
    public class UserPreferencesInitializer : IUserPreferencesInitializer
    {
        private readonly string _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrivaVo Connect", "localdata", "preferences.json");
        private readonly object _lock = new();

        public string GetPreferences(string key, string defaultValue)
        {
            lock (_lock)
            {
                return (string?)Load()[key] ?? defaultValue;
            }
        }

        public void SetPreferences(string key, string value)
        {
            lock (_lock)
            {
                var preferences = Load();
                preferences[key] = value;
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.WriteAllText(_path, preferences.ToString());
            }
        }

        private JObject Load()
        {
            try
            {
                return File.Exists(_path) ? JObject.Parse(File.ReadAllText(_path)) : new JObject();
            }
            catch (Exception)
            {
                return new JObject();
            }
        }
    }
}
