/*
 * Loads, saves, locates and validates the stream configuration; GetConfig may return null.
 */
using System.Threading.Tasks;
using LiveAIHost.Models;

namespace LiveAIHost.Services;

public interface IConfigService
{
    StreamConfig? GetConfig();
    void SaveConfig(StreamConfig config);
    string GetConfigPath();
    Task<bool> ValidateConfigAsync();
}
