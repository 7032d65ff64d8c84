/*
 * Contract for fetching pending AI queue items and processing or skipping one by id.
 */
using System.Threading.Tasks;
using LiveAIHost.Models;

namespace LiveAIHost.Services;

public interface IAIQueueLoader
{
    Task<AIQueuePendingResponse> LoadPendingAsync();
    Task<AIQueueActionResponse> ProcessAsync(string itemId);
    Task<AIQueueActionResponse> SkipAsync(string itemId);
}
