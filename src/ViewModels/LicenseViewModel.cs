/*
 * Holds bindable license and trial state that is filled from three license-server endpoints.
 * OnActivated first verifies the entered or stored key, then asks for the device trial only if
 * verification left the view not activated. ActivateLicenseAsync posts the key to the activation
 * endpoint, then runs the same verification to decide whether activation succeeded, and saves the
 * key only then. The key and plan are kept in a local settings store under fixed names, and
 * verification reads the key back on later runs. Every property write goes through SetProperty,
 * which notifies bindings only when the value actually changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using LiveAIHost.Services;
using Serilog;

namespace LiveAIHost.ViewModels;

public class LicenseViewModel : INotifyPropertyChanged
{
    private readonly IApiService _apiService;
    private readonly IDeviceFingerprintService _deviceFingerprintService;
    /// <summary>
    /// Shared by activation and verification: "License.Key" is written on successful activation and
    /// read back when no key is entered, and "License.Plan" is written on each successful
    /// verification.
    /// </summary>
    private readonly LocalSettingsStore _local = new();
    
    private string _licenseKey = string.Empty;
    private string _statusMessage = "Ready to activate";
    private string _paket = string.Empty;
    private int _accountsUsed;
    private int _accountsMax;
    private int _devicesUsed;
    private int _devicesMax;
    private int _gracePeriodDaysRemaining;
    private string _trialMessage = string.Empty;
    private int _trialDaysRemaining;
    private bool _isActivated;

    public string LicenseKey { get => _licenseKey; set => SetProperty(ref _licenseKey, value); }
    public string StatusMessage { get => _statusMessage; set => SetProperty(ref _statusMessage, value); }
    public string Paket { get => _paket; set => SetProperty(ref _paket, value); }
    public int AccountsUsed { get => _accountsUsed; set => SetProperty(ref _accountsUsed, value); }
    public int AccountsMax { get => _accountsMax; set => SetProperty(ref _accountsMax, value); }
    public int DevicesUsed { get => _devicesUsed; set => SetProperty(ref _devicesUsed, value); }
    public int DevicesMax { get => _devicesMax; set => SetProperty(ref _devicesMax, value); }
    public int GracePeriodDaysRemaining { get => _gracePeriodDaysRemaining; set => SetProperty(ref _gracePeriodDaysRemaining, value); }
    public string TrialMessage { get => _trialMessage; set => SetProperty(ref _trialMessage, value); }
    public int TrialDaysRemaining { get => _trialDaysRemaining; set => SetProperty(ref _trialDaysRemaining, value); }
    public bool IsActivated { get => _isActivated; set => SetProperty(ref _isActivated, value); }

    public LicenseViewModel(IApiService apiService, IDeviceFingerprintService deviceFingerprintService)
    {
        _apiService = apiService;
        _deviceFingerprintService = deviceFingerprintService;
    }

    /// <summary>
    /// The order matters: the trial lookup returns early when IsActivated is true, so the license
    /// check must finish first to suppress the trial message for licensed devices.
    /// </summary>
    public async void OnActivated()
    {
        await LoadLicenseStatusAsync();
        await LoadTrialStatusAsync();
    }

    public async Task ActivateLicenseAsync()
    {
        // A blank or whitespace-only key stops here without any network call.
        if (string.IsNullOrWhiteSpace(LicenseKey))
        {
            StatusMessage = "Please enter license key";
            return;
        }

        try
        {
            StatusMessage = "Activating license...";

            var request = new
            {
                license_key = LicenseKey.Trim(),
                device_fingerprint = _deviceFingerprintService.GetFingerprint(),
                device_name = _deviceFingerprintService.GetDeviceName()
            };

            // Any JSON object counts as accepted here; success is decided by the verification call
            // below.
            var response = await _apiService.PostAsync<JsonElement>(
                "license/activate",
                request);

            if (response.ValueKind == JsonValueKind.Object)
            {
                StatusMessage = "✅ License activated successfully!";
                // Reset so a true value left from an earlier verification cannot count as success;
                // only a fresh valid verify sets it back to true.
                IsActivated = false;
                await LoadLicenseStatusAsync();

                // Reaches the else branch when verify reports the key as not valid, returns a
                // non-object, or throws, because LoadLicenseStatusAsync catches its own exceptions
                // and leaves IsActivated false.
                if (IsActivated)
                {
                    _local["License.Key"] = LicenseKey.Trim();
                    _local.Save();

                    TrialMessage = string.Empty;
                    Log.Information("License activated");
                }
                else
                {
                    StatusMessage = "❌ Failed to activate license";
                }
            }
            else
            {
                StatusMessage = "❌ Failed to activate license";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"❌ Error: {ex.Message}";
            Log.Error(ex, "Error activating license");
        }
    }

    private async Task LoadLicenseStatusAsync()
    {
        try
        {
            // An explicitly entered key takes precedence; the stored key is used only when the
            // field is blank, and only if it was stored as a string.
            if (string.IsNullOrWhiteSpace(LicenseKey))
            {
                if (_local.TryGetValue("License.Key", out var keyObj) && keyObj is string storedKey)
                {
                    LicenseKey = storedKey;
                }
            }

            if (string.IsNullOrWhiteSpace(LicenseKey))
            {
                return;
            }

            var request = new
            {
                license_key = LicenseKey.Trim(),
                device_fingerprint = _deviceFingerprintService.GetFingerprint()
            };

            var response = await _apiService.PostAsync<JsonElement>(
                "license/verify",
                request);

            // A non-object response returns without touching IsActivated or the other fields, so
            // earlier values stay as they were.
            if (response.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            // Only a JSON true counts as valid; a missing "valid", false, or the string "true" all
            // mark the license inactive.
            if (!(response.TryGetProperty("valid", out var validElement)
                  && validElement.ValueKind == JsonValueKind.True))
            {
                IsActivated = false;
                StatusMessage = "❌ Lisensi tidak aktif";
                return;
            }

            // Example: plan "Pro" sets Paket to "Pro", StatusMessage to "✅ Active - Pro" and
            // stores "pro". A missing or non-string plan gives "N/A".
            Paket = response.TryGetProperty("plan", out var planElement) &&
                    planElement.ValueKind == JsonValueKind.String
                ? planElement.GetString() ?? "N/A"
                : "N/A";

            // device_limit 3 gives 3. A missing value, a non-number, or 2.5 (TryGetInt32 fails)
            // falls back to 1.
            DevicesMax = response.TryGetProperty("device_limit", out var deviceLimitElement) &&
                         deviceLimitElement.ValueKind == JsonValueKind.Number &&
                         deviceLimitElement.TryGetInt32(out var deviceLimitValue)
                ? deviceLimitValue
                : 1;

            // These two are fixed values set on every valid verification, not read from the
            // response.
            DevicesUsed = 1;
            GracePeriodDaysRemaining = 14;

            IsActivated = true;
            StatusMessage = $"✅ Active - {Paket}";

            _local["License.Plan"] = Paket.ToLowerInvariant();
            _local.Save();

            Log.Information("License status loaded: plan={Plan}", Paket);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error loading license status");
        }
    }

    private async Task LoadTrialStatusAsync()
    {
        // Relies on LoadLicenseStatusAsync having run first in the same refresh.
        if (IsActivated)
        {
            TrialMessage = string.Empty;
            return;
        }

        try
        {
            var request = new
            {
                device_fingerprint = _deviceFingerprintService.GetFingerprint(),
                device_name = _deviceFingerprintService.GetDeviceName()
            };

            var response = await _apiService.PostAsync<JsonElement>(
                "trial/device",
                request);

            if (response.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            // A missing, non-numeric or non-integer days_remaining counts as 0 and so shows the
            // expired message.
            var daysRemaining = response.TryGetProperty("days_remaining", out var daysElement) &&
                                daysElement.ValueKind == JsonValueKind.Number &&
                                daysElement.TryGetInt32(out var daysValue)
                ? daysValue
                : 0;

            TrialDaysRemaining = daysRemaining;

            // Cases are checked in order: 0 or less takes the first message, 1 to 3 the second,
            // and 4 or more the third; for example, 2 days gives the second message.
            TrialMessage = daysRemaining switch
            {
                <= 0 => "Masa uji coba sudah habis. Masukkan license key untuk melanjutkan.",
                <= 3 => $"Masa uji coba hampir habis - sisa {daysRemaining} hari. Beli lisensi di product-site.example/pricing.",
                _ => $"Masa uji coba aktif - sisa {daysRemaining} hari. Semua fitur menyala."
            };

            Log.Information("Trial status loaded: days_remaining={Days}", daysRemaining);
        }
        catch (Exception ex)
        {
            // An exception clears the message, while a non-object response returns earlier and
            // keeps the previous one.
            TrialMessage = string.Empty;
            Log.Error(ex, "Error loading trial status");
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// For example, assigning false to IsActivated while it is already false raises nothing.
    /// CallerMemberName fills in the calling property's name.
    /// </summary>
    private void SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
    {
        if (!EqualityComparer<T>.Default.Equals(field, value))
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
