/*
 * Starts a stream for a username, stops it, reports its StreamStatus and raises StatusChanged when
 * the status changes.
 */
using System;
using System.Threading.Tasks;

namespace LiveAIHost.Services;

public enum StreamStatus { Offline, Connecting, Online, Error, Paused }

public interface IStreamService
{
    Task<bool> StartStreamAsync(string username);
    Task<bool> StopStreamAsync();
    Task<StreamStatus> GetStatusAsync();
    event EventHandler<StreamStatusChangedEventArgs>? StatusChanged;
}
