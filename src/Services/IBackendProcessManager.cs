/*
 * Contract to start, stop and restart a backend process, with ten-second default timeouts and
 * running status.
 */
using System.Threading.Tasks;

namespace LiveAIHost.Services;

public interface IBackendProcessManager
{
    Task<bool> StartBackendAsync();
    Task StopBackendAsync(int timeoutSeconds = 10);
    Task<bool> RestartBackendAsync(int timeoutSeconds = 10);
    bool IsRunning { get; }
    string BackendStatus { get; }
}
