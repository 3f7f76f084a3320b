[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Norsazo.ThoriumVoiceBridge.Tests;

using Microsoft.Win32;

// Mono keeps HKEY_LOCAL_MACHINE in files under MONO_REGISTRY_PATH, read at the first registry use,
// so the tests point it at a fresh temporary folder and share it one test at a time.
internal static class TestRegistry
{
    public const string SapiPath = @"SOFTWARE\Microsoft\Speech\Voices\Tokens";
    public const string OneCorePath = @"SOFTWARE\Microsoft\Speech_OneCore\Voices\Tokens";

    static TestRegistry()
    {
        var folder = Path.Combine(Path.GetTempPath(), "thorium-registry-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", folder);
    }

    /// <summary>Empties both token lists and returns the service as Program builds it.</summary>
    public static VoiceBridgeService Reset(out WindowsVoiceRegistry registry)
    {
        Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Speech", false);
        Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Speech_OneCore", false);
        registry = new WindowsVoiceRegistry();
        return new VoiceBridgeService(registry);
    }

    /// <summary>Writes a voice token as a SAPI voice installer would.</summary>
    public static void AddVoice(string path, string token, string name, string vendor, string language, string? bridge = null)
    {
        using var key = Registry.LocalMachine.CreateSubKey($@"{path}\{token}");
        key.SetValue(string.Empty, $"{name} ({vendor})");
        key.SetValue("CLSID", "{11111111-2222-3333-4444-555555555555}");
        using var attributes = key.CreateSubKey("Attributes");
        attributes.SetValue("Name", name);
        attributes.SetValue("Vendor", vendor);
        attributes.SetValue("Language", language);
        attributes.SetValue("Gender", "Female");
        attributes.SetValue("Age", "Adult");
        if (bridge is not null)
        {
            attributes.SetValue(VoiceBridgeService.BridgeMarkerName, bridge);
        }
    }
}
