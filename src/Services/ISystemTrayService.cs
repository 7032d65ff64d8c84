/*
 * Sends the window to the tray, restores it, and gets or sets a theme name.
 */
namespace LiveAIHost.Services;

public interface ISystemTrayService
{
    void ShowInTray();
    void RestoreWindow();
    void SetTheme(string theme);
    string GetCurrentTheme();
}
