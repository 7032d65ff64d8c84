/*
 * Drives a live chat monitor screen: it loads up to 100 saved messages, then opens a local
 * WebSocket and turns each JSON event into counter updates, saved history entries and a
 * newest-first chat list capped at 500 items. All view-bound state is changed through the UI
 * thread's dispatcher queue. The socket loop and the one-second uptime timer run off that thread
 * and post their updates to it. StartMonitoringAsync runs only when the session gate lets it
 * start, and StopMonitoringAsync cancels the shared token and waits on that gate before resetting
 * counters. Connection and username changes in the shared app state start, stop or clear the
 * session, while a separate AI queue inbox is refreshed, processed and skipped through its own
 * methods.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveAIHost.Models;
using LiveAIHost.Services;
using Microsoft.UI.Dispatching;
using Serilog;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Json;

namespace LiveAIHost.ViewModels
{
    public partial class LiveMonitorViewModel : ObservableObject
    {
        private readonly IApiService _apiService;
        private readonly AIQueueInbox _aiQueueInbox;
        private readonly INotificationService _notificationService;
        private readonly IVoiceService _voiceService;
        private readonly ILocalStorageService _storageService;
        private readonly IAppStateService _appStateService;
        /// <summary>
        /// Set once stored history has been copied into ChatMessages; nothing here resets it, so
        /// later sessions skip reloading.
        /// </summary>
        private bool _historyLoaded = false;
        /// <summary>
        /// Replaced by each StartMonitoringAsync; StopMonitoringAsync cancels it to end the socket
        /// loop.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;
        /// <summary>
        /// Captured from the constructing thread, so the view model must be built on a UI thread:
        /// collection and text updates from the socket loop, the timer and ResetCounters are all
        /// posted here.
        /// </summary>
        private readonly DispatcherQueue _dispatcherQueue;
        /// <summary>
        /// Set when the WebSocket connects and cleared by ConnectTikTokAsync; while it is null,
        /// UpdateUptime does nothing.
        /// </summary>
        private DateTime? _liveStartTime;
        private Timer? _uptimeTimer;
        /// <summary>
        /// Running event counts, written by the socket loop and zeroed by ResetCounters and
        /// ConnectTikTokAsync; the matching text properties are rebuilt from them on the UI thread.
        /// </summary>
        private int _commentCount = 0;
        private int _giftCount = 0;
        private int _followCount = 0;
        private int _shareCount = 0;

        /// <summary>
        /// Newest-first list bound to the view, filled from history and live events and capped at
        /// 500 entries by the socket loop.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<ChatMessage> chatMessages = new();

        [ObservableProperty]
        private string knowledgeBaseWarning = string.Empty;

        [ObservableProperty]
        private int pendingAIQueueTotal = 0;

        [ObservableProperty]
        private bool isRefreshingAIQueue = false;

        /// <summary>
        /// Passes through the inbox's Items collection, so the bound list shows whatever the inbox
        /// holds.
        /// </summary>
        public ObservableCollection<AIQueueItem> PendingAIQueueItems => _aiQueueInbox.Items;

        /// <summary>
        /// Newest-first gift list, with no size limit; it grows until cleared.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<Gift> recentGifts = new();

        [ObservableProperty]
        private string searchText = string.Empty;

        [ObservableProperty]
        private bool isMonitoring = false;

        [ObservableProperty]
        private bool isPaused = false;

        [ObservableProperty]
        private int totalMessages = 0;

        [ObservableProperty]
        private bool autoScroll = true;

        [ObservableProperty]
        private string uptimeFormatted = "00:00:00";

        [ObservableProperty]
        private string viewerCountText = "0 viewers";

        [ObservableProperty]
        private string commentCountText = "0 comments";

        [ObservableProperty]
        private string giftCountText = "0 gifts";

        [ObservableProperty]
        private string followCountText = "0 follows";

        [ObservableProperty]
        private string shareCountText = "0 shares";

        [ObservableProperty]
        private string currentUsername = "Waiting for connection...";

        [ObservableProperty]
        private bool isMonitoringVisible = false;

        /// <summary>
        /// Checked by StartMonitoringAsync before a session begins, awaited by StopMonitoringAsync,
        /// and stopped when either one finishes.
        /// </summary>
        private readonly MonitoringSessionGate _monitoringSessionGate = new();

        public LiveMonitorViewModel(
            IApiService apiService,
            AIQueueInbox aiQueueInbox,
            ILocalStorageService storageService,
            INotificationService notificationService,
            IVoiceService voiceService,
            IAppStateService appStateService)
        {
            // Each dependency is required; a null argument throws before any event handler is
            // attached.
            _apiService = apiService ?? throw new ArgumentNullException(nameof(apiService));
            _aiQueueInbox = aiQueueInbox ?? throw new ArgumentNullException(nameof(aiQueueInbox));
            _storageService = storageService ?? throw new ArgumentNullException(nameof(storageService));
            _notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));
            _voiceService = voiceService ?? throw new ArgumentNullException(nameof(voiceService));
            _appStateService = appStateService ?? throw new ArgumentNullException(nameof(appStateService));
            _dispatcherQueue = DispatcherQueue.GetForCurrentThread();

            // Starting awaits StartMonitoringAsync, which completes only when the session ends, so
            // this handler stays suspended for the session's lifetime. The IsMonitoring checks
            // keep a repeated notification from starting or stopping a second time. On disconnect,
            // the counters are reset and then both lists are cleared on the UI thread.
            _appStateService.IsConnectedChanged += async (s, e) =>
            {
                Log.Information($"[LiveMonitor] IsConnectedChanged received, IsConnected={_appStateService.IsConnected}");
                IsMonitoringVisible = _appStateService.IsConnected;

                if (_appStateService.IsConnected && !IsMonitoring)
                {
                    Log.Information("[LiveMonitor] IsConnected is true, starting monitor...");
                    await StartMonitoringAsync();
                }
                else if (!_appStateService.IsConnected && IsMonitoring)
                {
                    Log.Information("[LiveMonitor] IsConnected is false, stopping monitor...");
                    await StopMonitoringAsync();
                    ResetCounters();
                    _dispatcherQueue.TryEnqueue(() =>
                    {
                        ChatMessages.Clear();
                        RecentGifts.Clear();
                        Log.Information("[LiveMonitor] Messages cleared");
                    });
                }
            };

            // Any username change, even to null, zeroes the counters and clears both lists without
            // stopping the running session; the name is shown as given, with no @ prefix added
            // here.
            _appStateService.UsernameChanged += (s, e) =>
            {
                Log.Information("Username changed: " + _appStateService.CurrentTikTokUsername);
                CurrentUsername = _appStateService.CurrentTikTokUsername ?? "Waiting for connection...";
                ResetCounters();
                _dispatcherQueue.TryEnqueue(() =>
                {
                    ChatMessages.Clear();
                    RecentGifts.Clear();
                });
            };

            Log.Information("LiveMonitorViewModel initialized");
        }

        [RelayCommand]
        public async Task RefreshAIQueueAsync()
        {
            // Reentry guard: a call made while a refresh is running returns at once; the finally
            // block clears the flag even when the refresh throws.
            if (IsRefreshingAIQueue)
            {
                return;
            }

            try
            {
                IsRefreshingAIQueue = true;
                await _aiQueueInbox.RefreshAsync();
                // The total is copied once after RefreshAsync; after that, only
                // ProcessQueueItemAsync and SkipQueueItemAsync adjust it locally.
                PendingAIQueueTotal = _aiQueueInbox.Total;
                Log.Information("Loaded {PendingCount} pending AI queue items", PendingAIQueueTotal);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to refresh pending AI queue");
                _notificationService.ShowErrorToast("AI Queue", "Cannot load the pending AI queue");
            }
            finally
            {
                IsRefreshingAIQueue = false;
            }
        }

        [RelayCommand]
        public async Task StartMonitoringAsync()
        {
            // When the gate does not allow a start, the call returns at once and leaves all state
            // untouched.
            if (!_monitoringSessionGate.TryStart())
            {
                return;
            }

        try
        {
            IsMonitoring = true;
            // The previous session's token source is disposed before it is replaced;
            // StopMonitoringAsync only cancels it.
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = new CancellationTokenSource();

            // History is loaded before the socket opens, so stored messages fill the list first
            // and live ones are inserted above them.
            await LoadHistoryAsync();

            // This await lasts the whole session and ends on cancellation, a close frame, a
            // user_disconnect event or a stream error.
            await MonitorChatStreamAsync(_cancellationTokenSource.Token);
        }
        catch (OperationCanceledException)
        {
            Log.Information("Live Monitor start cancelled");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error starting monitoring");
        }
        finally
        {
            // However the session ended, this restores IsMonitoring, releases the gate and stops
            // the uptime timer, so a later start can run.
            IsMonitoring = false;
            _monitoringSessionGate.Stop();
            _uptimeTimer?.Dispose();
        }
    }

    [RelayCommand]
    public async Task StopMonitoringAsync()
    {
        try
        {
            // Cancelling makes the pending ReceiveAsync throw, which MonitorChatStreamAsync
            // catches and logs, letting StartMonitoringAsync finish.
            _cancellationTokenSource?.Cancel();
            IsMonitoring = false;
            // Waits on the gate before the timer is disposed and the counters are reset.
            await _monitoringSessionGate.WaitForCompletionAsync();

            _uptimeTimer?.Dispose();
            ResetCounters();
            _monitoringSessionGate.Stop();
            Log.Information("Monitoring stopped");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error stopping monitoring");
        }
    }

    [RelayCommand]
    public void PauseResume()
    {
        // Pausing only hides new messages: the socket loop still counts and saves them, and hidden
        // ones are not added back on resume.
        IsPaused = !IsPaused;
        var status = IsPaused ? "paused" : "resumed";
        Log.Information("Monitor {Status}", status);
    }

    [RelayCommand]
    public void ClearChat()
    {
        // Clears only the visible chat list; stored history and RecentGifts are left as they are.
        ChatMessages.Clear();
        TotalMessages = 0;
    }

    public async Task DeleteHistoryAsync()
    {
        // The storage delete runs on the thread pool; the collections are cleared after the await,
        // on the caller's context.
        await Task.Run(() =>
        {
            _storageService.DeleteChatHistory();
        });
        ChatMessages.Clear();
        RecentGifts.Clear();
        TotalMessages = 0;
        Log.Information("Live Monitor history permanently deleted");
    }

    [RelayCommand]
    public void FilterMessages()
    {
        if (string.IsNullOrWhiteSpace(SearchText))
        {
            Log.Information("Showing all messages");
            return;
        }
        Log.Information("Filtering messages by: {Query}", SearchText);
    }

    public async Task ProcessQueueItemAsync(string itemId)
    {
        if (string.IsNullOrWhiteSpace(itemId)) return;
        try
        {
            var result = await _aiQueueInbox.ProcessAsync(itemId);
            // Only the exact status "processed" counts as success; a null result or any other
            // status shows an error toast and leaves the total unchanged.
            if (result?.Status == "processed")
            {
                // Decrement clamped at zero, so a total of 0 stays 0 instead of becoming -1.
                PendingAIQueueTotal = Math.Max(0, PendingAIQueueTotal - 1);
                Log.Information("Item {ItemId} processed", itemId);
            }
            else
            {
                _notificationService.ShowErrorToast("Process Failed", "Item could not be processed");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Process queue item failed");
            _notificationService.ShowErrorToast("Error", "Check the application log");
        }
    }

    public async Task SkipQueueItemAsync(string itemId)
    {
        if (string.IsNullOrWhiteSpace(itemId)) return;
        try
        {
            var result = await _aiQueueInbox.SkipAsync(itemId);
            // Same rule as processing: only the exact status "skipped" lowers the total, and
            // everything else shows a toast.
            if (result?.Status == "skipped")
            {
                PendingAIQueueTotal = Math.Max(0, PendingAIQueueTotal - 1);
                Log.Information("Item {ItemId} skipped", itemId);
            }
            else
            {
                _notificationService.ShowErrorToast("Skip Failed", "Item could not be skipped");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Skip queue item failed");
            _notificationService.ShowErrorToast("Error", "Check the application log");
        }
    }

    [RelayCommand]
    public async Task SendCustomMessageAsync()
    {
        Log.Information("Custom message sending not yet implemented");
    }

    /// <summary>
    /// Called by the timer on a thread-pool thread, so only the text assignment is posted to the UI
    /// thread. Hours come from TotalHours and can pass 23: an elapsed 25h 3m 7s gives "25:03:07".
    /// </summary>
    private void UpdateUptime()
    {
        if (!_liveStartTime.HasValue) return;

        var elapsed = DateTime.UtcNow - _liveStartTime.Value;
        _dispatcherQueue.TryEnqueue(() =>
        {
            UptimeFormatted = $"{(int)elapsed.TotalHours:D2}:{elapsed.Minutes:D2}:{elapsed.Seconds:D2}";
        });
    }

    private async Task MonitorChatStreamAsync(CancellationToken cancellationToken)
    {
        Log.Information("=== MonitorChatStreamAsync START ===");
        using var webSocket = new System.Net.WebSockets.ClientWebSocket();
        try
        {
            var uri = new Uri("ws://127.0.0.1:8000/chat/ws");
            await webSocket.ConnectAsync(uri, cancellationToken);
            Log.Information("=== WebSocket CONNECTED ===");

            // Uptime counts from the socket connection; the timer fires immediately and then every
            // second.
            _liveStartTime = DateTime.UtcNow;
            _uptimeTimer = new Timer(_ => UpdateUptime(), null, TimeSpan.Zero, TimeSpan.FromSeconds(1));

            // Reused for every receive; a message longer than 8192 bytes arrives in several
            // ReceiveAsync results, which are joined in messageStream.
            var buffer = new byte[8192];

            while (!cancellationToken.IsCancellationRequested && webSocket.State == WebSocketState.Open)
            {
                using var messageStream = new MemoryStream();
                System.Net.WebSockets.WebSocketReceiveResult result;
                do
                {
                    result = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);

                    // A close frame from the server ends the session: the client answers with its
                    // own close and returns, which runs the finally block here and then the
                    // cleanup in StartMonitoringAsync.
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Client closing", CancellationToken.None);
                        return;
                    }

                    messageStream.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                // Binary messages are read in full and then dropped.
                if (result.MessageType != WebSocketMessageType.Text)
                {
                    continue;
                }

                // A payload that is not valid JSON throws here, and the outer catch then ends the
                // whole session, not just this message.
                using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(messageStream.ToArray()));
                var root = doc.RootElement;

                // A missing or null type is treated as a plain comment; the type is lower-cased,
                // so "Gift" and "gift" match the same case. A missing username becomes "unknown".
                var msgType = root.TryGetProperty("type", out var t) ? (t.GetString()?.ToLowerInvariant() ?? "message") : "message";
                var username = root.TryGetProperty("username", out var u) ? (u.GetString() ?? "unknown") : "unknown";

                // Viewer counts only update the header text and are neither saved nor listed. A
                // viewer_count without a count property falls through to the switch, matches no
                // case and is dropped.
                if (msgType == "viewer_count" && root.TryGetProperty("count", out var countEl))
                {
                    var viewerCount = countEl.GetInt32();
                    _dispatcherQueue.TryEnqueue(() =>
                    {
                        ViewerCountText = viewerCount.ToString() + " viewers";
                    });
                    continue;
                }

                // Stays null for unrecognised types, which are then neither saved nor shown.
                ChatMessage? chatMessage = null;

                switch (msgType)
                {
                    case "message":
                        var messageText = root.TryGetProperty("text", out var tx) ? (tx.GetString() ?? "") : "";
                        // The counter is incremented here but read inside the posted lambda, so
                        // the text shows the count at the moment the UI thread runs it, which may
                        // already include later messages.
                        _commentCount++;
                        _dispatcherQueue.TryEnqueue(() =>
                        {
                            CommentCountText = _commentCount.ToString() + " comments";
                        });
                        chatMessage = new ChatMessage
                        {
                            Username = username,
                            Text = messageText,
                            Type = MessageType.Comment,
                            Timestamp = DateTime.Now
                        };
                        break;

                    case "gift":
                        var giftName = root.TryGetProperty("gift_name", out var gn) ? (gn.GetString() ?? "Gift") : "Gift";
                        _giftCount++;
                        _dispatcherQueue.TryEnqueue(() =>
                        {
                            GiftCountText = _giftCount.ToString() + " gifts";
                            RecentGifts.Insert(0, new Gift { Username = username, GiftName = giftName });
                        });
                        chatMessage = new ChatMessage
                        {
                            Username = username,
                            Text = "sent " + giftName,
                            Type = MessageType.Gift,
                            Timestamp = DateTime.Now
                        };
                        break;

                    // Follows and shares are listed as System entries with fixed text.
                    case "follow":
                        _followCount++;
                        _dispatcherQueue.TryEnqueue(() =>
                        {
                            FollowCountText = _followCount.ToString() + " follows";
                        });
                        chatMessage = new ChatMessage
                        {
                            Username = username,
                            Text = "followed",
                            Type = MessageType.System,
                            Timestamp = DateTime.Now
                        };
                        break;

                    case "share":
                        _shareCount++;
                        _dispatcherQueue.TryEnqueue(() =>
                        {
                            ShareCountText = _shareCount.ToString() + " shares";
                        });
                        chatMessage = new ChatMessage
                        {
                            Username = username,
                            Text = "shared",
                            Type = MessageType.System,
                            Timestamp = DateTime.Now
                        };
                        break;

                    // AI replies and voice plays are saved and shown under the fixed username "AI"
                    // and change no counter.
                    case "ai_reply":
                        var aiReplyText = root.TryGetProperty("text", out var aiReplyTx) ? (aiReplyTx.GetString() ?? "") : "";
                        var aiReplyTarget = root.TryGetProperty("reply_to", out var aiReplyTo) ? (aiReplyTo.GetString() ?? "viewer") : "viewer";
                        chatMessage = new ChatMessage
                        {
                            Username = "AI",
                            Text = $"reply ke {aiReplyTarget}: {aiReplyText}",
                            Type = MessageType.AiReply,
                            Timestamp = DateTime.Now
                        };
                        break;

                    case "voice_play":
                        var voiceLabel = root.TryGetProperty("label", out var vLabel) ? (vLabel.GetString() ?? "rekaman") : "rekaman";
                        var voicePath = root.TryGetProperty("path", out var vPath) ? (vPath.GetString() ?? "") : "";
                        var voiceTarget = root.TryGetProperty("reply_to", out var vTarget) ? (vTarget.GetString() ?? "viewer") : "viewer";
                        // A recording is started only when a path is present; the call is not
                        // awaited, so the loop keeps receiving, and the chat entry is added either
                        // way.
                        if (!string.IsNullOrWhiteSpace(voicePath))
                        {
                            _voiceService.PlayRecordingAsync(voicePath);
                        }
                        chatMessage = new ChatMessage
                        {
                            Username = "AI",
                            Text = $"putar rekaman '{voiceLabel}' untuk {voiceTarget}",
                            Type = MessageType.AiReply,
                            Timestamp = DateTime.Now
                        };
                        break;

                    // Warnings are shown in KnowledgeBaseWarning, cleared by a background task
                    // after 8 seconds, and are neither counted nor saved.
                    case "voice_warning":
                        var warnText = root.TryGetProperty("text", out var wTx) ? (wTx.GetString() ?? "belum ada rekaman") : "belum ada rekaman";
                        Log.Warning("[LiveMonitor] voice warning: {Warn}", warnText);
                        _dispatcherQueue.TryEnqueue(() =>
                        {
                            KnowledgeBaseWarning = warnText;
                        });
                        _ = Task.Run(async () =>
                        {
                            await Task.Delay(TimeSpan.FromSeconds(8));
                            _dispatcherQueue.TryEnqueue(() =>
                            {
                                KnowledgeBaseWarning = string.Empty;
                            });
                        });
                        break;

                    // A disconnect from the server ends the session: counters reset, the shared
                    // state is marked disconnected with no username, both lists are cleared, and
                    // the return leaves the loop so cleanup runs.
                    case "user_disconnect":
                        Log.Information("[LiveMonitor] Received user_disconnect event - clearing all data");
                        ResetCounters();
                        _appStateService.IsConnected = false;
                        _appStateService.CurrentTikTokUsername = null;
                        _dispatcherQueue.TryEnqueue(() =>
                        {
                            ChatMessages.Clear();
                            RecentGifts.Clear();
                            Log.Information("[LiveMonitor] Messages cleared after user_disconnect");
                        });
                        return;
                }

                // Every message is kept in the history, which LoadHistoryAsync reads back.
                if (chatMessage != null)
                {
                    _storageService.SaveChatMessage(chatMessage);
                }

                // Saving comes before the pause check, so messages received while paused are
                // stored but never inserted into the list.
                if (chatMessage != null && !IsPaused)
                {
                    _dispatcherQueue.TryEnqueue(() =>
                    {
                        // Newest first: each entry is inserted at the top and the list is trimmed
                        // from the bottom, so with 500 entries a new one pushes out the oldest.
                        // TotalMessages keeps counting past 500 and can exceed ChatMessages.Count.
                        ChatMessages.Insert(0, chatMessage);
                        TotalMessages++;
                        while (ChatMessages.Count > 500)
                        {
                            ChatMessages.RemoveAt(ChatMessages.Count - 1);
                        }
                    });
                }
            }
        }
        catch (Exception ex)
        {
            // Every loop error, including cancellation from StopMonitoringAsync, is logged here
            // and does not reach StartMonitoringAsync.
            Log.Error(ex, "Chat stream error");
        }
        finally
        {
            webSocket?.Dispose();
            // UptimeFormatted keeps its last value after this; only ConnectTikTokAsync sets it
            // back to zero.
            _uptimeTimer?.Dispose();
        }
    }

    /// <summary>
    /// Reads at most 100 stored messages off the UI thread, then replaces ChatMessages on the UI
    /// thread. A TaskCompletionSource makes the caller wait until that is done, so the socket opens
    /// only after the list is filled. The flag is checked again inside the posted work because two
    /// loads could both pass the first check before either finishes.
    /// </summary>
    private async Task LoadHistoryAsync()
    {
        if (_historyLoaded)
        {
            return;
        }

        var history = await Task.Run(() => _storageService.GetChatHistory(100).ToList());
        var completion = new TaskCompletionSource<bool>();

        _dispatcherQueue.TryEnqueue(() =>
        {
            try
            {
                if (!_historyLoaded)
                {
                    // Existing entries are replaced by the stored ones, in the order
                    // GetChatHistory returns them.
                    ChatMessages.Clear();
                    foreach (var message in history)
                    {
                        ChatMessages.Add(message);
                    }

                    TotalMessages = ChatMessages.Count;
                    _historyLoaded = true;
                }

                completion.SetResult(true);
            }
            catch (Exception ex)
            {
                // An error on the UI thread is passed back through the completion, so the awaiting
                // caller sees it.
                completion.SetException(ex);
            }
        });

        await completion.Task;
    }

    /// <summary>
    /// The counters are zeroed at once on the calling thread and the texts on the UI thread; the
    /// viewer count and uptime are left as they are.
    /// </summary>
    private void ResetCounters()
    {
        Log.Information("Resetting all counters");
        _commentCount = 0;
        _giftCount = 0;
        _followCount = 0;
        _shareCount = 0;

        _dispatcherQueue.TryEnqueue(() =>
        {
            CommentCountText = "0 comments";
            GiftCountText = "0 gifts";
            FollowCountText = "0 follows";
            ShareCountText = "0 shares";
        });
    }

    public void OnActivated()
    {
        Log.Information("LiveMonitorViewModel activated");
        // Runs through the command without waiting; the refresh's own guard skips it when a
        // refresh is already running.
        RefreshAIQueueCommand.Execute(null);

        var usernameFromShared = _appStateService.CurrentTikTokUsername;
        if (!string.IsNullOrWhiteSpace(usernameFromShared))
        {
            // The shared name gets exactly one @ prefix: "host" and "@host" both become "@host".
            CurrentUsername = usernameFromShared.StartsWith("@") ? usernameFromShared : "@" + usernameFromShared;
        }
        else if (!_appStateService.IsConnected)
        {
            CurrentUsername = "Waiting for connection...";
        }

        IsMonitoringVisible = _appStateService.IsConnected;
        Log.Information("[LiveMonitor] state sync: connected={C} user={U}", _appStateService.IsConnected, CurrentUsername);

        // A running session is left alone, so reactivating does not open a second socket.
        if (IsMonitoring)
        {
            Log.Information("Monitoring sudah jalan, lewati start");
            return;
        }
        if (_appStateService.IsConnected)
        {
            Log.Information("IsConnected=true, starting monitoring...");
            // Started through the command without waiting, since the start task lasts the whole
            // session.
            StartMonitoringCommand.Execute(null);
        }
        else
        {
            Log.Information("IsConnected=false, skipping monitoring start");
        }
    }

    public void OnDeactivated()
    {
        Log.Information("LiveMonitorViewModel deactivated");
        // Leaving the page always stops the session, even while the app stays connected;
        // OnActivated starts it again if the shared state still reports a connection.
        StopMonitoringCommand.Execute(null);
    }

    public async Task<bool> ConnectTikTokAsync(string username)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(username))
            {
                return false;
            }

            // Any non-null response counts as success; its content is not inspected.
            var result = await _apiService.PostAsync<object>("tiktok/connect",
                new { username = username });

            if (result != null)
            {
                // Cegah race condition: paksa berhenti monitoring sebelum koneksi baru dibuka
                await StopMonitoringAsync();

                // Unlike ResetCounters, these resets assign properties and collections directly on
                // the calling thread.
                CurrentUsername = "@" + username;
                ChatMessages.Clear();
                RecentGifts.Clear();
                TotalMessages = 0;

                CommentCountText = "0 comments";
                GiftCountText = "0 gifts";
                FollowCountText = "0 follows";
                ShareCountText = "0 shares";
                _commentCount = 0;
                _giftCount = 0;
                _followCount = 0;
                _shareCount = 0;
                UptimeFormatted = "00:00:00";
                ViewerCountText = "0 viewers";

                // Clearing the start time turns any late timer tick into a no-op until the new
                // socket connects.
                _uptimeTimer?.Dispose();
                _liveStartTime = null;

                // StartMonitoringAsync completes only when the new session ends and catches its own
                // errors, so it is not awaited: the session runs in the background and the caller
                // gets its answer at once.
                _ = StartMonitoringAsync();

                Log.Information("TikTok connected: {Username}", username);
                return true;
            }
            // A null response returns false and leaves the current session running.
            return false;
        }
        catch (Exception ex)
        {
            // A failing POST is logged and reported as false, and the current session is left
            // unchanged.
            Log.Error(ex, "TikTok connect error");
            return false;
        }
    }
}
}
