/*
 * Turns queue operations into backend calls through the API service. Pending items come from a
 * GET, and process or skip requests are POSTs with no body, built around an escaped item ID.
 */
using System;
using System.Threading.Tasks;
using LiveAIHost.Models;
namespace LiveAIHost.Services;
public sealed class AIQueueLoader : IAIQueueLoader
{
    private readonly IApiService _apiService;
    public AIQueueLoader(IApiService apiService) { _apiService = apiService ?? throw new ArgumentNullException(nameof(apiService)); }
    public Task<AIQueuePendingResponse?> LoadPendingAsync() => _apiService.GetAsync<AIQueuePendingResponse>("ai-queue/pending");
    public Task<AIQueueActionResponse?> ProcessAsync(string itemId)
    {
        if (string.IsNullOrWhiteSpace(itemId)) { throw new ArgumentException("Queue item ID is required.", nameof(itemId)); }
        // Escaping keeps the ID as one path segment; for example, "a/b" becomes "a%2Fb".
        string encodedId = Uri.EscapeDataString(itemId);
        // No body is passed, so the API service sends an empty POST.
        return _apiService.PostAsync<AIQueueActionResponse>($"ai-queue/{encodedId}/process");
    }
    public Task<AIQueueActionResponse?> SkipAsync(string itemId)
    {
        if (string.IsNullOrWhiteSpace(itemId)) { throw new ArgumentException("Queue item ID is required.", nameof(itemId)); }
        string encodedId = Uri.EscapeDataString(itemId);
        return _apiService.PostAsync<AIQueueActionResponse>($"ai-queue/{encodedId}/skip");
    }
}
