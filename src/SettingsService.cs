/*
 * Reads and writes LauncherSettings as indented JSON in launcher_settings.json next to the
 * executable. Load returns defaults when the file is missing, unreadable or malformed, while Save
 * lets write errors reach the caller. Each call goes to disk and nothing is cached.
 */
using System;
using System.IO;
using System.Text.Json;
using BrasaRio.Models;

namespace BrasaRio.Services
{
    public class SettingsService
    {
        private readonly string _settingsPath;
        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

        public SettingsService()
        {
            // Uses the app base directory when the process path is unknown.
            var launcherDir = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
            _settingsPath = Path.Combine(launcherDir, "launcher_settings.json");
        }

        public LauncherSettings Load()
        {
            try
            {
                if (File.Exists(_settingsPath))
                {
                    var json = File.ReadAllText(_settingsPath);
                    return JsonSerializer.Deserialize<LauncherSettings>(json, JsonOptions) ?? new LauncherSettings();
                }
            }
            catch { }

            return new LauncherSettings();
        }

        public void Save(LauncherSettings settings)
        {
            var json = JsonSerializer.Serialize(settings, JsonOptions);
            File.WriteAllText(_settingsPath, json);
        }
    }
}
