/*
 * Toast and sound contract. ShowToast takes a NotificationType that defaults to Info, with one
 * shortcut method per type; PlaySound plays a sound by name.
 */
namespace LiveAIHost.Services;

public enum NotificationType { Info, Success, Warning, Error }

public interface INotificationService
{
    void ShowToast(string title, string message, NotificationType type = NotificationType.Info);
    void ShowInfoToast(string title, string message);
    void ShowSuccessToast(string title, string message);
    void ShowWarningToast(string title, string message);
    void ShowErrorToast(string title, string message);
    void PlaySound(string soundName);
}
