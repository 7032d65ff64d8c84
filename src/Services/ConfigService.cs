/*
 * Keeps the app's stream settings both in memory and as a YAML file under the roaming
 * application-data folder. The constructor creates the folder and loads the file, or writes a
 * default one when it is absent, and only then starts the file watcher, so that first save runs
 * with no watcher to pause. SaveConfig validates the config, replaces the in-memory object, writes
 * camelCase YAML with the watcher paused and raises ConfigChanged. An external edit makes the
 * watcher reload the file into memory. GetConfig hands out the live object, so every caller shares
 * it.
 */
using LiveAIHost.Models;
using Serilog;
using System.IO;
using YamlDotNet.RepresentationModel;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace LiveAIHost.Services;

public class ConfigService : IConfigService
{
    private readonly string _configDir;
    private readonly string _configPath;
    /// <summary>
    /// Starts as a blank config so that GetConfig has an object even when loading fails at startup;
    /// loads and saves replace it wholesale.
    /// </summary>
    private StreamConfig _config = new();
    private FileSystemWatcher? _watcher;

    public event EventHandler<ConfigChangedEventArgs>? ConfigChanged;

    public ConfigService()
    {
        _configDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LiveAIHost");
        _configPath = Path.Combine(_configDir, "config.yaml");

        // CreateDirectory does nothing when the folder exists; the watcher set up later cannot be
        // created on a missing folder.
        Directory.CreateDirectory(_configDir);
        LoadConfig();
        WatchConfigFile();
    }

    public StreamConfig GetConfig() => _config;

    public void SaveConfig(StreamConfig config)
    {
        try
        {
            if (!ValidateConfig(config))
            {
                Log.Warning("Config validation failed");
                throw new InvalidOperationException("Config validation failed");
            }

            // The in-memory config is replaced before the file write, so when the write throws,
            // the caller gets the exception but GetConfig already returns the new object.
            _config = config;
            var serializer = new SerializerBuilder()
                .WithNamingConvention(CamelCaseNamingConvention.Instance)
                .Build();

            // With the camelCase convention, a property such as BackendPort is written as
            // backendPort; LoadConfig uses the same convention, so the file reads back into the
            // same properties.
            var yaml = serializer.Serialize(_config);
            
            // Disable watcher temporarily to avoid recursive change detection; it is enabled again
            // even when the write fails.
            if (_watcher != null)
                _watcher.EnableRaisingEvents = false;

            try
            {
                File.WriteAllText(_configPath, yaml);
            }
            finally
            {
                if (_watcher != null)
                    _watcher.EnableRaisingEvents = true;
            }

            Log.Information("Config saved successfully");
            // Raised only after a successful write; reloads done by the watcher replace the config
            // without raising this event.
            ConfigChanged?.Invoke(this, new ConfigChangedEventArgs { Config = _config });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error saving config");
            throw;
        }
    }

    public string GetConfigPath() => _configPath;

    public async Task<bool> ValidateConfigAsync()
    {
        return await Task.FromResult(ValidateConfig(_config));
    }

    /// <summary>
    /// The only rule is the backend port range 1 to 65535; for example, 0 or 70000 fails, and
    /// SaveConfig then throws.
    /// </summary>
    private bool ValidateConfig(StreamConfig config)
    {
        // Port harus valid
        if (config.BackendPort < 1 || config.BackendPort > 65535)
        {
            Log.Warning("Invalid backend port");
            return false;
        }

        return true;
    }

    private void LoadConfig()
    {
        try
        {
            if (!File.Exists(_configPath))
            {
                Log.Information("Config file not found, creating default");
                CreateDefaultConfig();
                return;
            }

            var yaml = File.ReadAllText(_configPath);
            var deserializer = new DeserializerBuilder()
                .WithNamingConvention(CamelCaseNamingConvention.Instance)
                .Build();

            // An empty file deserializes to null, so this falls back to a blank StreamConfig
            // rather than leaving _config null.
            _config = deserializer.Deserialize<StreamConfig>(yaml) ?? new StreamConfig();
            Log.Information("Config loaded from {ConfigPath}", _configPath);
        }
        catch (Exception ex)
        {
            // A read or parse error (a file locked or half written by an external edit) keeps the
            // config in memory (the last one read, or a blank one at start) and leaves the user's
            // file as it is.
            Log.Error(ex, "Error loading config, keeping the current settings");
        }
    }

    private void CreateDefaultConfig()
    {
        _config = new StreamConfig
        {
            TikTokUsername = string.Empty,
            HostName = "AI Host",
            BannerText = "Tanya apa saja, AI jawab!",
            Topic = "IT & Technology",
            Moderators = new(),
            BackendUrl = "http://localhost",
            BackendPort = 8000,
            AiProvider = "Claude",
            AiModel = "claude-3-sonnet",
            VoiceName = "id-ID-ArdiNeural",
            Hotkeys = new()
            {
                ["MainScene"] = "Alt+F1",
                ["GiftScene"] = "Alt+F2",
                ["BreakScene"] = "Alt+F3"
            }
        };

        try
        {
            // During construction _watcher is still null here, so SaveConfig skips pausing it; a
            // failed default write is only logged, and the defaults stay in memory.
            SaveConfig(_config);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error creating default config");
        }
    }

    private void WatchConfigFile()
    {
        try
        {
            _watcher = new FileSystemWatcher(_configDir)
            {
                Filter = "config.yaml",
                NotifyFilter = NotifyFilters.LastWrite
            };

            // The handler runs on a watcher thread, and one external save can fire several Changed
            // events, each of which reloads the file.
            _watcher.Changed += (s, e) =>
            {
                Log.Information("Config file changed externally, reloading");
                Thread.Sleep(100); // Small delay to ensure file is written
                LoadConfig();
            };

            _watcher.EnableRaisingEvents = true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Error setting up config file watcher");
        }
    }

    public void Dispose()
    {
        _watcher?.Dispose();
    }
}

public class ConfigChangedEventArgs : EventArgs
{
    public StreamConfig Config { get; set; } = new();
}
