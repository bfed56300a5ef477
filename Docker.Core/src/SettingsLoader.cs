using System;
using System.IO;
using Newtonsoft.Json;

namespace Docker.Core
{
    /// <summary>
    /// Reads and writes the settings file. A missing or empty file gives the defaults; each call of
    /// Get returns a fresh copy, so a caller's changes reach the file only through SaveChanges.
    /// </summary>
    public class SettingsLoader : ISettingsLoader
    {
        private readonly object _lock = new object();
        private readonly string _path;
        private readonly ILogger _logger = new Logger(typeof(SettingsLoader));

        public SettingsLoader() : this(Paths.SettingsJson)
        {
        }

        public SettingsLoader(string path)
        {
            _path = path;
        }

        public Settings Get()
        {
            lock (_lock)
            {
                if (!File.Exists(_path) || new FileInfo(_path).Length == 0)
                {
                    return new Settings();
                }
                return JsonConvert.DeserializeObject<Settings>(File.ReadAllText(_path));
            }
        }

        public Settings SaveChanges(Action<Settings> changes)
        {
            lock (_lock)
            {
                var settings = Get();
                changes(settings);
                settings.Save(_path);
                return settings;
            }
        }

        public void ResetSettingsFile()
        {
            lock (_lock)
            {
                _logger.Info($"Resetting settings file {_path}");
                new Settings().Save(_path);
            }
        }
    }
}
