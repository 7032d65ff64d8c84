/*
 * Keeps a flat map of named settings as JSON elements in settings.json under the local
 * application-data folder. The constructor loads the file once; the indexer changes only memory,
 * and nothing reaches disk until Save. One lock guards the map for setting, reading and saving.
 */
using System.IO;
using System.Text.Json;
using Serilog;

namespace LiveAIHost.Services;

public sealed class LocalSettingsStore
{
    private readonly string _path;
    private readonly Dictionary<string, JsonElement> _values = new();
    private readonly object _lock = new();

    public LocalSettingsStore()
    {
        var appData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LiveAIHost");
        Directory.CreateDirectory(appData);
        _path = Path.Combine(appData, "settings.json");
        Load();
    }

    private void Load()
    {
        try
        {
            // A missing file, a JSON null or a parse error leaves the map empty, so lookups miss
            // until something is set.
            if (!File.Exists(_path)) return;
            var loaded = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(
                File.ReadAllText(_path));
            if (loaded is null) return;
            foreach (var kv in loaded) _values[kv.Key] = kv.Value;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "settings.json tidak bisa dibaca, memakai default");
        }
    }

    public void Save()
    {
        lock (_lock)
        {
            try
            {
                // Writing to a side file and then moving it over settings.json means a failed
                // write leaves the previous file whole.
                var tmp = _path + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(
                    _values, new JsonSerializerOptions { WriteIndented = true }));
                File.Move(tmp, _path, overwrite: true);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Gagal menyimpan settings.json");
            }
        }
    }

    public object? this[string key]
    {
        set
        {
            // The value becomes JSON when it is set, so later changes to the same object are not
            // stored.
            lock (_lock) _values[key] = JsonSerializer.SerializeToElement(value);
        }
    }

    public bool TryGetValue(string key, out object? value)
    {
        value = null;
        JsonElement el;
        lock (_lock)
        {
            if (!_values.TryGetValue(key, out el)) return false;
        }
        // Numbers come back as int when they fit and as double otherwise: 3 gives int 3, and 3.5
        // or 3000000000 gives a double. Arrays, objects and JSON null give null, so the method
        // returns false although the key exists.
        value = el.ValueKind switch
        {
            JsonValueKind.String => el.GetString(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => el.TryGetInt32(out var i) ? (object)i : el.GetDouble(),
            _ => null
        };
        return value is not null;
    }
}
