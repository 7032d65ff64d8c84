/*
 * Builds a chat message labelled "AI" that addresses the user, e.g. "Untuk @viewer1: hi", and
 * shows the timestamp in local time.
 */
using System;
using LiveAIHost.Models;
namespace LiveAIHost.Services;
public static class AIReplyMessageFactory
{
    public static ChatMessage Create(string username, string text, string? provider, string? model, DateTimeOffset timestamp) => new()
    {
        Username = "AI",
        Text = $"Untuk @{username}: {text}",
        Type = MessageType.AiReply,
        Timestamp = timestamp.LocalDateTime
    };
}
