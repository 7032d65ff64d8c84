using System.Security.Cryptography;
using System.Text;
using Serilog;

namespace LiveAIHost.Services;

/// <summary>
/// Keeps API keys in settings.json encrypted with Windows DPAPI for the current user, as base64
/// text, so the file is useless when copied to another account or machine.
/// </summary>
public static class SecretProtector
{
    public static string Protect(string plainText)
    {
        var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText ?? string.Empty), null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// A value that is not base64 or was protected for another user gives an empty string, so the
    /// user simply enters the key again.
    /// </summary>
    public static string Unprotect(string protectedText)
    {
        if (string.IsNullOrEmpty(protectedText))
            return string.Empty;

        try
        {
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(protectedText), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "API key tidak bisa didekripsi, dianggap kosong");
            return string.Empty;
        }
    }
}
