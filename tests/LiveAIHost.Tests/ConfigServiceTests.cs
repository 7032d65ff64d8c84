/*
 * Tests ConfigService against the real config.yaml in the user's application-data folder: the
 * defaults written on first start, a refused save, and reloading after the file is edited from
 * outside. FreshConfig deletes the file before each service is built, so every test starts from
 * the defaults.
 */
using LiveAIHost.Services;
using Xunit;

namespace LiveAIHost.Tests;

public class ConfigServiceTests
{
    private static ConfigService FreshConfig()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LiveAIHost", "config.yaml");
        if (File.Exists(path)) File.Delete(path);
        return new ConfigService();
    }

    [Fact]
    public void FirstStart_WritesTheDefaultConfigFile()
    {
        var service = FreshConfig();

        var yaml = File.ReadAllText(service.GetConfigPath());
        Assert.Contains("hostName: AI Host", yaml);
        Assert.Contains("backendPort: 8000", yaml);
        // The defaults include a hotkey map, with MainScene bound to Alt+F1.
        Assert.Equal("Alt+F1", service.GetConfig().Hotkeys["MainScene"]);
    }

    [Fact]
    public void InvalidPort_IsRefused_AndTheFileIsLeftAlone()
    {
        var service = FreshConfig();
        var before = File.ReadAllText(service.GetConfigPath());
        var config = service.GetConfig();
        // 70000 is above 65535, the largest TCP port, so saving must throw and leave the file
        // exactly as it was.
        config.BackendPort = 70000;

        Assert.Throws<InvalidOperationException>(() => service.SaveConfig(config));
        Assert.Equal(before, File.ReadAllText(service.GetConfigPath()));
    }

    [Fact]
    public async Task ExternalEdit_IsReloaded()
    {
        var service = FreshConfig();
        var yaml = File.ReadAllText(service.GetConfigPath()).Replace("hostName: AI Host", "hostName: Kak Sari");

        await File.WriteAllTextAsync(service.GetConfigPath(), yaml);

        await TestEnvironment.WaitUntilAsync(() => service.GetConfig().HostName == "Kak Sari");
        Assert.Equal("Kak Sari", service.GetConfig().HostName);

        // A half-written edit is not overwritten with the defaults, and the last settings stay.
        const string halfWritten = "hostName: [Kak Sa";
        await File.WriteAllTextAsync(service.GetConfigPath(), halfWritten);

        // The wait gives the service time to overwrite the broken file; the line after it checks
        // that the file still holds the half-written text.
        await TestEnvironment.WaitUntilAsync(() => File.ReadAllText(service.GetConfigPath()) != halfWritten);
        Assert.Equal(halfWritten, File.ReadAllText(service.GetConfigPath()));
        Assert.Equal("Kak Sari", service.GetConfig().HostName);
    }
}
