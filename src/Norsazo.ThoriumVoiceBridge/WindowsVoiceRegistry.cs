/*
 * Reads, writes and deletes voice tokens in the local machine registry, under either the SAPI or
 * the OneCore token path that PathFor picks. One base key is opened at construction, shared by
 * every call and closed by Dispose. Each method opens its own subkeys and disposes them. A token
 * is a subkey holding a default value and a CLSID, plus an "Attributes" subkey for name, vendor,
 * language, age, gender and the bridge marker.
 */
namespace Norsazo.ThoriumVoiceBridge;

using Microsoft.Win32;
using System.Runtime.Versioning;

[SupportedOSPlatform("windows7.0")]
internal sealed class WindowsVoiceRegistry : IVoiceRegistry, IDisposable
{
    private const string SapiPath = @"SOFTWARE\Microsoft\Speech\Voices\Tokens";
    private const string OneCorePath = @"SOFTWARE\Microsoft\Speech_OneCore\Voices\Tokens";
    /// <summary>
    /// The 64-bit view is requested explicitly, so a 32-bit process on 64-bit Windows does not read
    /// the redirected 32-bit keys.
    /// </summary>
    private readonly RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

    public IReadOnlyList<VoiceToken> GetVoices(VoiceRegistryHive hive)
    {
        using var root = baseKey.OpenSubKey(PathFor(hive));
        if (root is null)
        {
            // A missing token path gives an empty list, not an error.
            return [];
        }

        return root.GetSubKeyNames()
            .Select(tokenName => ReadVoice(root, tokenName))
            .Where(voice => voice is not null)
            .Cast<VoiceToken>()
            .ToArray();
    }

    public VoiceToken? GetVoice(VoiceRegistryHive hive, string tokenName)
    {
        using var root = baseKey.OpenSubKey(PathFor(hive));
        return root is null ? null : ReadVoice(root, tokenName);
    }

    public void SetVoice(VoiceRegistryHive hive, VoiceToken voice)
    {
        // CreateSubKey opens existing keys or creates missing ones. Writing over an existing token
        // replaces only the values written below, and optional values that are blank leave any
        // older values in place.
        using var root = baseKey.CreateSubKey(PathFor(hive), true) ?? throw new InvalidOperationException("Kunne ikke åbne stemmeregisteret.");
        using var key = root.CreateSubKey(voice.TokenName, true) ?? throw new InvalidOperationException("Kunne ikke oprette stemmetokenet.");
        using var attributes = key.CreateSubKey("Attributes", true) ?? throw new InvalidOperationException("Kunne ikke oprette stemmens attributter.");
        key.SetValue(string.Empty, voice.DisplayName, RegistryValueKind.String);
        // The display name is written both as the default value and under a value named by the
        // language code.
        key.SetValue(voice.LanguageHex, voice.DisplayName, RegistryValueKind.String);
        SetOptional(key, "CLSID", voice.Clsid);
        SetOptional(attributes, "Age", voice.Age);
        SetOptional(attributes, "Gender", voice.Gender);
        attributes.SetValue("Language", voice.LanguageHex, RegistryValueKind.String);
        SetOptional(attributes, "Name", voice.Name);
        SetOptional(attributes, "Vendor", voice.Vendor);
        attributes.SetValue(VoiceBridgeService.BridgeMarkerName, VoiceBridgeService.BridgeMarkerValue, RegistryValueKind.String);
    }

    public bool DeleteVoice(VoiceRegistryHive hive, string tokenName)
    {
        using var root = baseKey.OpenSubKey(PathFor(hive), true);
        if (root is null)
        {
            // With no token path there is nothing to delete, so this counts as success.
            return true;
        }

        try
        {
            // Passing false makes a token that is already missing a no-op. The reopen then
            // confirms the key is really gone before reporting true.
            root.DeleteSubKeyTree(tokenName, false);
            using var remaining = root.OpenSubKey(tokenName);
            return remaining is null;
        }
        catch (ArgumentException)
        {
            // An ArgumentException from the delete is reported as false instead of being thrown.
            return false;
        }
    }

    public void Dispose()
    {
        baseKey.Dispose();
    }

    private static VoiceToken? ReadVoice(RegistryKey root, string tokenName)
    {
        using var voice = root.OpenSubKey(tokenName);
        if (voice is null)
        {
            return null;
        }

        // A token without an Attributes subkey gives a null key, and GetString then returns null
        // for every attribute.
        using var attributes = voice.OpenSubKey("Attributes");
        return new VoiceToken(
            TokenName: tokenName,
            Name: GetString(attributes, "Name"),
            Vendor: GetString(attributes, "Vendor"),
            Language: GetString(attributes, "Language"),
            Clsid: GetString(voice, "CLSID"),
            Display: GetString(voice, string.Empty) ?? GetString(attributes, "Name") ?? tokenName,
            Age: GetString(attributes, "Age"),
            Gender: GetString(attributes, "Gender"),
            ThoriumBridge: GetString(attributes, VoiceBridgeService.BridgeMarkerName)
        );
    }

    private static string? GetString(RegistryKey? key, string name)
    {
        // Values that are not strings are turned into text with ToString; a DWORD of 1 becomes
        // "1".
        return key?.GetValue(name)?.ToString();
    }

    private static void SetOptional(RegistryKey key, string name, string? value)
    {
        // Null, empty or whitespace-only values are skipped, not written.
        if (!string.IsNullOrWhiteSpace(value))
        {
            key.SetValue(name, value, RegistryValueKind.String);
        }
    }

    private static string PathFor(VoiceRegistryHive hive)
    {
        return hive switch
        {
            VoiceRegistryHive.Sapi => SapiPath,
            VoiceRegistryHive.OneCore => OneCorePath,
            _ => throw new ArgumentOutOfRangeException(nameof(hive), hive, null),
        };
    }
}
