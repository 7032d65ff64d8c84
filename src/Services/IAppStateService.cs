/*
 * Shared app state: connection flag and TikTok username, each with a change event, plus a counter
 * reset.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LiveAIHost.Services;

public interface IAppStateService
{
    bool IsConnected { get; set; }
    string? CurrentTikTokUsername { get; set; }
    void ResetCounters();
    event EventHandler IsConnectedChanged;
    event EventHandler UsernameChanged;
}
