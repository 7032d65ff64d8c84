/*
 * Keeps a local, observable list of pending AI queue items and a total count, both loaded through
 * the injected loader. RefreshAsync replaces both with the latest server snapshot. ProcessAsync
 * and SkipAsync forward one item ID to the loader. When the returned status confirms the action,
 * they drop that item locally and, if a voice service was given, speak the reply text.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using LiveAIHost.Models;
namespace LiveAIHost.Services;
public sealed class AIQueueInbox
{
    private readonly IAIQueueLoader _loader;
    /// <summary>
    /// Optional: when null, confirmed actions still update local state but nothing is spoken.
    /// </summary>
    private readonly IVoiceService? _voiceService;
    public ObservableCollection<AIQueueItem> Items { get; } = new();
    public AIQueueInbox(IAIQueueLoader loader, IVoiceService? voiceService = null)
    {
        _loader = loader ?? throw new ArgumentNullException(nameof(loader));
        _voiceService = voiceService;
    }
    /// <summary>
    /// The server-reported count, tracked apart from Items.Count and only lowered locally after a
    /// confirmed action.
    /// </summary>
    public int Total { get; private set; }
    public async Task RefreshAsync()
    {
        // A null response from the loader leaves Items and Total exactly as they were.
        AIQueuePendingResponse? response = await _loader.LoadPendingAsync(); if (response is null) { return; }
        // The same collection instance is cleared and refilled, so anything bound to Items sees
        // the change.
        Items.Clear(); foreach (AIQueueItem item in response.Items) { Items.Add(item); }
        Total = response.Total;
    }
    public async Task<AIQueueActionResponse?> ProcessAsync(string itemId)
    {
        if (string.IsNullOrWhiteSpace(itemId)) { throw new ArgumentException("Queue item ID is required.", nameof(itemId)); }
        AIQueueActionResponse? response = await _loader.ProcessAsync(itemId);
        // Only a "processed" status (any letter case) changes local state; any other status, or
        // null, is handed back untouched.
        if (response is null || !string.Equals(response.Status, "processed", StringComparison.OrdinalIgnoreCase)) { return response; }
        // Removes only the first item whose Id matches exactly (ordinal). If no item matches,
        // Total is left alone; Math.Max keeps a Total of 0 at 0.
        for (int index = 0; index < Items.Count; index++) { if (string.Equals(Items[index].Id, itemId, StringComparison.Ordinal)) { Items.RemoveAt(index); Total = Math.Max(0, Total - 1); break; } }
        if (_voiceService is not null)
        {
            // The caller waits until speech finishes before receiving the response.
            if (response.Reply is not null) { await _voiceService.SpeakAsync(response.Reply.Text, "default"); }
        }
        return response;
    }
    public async Task<AIQueueActionResponse?> SkipAsync(string itemId)
    {
        if (string.IsNullOrWhiteSpace(itemId)) { throw new ArgumentException("Queue item ID is required.", nameof(itemId)); }
        AIQueueActionResponse? response = await _loader.SkipAsync(itemId);
        // Same rule as ProcessAsync, but the confirming status is "skipped".
        if (response is null || !string.Equals(response.Status, "skipped", StringComparison.OrdinalIgnoreCase)) { return response; }
        for (int index = 0; index < Items.Count; index++) { if (string.Equals(Items[index].Id, itemId, StringComparison.Ordinal)) { Items.RemoveAt(index); Total = Math.Max(0, Total - 1); break; } }
        if (_voiceService is not null)
        {
            if (response.Reply is not null) { await _voiceService.SpeakAsync(response.Reply.Text, "default"); }
        }
        return response;
    }
}
