using System.Runtime.InteropServices;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using Serilog;

namespace LiveAIHost.Services;

/// <summary>
/// Windows app notifications. The Settings switches for toasts and sounds are read from the local
/// settings store at each call, so a change saved on the Settings page applies at once. Nothing
/// here throws: a notification is never worth a crash.
/// </summary>
public sealed class NotificationService : INotificationService
{
    private const string KeyNotifToast = "Settings.Notifications.Toast";
    private const string KeyNotifSounds = "Settings.Notifications.Sounds";
    private const uint SND_ASYNC = 0x0001;
    private const uint SND_ALIAS = 0x00010000;

    private bool _registered;

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern bool PlaySoundW(string pszSound, nint hmod, uint fdwSound);

    public void ShowToast(string title, string message, NotificationType type = NotificationType.Info)
    {
        try
        {
            // One read of settings.json serves both switches.
            var settings = new LocalSettingsStore();
            if (!IsEnabled(settings, KeyNotifToast))
            {
                Log.Debug("Toast dimatikan di Settings: {Title}", title);
                return;
            }

            // An unpackaged app must register with the notification platform once before its
            // first toast.
            if (!_registered)
            {
                AppNotificationManager.Default.NotificationInvoked += (_, _) => Log.Information("Toast clicked");
                AppNotificationManager.Default.Register();
                _registered = true;
            }

            var builder = new AppNotificationBuilder().AddText(title).AddText(message);
            if (!IsEnabled(settings, KeyNotifSounds))
            {
                builder.MuteAudio();
            }

            AppNotificationManager.Default.Show(builder.BuildNotification());
            Log.Information("Toast {Type}: {Title} - {Message}", type, title, message);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Toast gagal ditampilkan: {Title}", title);
        }
    }

    public void ShowInfoToast(string title, string message) => ShowToast(title, message, NotificationType.Info);

    public void ShowSuccessToast(string title, string message) => ShowToast(title, message, NotificationType.Success);

    public void ShowWarningToast(string title, string message) => ShowToast(title, message, NotificationType.Warning);

    public void ShowErrorToast(string title, string message) => ShowToast(title, message, NotificationType.Error);

    /// <summary>
    /// The name is a Windows sound event alias such as "Notification.Default"; an unknown alias
    /// plays the default sound.
    /// </summary>
    public void PlaySound(string soundName)
    {
        try
        {
            if (!IsEnabled(new LocalSettingsStore(), KeyNotifSounds))
            {
                return;
            }

            if (!PlaySoundW(soundName, nint.Zero, SND_ALIAS | SND_ASYNC))
            {
                Log.Warning("Sound {Sound} tidak bisa diputar", soundName);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Sound {Sound} gagal diputar", soundName);
        }
    }

    /// <summary>
    /// A switch that was never saved counts as on, as the Settings page shows it.
    /// </summary>
    private static bool IsEnabled(LocalSettingsStore store, string key)
    {
        return !store.TryGetValue(key, out var value) || value is not false;
    }
}
