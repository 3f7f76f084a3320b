namespace Norsazo.ThoriumVoiceBridge;

/// <summary>
/// Record equality compares every field, so tokens sharing a TokenName but differing in metadata
/// are unequal. DisplayName uses Display only when Name is null; an empty Name is kept.
/// </summary>
public sealed record VoiceToken(
    string TokenName,
    string? Name,
    string? Vendor,
    string? Language,
    string? Clsid,
    string? Display,
    string? Age = null,
    string? Gender = null,
    string? ThoriumBridge = null)
{
    /// <summary>Language normalized to 4 uppercase hex digits where possible; "0000" when missing.</summary>
    public string LanguageHex => VoiceBridgeService.NormalizeLanguage(Language) ?? "0000";

    /// <summary>True if this voice comes from Microsoft (or any vendor starting with "Microsoft"), case-insensitive.</summary>
    public bool IsMicrosoft => VoiceBridgeService.IsMicrosoftVendor(Vendor);

    /// <summary>True if this voice was added by ThoriumBridge (has the identifying marker).</summary>
    public bool IsBridged => ThoriumBridge == VoiceBridgeService.BridgeMarkerValue;

    /// <summary>Naturligt navn inkl. vendor/motor.</summary>
    public string DisplayName => VoiceBridgeService.MakeDisplayName(Name ?? Display, Vendor);
}
