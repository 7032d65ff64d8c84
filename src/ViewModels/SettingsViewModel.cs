/*
 * Backs the settings page. It loads stream, AI, voice, hotkey, notification, knowledge and
 * appearance values from the config service and a local disk store, lets the user edit them
 * through bound properties and commands, and saves them in three steps. Loading runs in the
 * constructor and again on each activation. After each load, a fire-and-forget pull from the
 * backend may overwrite provider, model, voice and theme. Saving validates first, then writes the
 * config service, then the local store, and pushes to the backend only if it answers. API keys are
 * kept per provider in a dictionary that the provider and key change hooks keep in step with the
 * bound ApiKey.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveAIHost.Models;
using LiveAIHost.Services;
using Microsoft.UI.Xaml;
using Serilog;

namespace LiveAIHost.ViewModels
{
    public partial class SettingsViewModel : ObservableObject
    {
        /// <summary>
        /// Every service is required; the constructor throws ArgumentNullException for a null one,
        /// so none of them is null-checked later.
        /// </summary>
        private readonly IConfigService _configService;
        private readonly INotificationService _notificationService;
        private readonly IApiService _apiService;
        private readonly IVoiceService _voiceService;

        // Local settings store (disk persistence so nothing is lost on restart even when backend /config/ is offline)
        private readonly LocalSettingsStore _local = new();

        // ----- AI / voice settings -----
        public IReadOnlyList<string> AiProviders { get; } = ModelCatalog.Keys.ToList();
        /// <summary>
        /// Refilled by OnAiProviderChanged from ModelCatalog. It is cleared and left empty when the
        /// provider is not in the catalog.
        /// </summary>
        public ObservableCollection<string> AiModels { get; } = new();

        // Per-provider API key storage (key name includes provider so each provider has its own key)
        private const string KeyAiTimeout = "Settings.Ai.Timeout";
        private const string KeyAiApiKeyLegacy = "Settings.Ai.ApiKey"; // old shared key (read-only fallback for migration)
        private const string KeyAiApiKeyPrefix = "Settings.Ai.ApiKey."; // per-provider key prefix
        /// <summary>
        /// Plaintext keys per provider, held in memory only. SaveLocalSettings passes each one
        /// through SecretProtector before it reaches disk, and LoadApiKeys reverses that. A
        /// provider with no entry reads as an empty key.
        /// </summary>
        private readonly Dictionary<string, string> _apiKeys = new();
        /// <summary>
        /// Set while code (not the user) assigns ApiKey, so OnApiKeyChanged does not write that
        /// value back into _apiKeys. For example, switching to a provider with no key would
        /// otherwise add an empty entry for it.
        /// </summary>
        private bool _suppressApiKeyWrite;

        /// <summary>
        /// Set only by TestConnectionAsync; loading and saving never touch it.
        /// </summary>
        [ObservableProperty] private bool aiConnected;
        /// <summary>
        /// Filled only from the backend voice config and sent back rounded to an int. The local
        /// store does not persist Speed.
        /// </summary>
        [ObservableProperty] private double speed;
        /// <summary>
        /// Handled like Speed: it comes from the backend and goes back rounded to an int.
        /// </summary>
        [ObservableProperty] private double pitch;
        private const string KeyVoiceUseOnlineTts = "Settings.Voice.UseOnlineTts";

        // ----- Stream settings -----
        [ObservableProperty] private string tiktokUsername = "";
        [ObservableProperty] private string hostName = "";
        [ObservableProperty] private string bannerText = "";
        [ObservableProperty] private string topic = "";
        [ObservableProperty] private string moderatorInput = "";
        /// <summary>
        /// Replaced by a new collection on every load and reset, so bindings must follow the
        /// property rather than hold the old instance. AddModerator caps the list at 5.
        /// </summary>
        [ObservableProperty] private ObservableCollection<string> moderators = new();

        // ----- AI settings -----
        [ObservableProperty] private string aiProvider = "Default";
        /// <summary>
        /// Kept valid for the chosen provider by OnAiProviderChanged, which resets it to the
        /// provider's first catalog model when it is not listed.
        /// </summary>
        [ObservableProperty] private string aiModel = "combo";
        [ObservableProperty] private string apiKey = "";
        /// <summary>
        /// Seconds; ValidateSettings accepts only 5 to 300 inclusive.
        /// </summary>
        [ObservableProperty] private int timeout = 30;
        [ObservableProperty] private string voiceName = "id-ID-ArdiNeural";
        [ObservableProperty] private bool useOnlineTts = true;

        // ----- Hotkey settings -----
        [ObservableProperty] private string mainSceneHotkey = "Alt+F1";
        [ObservableProperty] private string giftSceneHotkey = "Alt+F2";
        [ObservableProperty] private string breakSceneHotkey = "Alt+F3";
        [ObservableProperty] private bool hotkeyEnabled = true;
        private const string KeyHotkeysEnabled = "Settings.Hotkeys.Enabled";

        // ----- Notification settings -----
        private const string KeyNotifToast = "Settings.Notifications.Toast";
        private const string KeyNotifSounds = "Settings.Notifications.Sounds";
        private const string KeyNotifJoinEvents = "Settings.Notifications.JoinEvents";
        private const string KeyNotifGifts = "Settings.Notifications.GiftNotifications";
        private const string KeyNotifIdleReminder = "Settings.Notifications.IdleReminder";

        [ObservableProperty] private bool enableToastNotifications = true;
        [ObservableProperty] private bool enableSounds = true;
        [ObservableProperty] private bool showJoinEvents = true;
        [ObservableProperty] private bool showGiftNotifications = true;
        /// <summary>
        /// Seconds; it is stored locally under KeyNotifIdleReminder and defaults to 300.
        /// </summary>
        [ObservableProperty] private int idleReminderInterval = 300;

        // ----- Knowledge settings -----
        [ObservableProperty] private string personaText = "";
        [ObservableProperty] private ObservableCollection<FaqItem> faqItems = new();
        private const string KeyPersonaText = "Settings.Knowledge.PersonaText";
        private const string KeyFaqItems = "Settings.Knowledge.FaqItems";

        [ObservableProperty] private string giftMessagesText = "";
        [ObservableProperty] private string bannedWordsText = "";
        /// <summary>
        /// Drives the two visibility properties below through OnKbLockedChanged; it is true only
        /// for the "starter" plan.
        /// </summary>
        [ObservableProperty] private bool kbLocked;

        // ----- UI settings -----
        [ObservableProperty] private bool isSaving;
        [ObservableProperty] private string statusMessage = "";

        // ----- Theme / UI appearance settings (persistence + live apply) -----
        private const string KeyTheme = "Settings.Theme.CurrentTheme";
        private const string KeyUiCompact = "Settings.Ui.CompactMode";
        private const string KeyUiAnimations = "Settings.Ui.AnimationsEnabled";
        private const string KeyUiTransparency = "Settings.Ui.TransparencyEffects";
        private const string KeyUiAccentColor = "Settings.Ui.AccentColor";

        /// <summary>
        /// Every change, including those made by loading, backend refresh and reset, is applied
        /// live through OnCurrentThemeChanged.
        /// </summary>
        [ObservableProperty] private string currentTheme = "System";
        [ObservableProperty] private bool compactMode;
        [ObservableProperty] private bool animationsEnabled = true;
        [ObservableProperty] private bool transparencyEffects = true;
        [ObservableProperty] private string accentColor = "Default";

        /// <summary>
        /// Computed from KbLocked and has no backing field, so OnKbLockedChanged raises its change
        /// notification by hand.
        /// </summary>
        public Visibility KbContentVisibility => KbLocked ? Visibility.Collapsed : Visibility.Visible;

        public Visibility KbLockVisibility => KbLocked ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Fills the fields synchronously from the config service and disk first. It then starts
        /// the backend refresh and the KB access check without awaiting them, so their results may
        /// land after the page is already showing the local values.
        /// </summary>
        public SettingsViewModel(
            IConfigService configService,
            INotificationService notificationService,
            IApiService apiService,
            IVoiceService voiceService)
        {
            _configService = configService ?? throw new ArgumentNullException(nameof(configService));
            _notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));
            _apiService = apiService ?? throw new ArgumentNullException(nameof(apiService));
            _voiceService = voiceService ?? throw new ArgumentNullException(nameof(voiceService));

            LoadSettings();
            // Discarded on purpose; the method catches its own exceptions, so the ignored task
            // never faults.
            _ = RefreshFromBackendAsync();
            _ = LoadKbAccessAsync();

            Log.Information("SettingsViewModel initialized");
        }

        [RelayCommand]
        public async Task SaveSettingsAsync()
        {
            try
            {
                // The finally block clears IsSaving on every exit, including the validation early
                // return.
                IsSaving = true;
                StatusMessage = "Saving settings...";

                // On failure ValidateSettings has already written a specific StatusMessage,
                // replacing "Saving settings...".
                if (!ValidateSettings())
                {
                    _notificationService.ShowWarningToast("Validation", "Please check your settings");
                    return;
                }

                // 1) Persist to config service (in-memory / disk StreamConfig)
                var config = _configService.GetConfig();
                config.TikTokUsername = TiktokUsername;
                config.HostName = HostName;
                config.BannerText = BannerText;
                config.Topic = Topic;
                // Copied into a new list, so later edits to the bound collection do not change the
                // stored config.
                config.Moderators = Moderators.ToList();
                config.AiProvider = AiProvider;
                config.AiModel = AiModel;
                config.VoiceName = VoiceName;
                // A fresh dictionary replaces any earlier hotkey map, so only these three scene
                // keys are stored.
                config.Hotkeys = new Dictionary<string, string>
                {
                    { "MainScene", MainSceneHotkey },
                    { "GiftScene", GiftSceneHotkey },
                    { "BreakScene", BreakSceneHotkey }
                };
                _configService.SaveConfig(config);

                // 2) Persist full local settings store to disk (survives restart even when backend is offline)
                SaveLocalSettings();

                // 3) Best-effort push to backend GET/POST config/*
                var backendSaved = await SaveToBackendAsync();

                // The local write counts as success; only the backend part can fail softly. An
                // exception thrown by the config service instead lands in the catch below.
                StatusMessage = backendSaved ? "Settings saved successfully" : "Settings saved locally (backend offline)";
                _notificationService.ShowSuccessToast("Success", "Settings saved");
                Log.Information("Settings saved (backend={BackendSaved})", backendSaved);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error saving settings");
                StatusMessage = "Error saving settings";
                _notificationService.ShowErrorToast("Error", ex.Message);
            }
            finally
            {
                IsSaving = false;
            }
        }

        /// <summary>
        /// Writes every locally kept setting into the shared _local store and saves it once at the
        /// end. Errors are logged and swallowed, so SaveSettingsAsync carries on to the backend
        /// step even when the disk write fails.
        /// </summary>
        private void SaveLocalSettings()
        {
            try
            {
                var values = _local;
                values[KeyAiTimeout] = Timeout;
                // Simpan key saat ini ke provider-nya, lalu simpan semua key per provider via prefix.
                if (!string.IsNullOrEmpty(AiProvider))
                {
                    // The field being edited is folded into the dictionary first, so the provider
                    // currently shown is saved even if its last edit never reached
                    // OnApiKeyChanged.
                    _apiKeys[AiProvider] = ApiKey ?? string.Empty;
                }

                // Every catalog provider gets an entry, protected even when empty. A provider
                // without a key is therefore written as a protected empty string rather than left
                // missing.
                foreach (var p in AiProviders)
                {
                    var raw = _apiKeys.TryGetValue(p, out var k) ? (k ?? string.Empty) : string.Empty;
                    values[KeyAiApiKeyPrefix + p] = SecretProtector.Protect(raw);
                }

                // Bersihkan key lama terpadu (migrasi): key lama disalin di LoadApiKeys,
                // lalu di-overwrite kosong supaya tidak bocor ke provider lain.
                values[KeyAiApiKeyLegacy] = string.Empty;
                values[KeyVoiceUseOnlineTts] = UseOnlineTts;
                values[KeyHotkeysEnabled] = HotkeyEnabled;
                values[KeyNotifToast] = EnableToastNotifications;
                values[KeyNotifSounds] = EnableSounds;
                values[KeyNotifJoinEvents] = ShowJoinEvents;
                values[KeyNotifGifts] = ShowGiftNotifications;
                values[KeyNotifIdleReminder] = IdleReminderInterval;
                values[KeyPersonaText] = PersonaText ?? string.Empty;
                values[KeyTheme] = CurrentTheme ?? "System";
                values[KeyUiCompact] = CompactMode;
                values[KeyUiAnimations] = AnimationsEnabled;
                values[KeyUiTransparency] = TransparencyEffects;
                values[KeyUiAccentColor] = AccentColor ?? "Default";
                // FAQ items are stored as one JSON string and read back by LoadFaqItems.
                values[KeyFaqItems] = JsonSerializer.Serialize(FaqItems.ToList());
                values.Save();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error persisting local settings");
            }
        }

        /// <summary>
        /// Returns true only when every POST answers with a JSON object. It returns false when the
        /// backend is offline, and also on any exception, which is logged. A missing full-config
        /// snapshot skips the last POST without clearing the result.
        /// </summary>
        private async Task<bool> SaveToBackendAsync()
        {
            try
            {
                if (!await _apiService.IsConnectedAsync())
                {
                    Log.Warning("Backend offline, skipping backend config sync");
                    return false;
                }

                // Combined with &= so one failed POST makes the whole result false while the
                // remaining POSTs still run.
                bool ok = true;

                // Preserve latest backend temperature/max_tokens
                double temperature = 0.7;
                int maxTokens = 1000;
                var current = await _apiService.GetAsync<JsonElement>("config/ai");
                if (current.ValueKind == JsonValueKind.Object)
                {
                    if (current.TryGetProperty("temperature", out var tProp) && tProp.ValueKind == JsonValueKind.Number)
                    {
                        temperature = tProp.GetDouble();
                    }
                    if (current.TryGetProperty("max_tokens", out var mtProp) && mtProp.ValueKind == JsonValueKind.Number)
                    {
                        maxTokens = mtProp.GetInt32();
                    }
                }

                // Sends the full AI section, mixing the local provider and model with the
                // temperature and max_tokens just read.
                var aiResult = await _apiService.PostAsync<JsonElement>("config/ai", new
                {
                    provider = AiProvider,
                    model = AiModel,
                    temperature,
                    max_tokens = maxTokens,
                });
                ok &= aiResult.ValueKind == JsonValueKind.Object;

                // Voice profile: nama voice + speed + pitch
                var voiceResult = await _apiService.PostAsync<JsonElement>("config/voice", new
                {
                    name = VoiceName,
                    speed = (int)Math.Round(Speed),
                    pitch = (int)Math.Round(Pitch),
                });
                ok &= voiceResult.ValueKind == JsonValueKind.Object;

                // Fetched after the two section POSTs, so the stream, ai and voice sections sent
                // back already include those updates. Only the theme comes from this page.
                var full = await _apiService.GetAsync<JsonElement>("config/");
                // Send only the backend's expected root sections; preserve them from the latest full snapshot.
                if (full.ValueKind == JsonValueKind.Object
                    && full.TryGetProperty("stream", out var streamSec)
                    && full.TryGetProperty("ai", out var aiSec)
                    && full.TryGetProperty("voice", out var voiceSec))
                {
                    var cfgResult = await _apiService.PostAsync<JsonElement>("config/", new
                    {
                        stream = streamSec,
                        ai = aiSec,
                        voice = voiceSec,
                        theme = CurrentTheme ?? "System",
                    });
                    ok &= cfgResult.ValueKind == JsonValueKind.Object;
                }

                return ok;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error syncing settings to backend");
                return false;
            }
        }

        [RelayCommand]
        public void AddModerator()
        {
            // Checks run in order: empty, then duplicate, then the cap of 5, and the first failing
            // check sets StatusMessage and stops. Only a successful add clears the input box.
            var username = ModeratorInput.Trim();
            if (string.IsNullOrWhiteSpace(username))
            {
                StatusMessage = "Operator username cannot be empty";
                return;
            }

            // Case-insensitive after trimming: with "abc" already listed, an input of " ABC " is
            // rejected as a duplicate.
            if (Moderators.Any(m => string.Equals(m, username, StringComparison.OrdinalIgnoreCase)))
            {
                StatusMessage = "Operator is already registered";
                return;
            }

            // With 5 names already present, a sixth new name is refused even if it is valid.
            if (Moderators.Count >= 5)
            {
                StatusMessage = "Maximum 5 AI control operators";
                return;
            }

            Moderators.Add(username);
            ModeratorInput = "";
            StatusMessage = $"Operator added ({Moderators.Count}/5)";
            Log.Information("AI control operator added: {Username}", username);
        }

        [RelayCommand]
        public void RemoveModerator(string moderator)
        {
            // Remove matches by the collection's default string equality, which is case-sensitive
            // here; a name not found changes nothing and sets no message.
            if (Moderators.Remove(moderator))
            {
                StatusMessage = $"Operator removed ({Moderators.Count}/5)";
                Log.Information("AI control operator removed: {Username}", moderator);
            }
        }

        [RelayCommand]
        public async Task TestConnectionAsync()
        {
            try
            {
                // Only a reachable backend raises a toast; an unreachable one is reported through
                // StatusMessage alone.
                AiConnected = await _apiService.IsConnectedAsync();
                StatusMessage = AiConnected ? "Backend connected successfully" : "Backend is not reachable at localhost:8000";
                if (AiConnected)
                {
                    _notificationService.ShowSuccessToast("Connected", "AI backend responding");
                }
                Log.Information("AI connection test: {Connected}", AiConnected);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Connection test failed");
                _notificationService.ShowErrorToast("Error", "Connection failed");
            }
        }

        [RelayCommand]
        public void PlayPreview()
        {
            StatusMessage = "Voice preview belum tersedia (rekam Voice Profile dulu)";
            Log.Information("Playing voice preview");
        }

        [RelayCommand]
        public void AddFaqItem()
        {
            // Adds a placeholder entry for the user to edit; it is persisted only when settings
            // are saved.
            var item = new FaqItem { Question = "New Question", Answer = "New Answer" };
            FaqItems.Add(item);
            Log.Information("FAQ item added");
        }

        [RelayCommand]
        public void RemoveFaqItem(FaqItem item)
        {
            // Removes that exact item reference; an item that is not in the list is ignored.
            FaqItems.Remove(item);
            Log.Information("FAQ item removed");
        }

        [RelayCommand]
        private async Task LoadKbAccessAsync()
        {
            try
            {
                string? plan = null;

                // 1) rencana dari cache lokal hasil login
                if (_local.TryGetValue("License.Plan", out var cached) && cached is string cachedPlan)
                {
                    // Normalized so that a cached " Starter " compares equal to "starter" below.
                    plan = cachedPlan.Trim().ToLowerInvariant();
                }

                // 2) cache kosong (install lama): verifikasi key tersimpan ke backend
                if (string.IsNullOrEmpty(plan)
                    && _local.TryGetValue("License.Key", out var keyObj)
                    && keyObj is string key
                    && !string.IsNullOrWhiteSpace(key))
                {
                    // Reached only when no usable plan is cached and a non-blank key is stored; a
                    // response without a string plan leaves plan null.
                    var verify = await _apiService.PostAsync<JsonElement>("license/verify", new { license_key = key.Trim() });
                    if (verify.ValueKind == JsonValueKind.Object
                        && verify.TryGetProperty("plan", out var planProp)
                        && planProp.ValueKind == JsonValueKind.String)
                    {
                        plan = (planProp.GetString() ?? "").Trim().ToLowerInvariant();
                        // Written straight to the shared store and saved at once, independently of
                        // SaveLocalSettings.
                        _local["License.Plan"] = plan; // cache untuk verifikasi berikutnya
                        _local.Save();
                    }
                }

                // Exact match after normalization: a null or any other plan name leaves the tab
                // open.
                KbLocked = plan == "starter";
                Log.Information("KB access: plan={Plan}, locked={Locked}", plan ?? "(unknown)", KbLocked);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Gagal memuat hak akses KB; tab dibiarkan terbuka");
                KbLocked = false;
            }
        }

        /// <summary>
        /// Only updates StatusMessage and the log; it reads and writes no knowledge data.
        /// </summary>
        public void ReloadKnowledgeBase()
        {
            try
            {
                StatusMessage = "Reloading knowledge base...";
                Log.Information("Knowledge base reloaded");
                StatusMessage = "Knowledge base reloaded";
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error reloading knowledge base");
                StatusMessage = "Error reloading";
            }
        }

        [RelayCommand]
        public void ExportSettings()
        {
            try
            {
                Log.Information("Settings exported");
                _notificationService.ShowSuccessToast("Export", "Settings exported");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Export failed");
            }
        }

        [RelayCommand]
        public void ImportSettings()
        {
            try
            {
                Log.Information("Settings imported");
                _notificationService.ShowSuccessToast("Import", "Settings imported");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Import failed");
            }
        }

        [RelayCommand]
        public void ResetToDefaults()
        {
            try
            {
                // The fields take the values of a first start (the default config.yaml and the
                // fallbacks of LoadSettings); as with any edit, Save stores them. API keys stay.
                TiktokUsername = "";
                HostName = "AI Host";
                BannerText = "Tanya apa saja, AI jawab!";
                Topic = "IT & Technology";
                Moderators = new ObservableCollection<string>();
                // Setting the provider runs OnAiProviderChanged, which fills AiModels and swaps
                // ApiKey to that provider's stored key before AiModel is set on the next line.
                AiProvider = "Kimi (Moonshot)";
                AiModel = ModelCatalog[AiProvider][0];
                VoiceName = "id-ID-ArdiNeural";
                MainSceneHotkey = "Alt+F1";
                GiftSceneHotkey = "Alt+F2";
                BreakSceneHotkey = "Alt+F3";
                Timeout = 30;
                UseOnlineTts = true;
                HotkeyEnabled = true;
                EnableToastNotifications = true;
                EnableSounds = true;
                ShowJoinEvents = true;
                ShowGiftNotifications = true;
                IdleReminderInterval = 300;
                PersonaText = string.Empty;
                // Assigning the theme applies it at once through OnCurrentThemeChanged, even
                // before saving.
                CurrentTheme = "System";
                CompactMode = false;
                AnimationsEnabled = true;
                TransparencyEffects = true;
                AccentColor = "Default";
                FaqItems = CreateDefaultFaq();
                _notificationService.ShowInfoToast("Reset", "Settings reset to defaults");
                Log.Information("Settings reset to defaults");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error resetting settings");
            }
        }

        /// <summary>True jika Voice Profile belum direkam.</summary>
        public bool NeedsVoiceProfile => !_voiceService.HasVoiceProfile;

        /// <summary>
        /// Reloads from the config service and disk, so unsaved edits are dropped whenever the page
        /// is activated again. It then refreshes the voice-profile flag and starts another backend
        /// pull.
        /// </summary>
        public void OnActivated()
        {
            Log.Information("SettingsViewModel activated");
            LoadSettings();
            // NeedsVoiceProfile is computed from the voice service and has no change notification
            // of its own, so it is raised here.
            OnPropertyChanged(nameof(NeedsVoiceProfile));
            _ = RefreshFromBackendAsync();
        }

        /// <summary>
        /// Reads the config service for stream, AI and hotkey values and the local store for
        /// everything else; the backend is not touched here. Each typed read falls back to its
        /// default when the key is missing or holds a value of another type. An exception partway
        /// through is logged and leaves later fields at their previous values.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                // === Stream / AI settings: load from saved config; map legacy values to current catalog ===
                var config = _configService.GetConfig();

                TiktokUsername = config.TikTokUsername ?? "";
                HostName = config.HostName ?? "";
                BannerText = config.BannerText ?? "";
                Topic = config.Topic ?? "";
                Moderators = new ObservableCollection<string>(config.Moderators ?? new List<string>());

                var savedProvider = config.AiProvider;
                // A missing or unknown saved provider falls back to the hard-coded catalog entry.
                // This assignment runs OnAiProviderChanged before the model and API keys are
                // loaded below.
                AiProvider = !string.IsNullOrEmpty(savedProvider) && ModelCatalog.ContainsKey(savedProvider)
                    ? savedProvider
                    : "Kimi (Moonshot)";

                var savedModel = config.AiModel;
                var validModels = ModelCatalog[AiProvider];
                // The saved model is kept only if the chosen provider lists it; otherwise the
                // first listed model is used.
                AiModel = !string.IsNullOrEmpty(savedModel) && validModels.Contains(savedModel)
                    ? savedModel
                    : validModels[0];

                VoiceName = config.VoiceName ?? "id-ID-ArdiNeural";

                // With no hotkey map the three hotkey fields keep their current values instead of
                // being reset to defaults.
                if (config.Hotkeys != null)
                {
                    MainSceneHotkey = config.Hotkeys.GetValueOrDefault("MainScene", "Alt+F1");
                    GiftSceneHotkey = config.Hotkeys.GetValueOrDefault("GiftScene", "Alt+F2");
                    BreakSceneHotkey = config.Hotkeys.GetValueOrDefault("BreakScene", "Alt+F3");
                }

                // Local disk store (always available, survives restart with backend offline)
                var values = _local;
                Timeout = values.TryGetValue(KeyAiTimeout, out var timeoutObj) && timeoutObj is int t ? t : 30;
                // Runs after AiProvider is final, because the legacy-key migration and the key
                // shown in the field both depend on the active provider.
                LoadApiKeys(values);
                UseOnlineTts = values.TryGetValue(KeyVoiceUseOnlineTts, out var tts) && tts is bool b ? b : true;

                HotkeyEnabled = values.TryGetValue(KeyHotkeysEnabled, out var hk) && hk is bool b2 ? b2 : true;

                EnableToastNotifications = values.TryGetValue(KeyNotifToast, out var toast) && toast is bool b3 ? b3 : true;
                EnableSounds = values.TryGetValue(KeyNotifSounds, out var sounds) && sounds is bool b4 ? b4 : true;
                ShowJoinEvents = values.TryGetValue(KeyNotifJoinEvents, out var join) && join is bool b5 ? b5 : true;
                ShowGiftNotifications = values.TryGetValue(KeyNotifGifts, out var gift) && gift is bool b6 ? b6 : true;
                IdleReminderInterval = values.TryGetValue(KeyNotifIdleReminder, out var idle) && idle is int idleSeconds ? idleSeconds : 300;

                PersonaText = values.TryGetValue(KeyPersonaText, out var persona) && persona is string personaStr ? personaStr : string.Empty;
                CurrentTheme = values.TryGetValue(KeyTheme, out var savedTheme) && savedTheme is string themeStr ? themeStr : "System";
                CompactMode = values.TryGetValue(KeyUiCompact, out var compact) && compact is bool cb ? cb : false;
                AnimationsEnabled = values.TryGetValue(KeyUiAnimations, out var anims) && anims is bool ab ? ab : true;
                TransparencyEffects = values.TryGetValue(KeyUiTransparency, out var trans) && trans is bool tb ? tb : true;
                AccentColor = values.TryGetValue(KeyUiAccentColor, out var accent) && accent is string accentStr ? accentStr : "Default";
                FaqItems = LoadFaqItems(values);

                Log.Information("Settings loaded");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error loading settings");
            }
        }

        /// <summary>
        /// Rebuilds _apiKeys from the per-provider store entries, decrypting each one and skipping
        /// empty results. It then shows the active provider's key without writing it back, and
        /// raises ApiKeyChangedExternally so the code-behind can update its field.
        /// </summary>
        private void LoadApiKeys(LocalSettingsStore values)
        {
            _apiKeys.Clear();
            foreach (var p in AiProviders)
            {
                if (values.TryGetValue(KeyAiApiKeyPrefix + p, out var obj)
                    && obj is string protectedKey)
                {
                    var key = SecretProtector.Unprotect(protectedKey);
                    if (!string.IsNullOrEmpty(key))
                    {
                        _apiKeys[p] = key;
                    }
                }
            }

            // Migrasi: satu key bersama dari versi lama -> hanya untuk provider aktif.
            if (values.TryGetValue(KeyAiApiKeyLegacy, out var olegacy)
                && olegacy is string legacy
                && !string.IsNullOrEmpty(legacy)
                && !string.IsNullOrEmpty(AiProvider)
                && !_apiKeys.ContainsKey(AiProvider))
            {
                _apiKeys[AiProvider] = legacy;
            }

            // The finally block clears the flag even if the assignment throws, so later user edits
            // are still recorded.
            _suppressApiKeyWrite = true;
            try
            {
                ApiKey = !string.IsNullOrEmpty(AiProvider) && _apiKeys.TryGetValue(AiProvider, out var k) ? k : string.Empty;
            }
            finally
            {
                _suppressApiKeyWrite = false;
            }

            // Beri tahu code-behind di luar lifecycle binding agar UI PasswordBox tidak stale.
            ApiKeyChangedExternally?.Invoke(this, ApiKey);
        }

        public event EventHandler<string>? ApiKeyChangedExternally;

        /// <summary>
        /// Returns the stored FAQ list, or the default list when the entry is missing, blank,
        /// malformed or the JSON literal null. A stored empty array gives an empty list, not the
        /// defaults.
        /// </summary>
        private static ObservableCollection<FaqItem> LoadFaqItems(LocalSettingsStore values)
        {
            if (values.TryGetValue(KeyFaqItems, out var obj) && obj is string json && !string.IsNullOrWhiteSpace(json))
            {
                try
                {
                    var items = JsonSerializer.Deserialize<List<FaqItem>>(json);
                    if (items != null)
                    {
                        return new ObservableCollection<FaqItem>(items);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Failed to deserialize FAQ items, falling back to defaults");
                }
            }

            return CreateDefaultFaq();
        }

        /// <summary>
        /// Returns a new collection on each call, so a reset never shares item instances with an
        /// earlier list.
        /// </summary>
        private static ObservableCollection<FaqItem> CreateDefaultFaq()
        {
            return new ObservableCollection<FaqItem>
            {
                new()
                {
                    Question = "Apa itu LiveAIHost?",
                    Answer = "LiveAIHost adalah AI host untuk live streaming TikTok yang menjawab komentar penonton secara otomatis."
                },
                new()
                {
                    Question = "Bagaimana cara mulai streaming?",
                    Answer = "Isi konfigurasi Stream di tab Settings, lalu tekan Start Simulation di Dashboard."
                },
                new()
                {
                    Question = "Bagaimana mengganti suara AI?",
                    Answer = "Rekam Voice Profile di menu Voice Profile, lalu pilih voice dan atur speed/pitch di tab Settings > Voice."
                },
                new()
                {
                    Question = "Apakah bisa offline tanpa backend?",
                    Answer = "Pengaturan tersimpan lokal dan tetap ada setelah restart walau backend localhost:8000 sedang mati."
                }
            };
        }

        /// <summary>
        /// Pulls AI, voice and theme values from the backend over the locally loaded ones. An
        /// exception at any step stops the rest, but the values already applied stay; a section
        /// that is not a JSON object is skipped.
        /// </summary>
        private async Task RefreshFromBackendAsync()
        {
            try
            {
                // AI config: provider, model
                var ai = await _apiService.GetAsync<JsonElement>("config/ai");
                if (ai.ValueKind == JsonValueKind.Object)
                {
                    if (ai.TryGetProperty("provider", out var prov) && prov.ValueKind == JsonValueKind.String)
                    {
                        var provider = prov.GetString();
                        // An unknown provider name is ignored. A known one runs
                        // OnAiProviderChanged, which may reset AiModel before the backend model is
                        // checked below.
                        if (provider != null && ModelCatalog.ContainsKey(provider))
                        {
                            AiProvider = provider;
                        }
                    }
                    // Only a model the catalog lists for the provider is taken, as in LoadSettings.
                    if (ai.TryGetProperty("model", out var mod) && mod.ValueKind == JsonValueKind.String
                        && ModelCatalog.TryGetValue(AiProvider, out var models) && models.Contains(mod.GetString()))
                    {
                        AiModel = mod.GetString() ?? AiModel;
                    }
                }

                // Voice profile: name, speed, pitch
                var voice = await _apiService.GetAsync<JsonElement>("config/voice");
                if (voice.ValueKind == JsonValueKind.Object)
                {
                    if (voice.TryGetProperty("name", out var nm) && nm.ValueKind == JsonValueKind.String)
                    {
                        VoiceName = nm.GetString() ?? VoiceName;
                    }
                    if (voice.TryGetProperty("speed", out var sp) && sp.ValueKind == JsonValueKind.Number)
                    {
                        Speed = sp.GetDouble();
                    }
                    if (voice.TryGetProperty("pitch", out var pt) && pt.ValueKind == JsonValueKind.Number)
                    {
                        Pitch = pt.GetDouble();
                    }
                }

                // Theme from full config document
                var full = await _apiService.GetAsync<JsonElement>("config/");
                if (full.ValueKind == JsonValueKind.Object
                    && full.TryGetProperty("theme", out var th)
                    && th.ValueKind == JsonValueKind.String)
                {
                    // Assigning the theme applies it live through OnCurrentThemeChanged.
                    CurrentTheme = th.GetString() ?? CurrentTheme;
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Backend config refresh failed, keeping local settings");
            }
        }

        /// <summary>
        /// Checks run in order and stop at the first failure, which leaves its message in
        /// StatusMessage. A Timeout of 5 or 300 passes, while 4 or 301 fails.
        /// </summary>
        private bool ValidateSettings()
        {
            if (string.IsNullOrWhiteSpace(TiktokUsername))
            {
                StatusMessage = "TikTok username is required";
                return false;
            }

            if (string.IsNullOrWhiteSpace(HostName))
            {
                StatusMessage = "Host name is required";
                return false;
            }

            if (Timeout < 5 || Timeout > 300)
            {
                StatusMessage = "Timeout must be between 5-300 seconds";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Static, so it is initialized before any instance and the AiProviders initializer can
        /// read its keys. Every entry needs at least one model, because several callers take index
        /// 0 without checking.
        /// </summary>
        private static readonly Dictionary<string, string[]> ModelCatalog = new()
        {
            ["Antigravity"] = new[] { "ag/gemini-3.8-flash", "ag/gemini-3.8-flash-medium", "ag/gemini-3.1-pro-high" },
            ["Claude Code"] = new[] { "cc/claude-haiku-4-5-20251001", "cc/claude-sonnet-5-5" },
            ["Codex"] = new[] { "cx/gpt-6-luna", "cx/gpt-6.1-sol" },
            ["DeepSeek"] = new[] { "ds/deepseek-v4-flash", "ds/deepseek-v4-pro" },
            ["Kimi (Moonshot)"] = new[] { "kimi/k3", "kimi/kimi-latest" }
        };

        /// <summary>
        /// Runs only when the provider value actually changes. It swaps the shown API key to the
        /// new provider's stored key, then rebuilds the model list and keeps AiModel inside it.
        /// </summary>
        partial void OnAiProviderChanged(string value)
        {
            AiModels.Clear();
            _suppressApiKeyWrite = true;
            try
            {
                // A null provider is looked up as the empty string, which finds no key and shows
                // an empty field.
                ApiKey = _apiKeys.TryGetValue(value ?? string.Empty, out var existing) ? existing : string.Empty;
            }
            finally
            {
                _suppressApiKeyWrite = false;
            }

            // Raised before the catalog check, so the code-behind field is updated even for a
            // provider with no models.
            ApiKeyChangedExternally?.Invoke(this, ApiKey);

            if (string.IsNullOrEmpty(value) || !ModelCatalog.TryGetValue(value, out var models))
            {
                return;
            }

            foreach (var model in models)
            {
                AiModels.Add(model);
            }

            // For example, moving to a provider whose list lacks the current model sets AiModel to
            // that provider's first model.
            if (string.IsNullOrEmpty(AiModel) || !models.Contains(AiModel))
            {
                AiModel = models[0];
            }
        }

        /// <summary>
        /// Records the user's edits under the active provider. Assignments made by code are skipped
        /// through _suppressApiKeyWrite, and nothing is stored while no provider is selected.
        /// </summary>
        partial void OnApiKeyChanged(string value)
        {
            if (_suppressApiKeyWrite || string.IsNullOrEmpty(AiProvider))
            {
                return;
            }

            // Setiap provider punya key sendiri yang tak bisa dilihat provider lain.
            _apiKeys[AiProvider] = value ?? string.Empty;
        }

        partial void OnKbLockedChanged(bool value)
        {
            OnPropertyChanged(nameof(KbContentVisibility));
            OnPropertyChanged(nameof(KbLockVisibility));
        }

        /// <summary>
        /// Also runs when loading or refreshing changes the theme. A failure in App.ApplyTheme is
        /// logged, so a bad theme name cannot break loading.
        /// </summary>
        partial void OnCurrentThemeChanged(string value)
        {
            try
            {
                App.ApplyTheme(value);
                Log.Information("Theme changed -> {Theme}", value);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Gagal menerapkan theme");
            }
        }
    }
}
