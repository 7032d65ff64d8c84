/*
 * Async backend contract: connect by URL, disconnect, typed GET and POST, raw bytes, a connection
 * check and streamed results.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LiveAIHost.Services;

public interface IApiService
{
    Task<bool> ConnectAsync(string backendUrl);
    Task<bool> DisconnectAsync();
    Task<T?> GetAsync<T>(string endpoint);
    Task<T?> PostAsync<T>(string endpoint, object? data = null);
    Task<byte[]?> GetBytesAsync(string endpoint);
    Task<bool> IsConnectedAsync();
    IAsyncEnumerable<T> StreamAsync<T>(string endpoint);
}
