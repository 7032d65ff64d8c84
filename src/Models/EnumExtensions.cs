/*
 * Licensed feature flags, plus chat message kinds pinned to fixed numbers.
 */
namespace LiveAIHost.Models;

public enum LicensedFeature
{
    Ai,
    Voice,
    Events,
    MultiAccount,
}

public enum MessageType
{
    Comment = 0,
    Gift = 1,
    Follow = 2,
    Share = 3,
    AiReply = 4,
    FaqReply = 5,
    System = 6,
}
