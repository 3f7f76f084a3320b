/*
 * Copies non-Microsoft voices from the SAPI hive into the OneCore hive through an injected
 * IVoiceRegistry, and removes only the copies it made. InstallVoice stamps each copy with a marker
 * value that VoiceToken.IsBridged checks, so RemoveVoice can tell these copies from native OneCore
 * voices. The static helpers normalize language codes to four-digit hex, turn them into labels,
 * detect Microsoft vendors and build display names, and VoiceToken's computed properties call
 * them.
 */
namespace Norsazo.ThoriumVoiceBridge;

public sealed class VoiceBridgeService
{
    public const string BridgeMarkerName = "ThoriumBridge";
    /// <summary>
    /// VoiceToken.IsBridged compares against this exact value. If it changes, stored tokens that
    /// carry the old value fail IsBridged, and RemoveVoice then skips them.
    /// </summary>
    public const string BridgeMarkerValue = "1";

    private readonly IVoiceRegistry registry;

    public VoiceBridgeService(IVoiceRegistry registry)
    {
        this.registry = registry ?? throw new ArgumentNullException(nameof(registry));
    }

    public IReadOnlyList<VoiceToken> GetSapiVoices() => registry.GetVoices(VoiceRegistryHive.Sapi);

    public IReadOnlyList<VoiceToken> GetOneCoreVoices() => registry.GetVoices(VoiceRegistryHive.OneCore);

    /// <summary>
    /// Throws if the SAPI token is missing. Returns Skipped for Microsoft vendors, or when OneCore
    /// already holds the same token name, so this method does not overwrite an existing OneCore
    /// entry.
    /// </summary>
    public VoiceOperationResult InstallVoice(string tokenName)
    {
        var source = registry.GetVoice(VoiceRegistryHive.Sapi, tokenName)
            ?? throw new InvalidOperationException($"SAPI token findes ikke: {tokenName}");

        if (source.IsMicrosoft)
            return VoiceOperationResult.Skipped("Microsoft-stemmer kan ikke flyttes.");
        if (registry.GetVoice(VoiceRegistryHive.OneCore, tokenName) is not null)
            return VoiceOperationResult.Skipped("Stemmen findes allerede i Thorium.");

        // Language is taken from LanguageHex, so a missing value is stored as "0000" and "406" as
        // "0406". The marker is what later lets RemoveVoice delete this copy.
        var voice = new VoiceToken(
            source.TokenName,
            source.Name,
            source.Vendor,
            source.LanguageHex,
            source.Clsid,
            source.Display,
            source.Age,
            source.Gender,
            ThoriumBridge: BridgeMarkerValue);
        registry.SetVoice(VoiceRegistryHive.OneCore, voice);
        return VoiceOperationResult.Completed(voice);
    }

    /// <summary>
    /// Throws if the OneCore token is missing. Only tokens whose marker matches are deleted, and a
    /// false return from DeleteVoice becomes Failed rather than an exception.
    /// </summary>
    public VoiceOperationResult RemoveVoice(string tokenName)
    {
        var token = registry.GetVoice(VoiceRegistryHive.OneCore, tokenName)
            ?? throw new InvalidOperationException($"OneCore-token findes ikke: {tokenName}");

        if (!token.IsBridged)
            return VoiceOperationResult.Skipped("Native/ukendte OneCore-stemmer kan ikke fjernes.");
        if (!registry.DeleteVoice(VoiceRegistryHive.OneCore, tokenName))
            return VoiceOperationResult.Failed("Stemmen kunne ikke fjernes fra Thorium.");
        return VoiceOperationResult.Completed(token);
    }

    /// <summary>
    /// Normalize a language value to LCID hex format ("0406" for Danish).
    /// Strings of 1-4 hex digits ("406", "040C", "0409") are padded to 4 uppercase digits;
    /// longer decimal strings (up to 5 digits) are converted to 4-digit hex.
    /// Returns null for empty input. Preserves other values as-is so custom LANGIDs aren't lost.
    /// </summary>
    public static string? NormalizeLanguage(string? language)
    {
        if (string.IsNullOrWhiteSpace(language))
            return null;

        var value = language.Trim();

        // Hex digits only, 1-4 chars.
        if (value.All(Uri.IsHexDigit))
        {
            if (value.Length is >= 1 and <= 4)
                return value.PadLeft(4, '0').ToUpperInvariant();
        }

        // Decimal digits.
        if (value.All(char.IsDigit) && value.Length <= 5 && int.TryParse(value, out var decimalValue))
            return decimalValue.ToString("X4");

        // Only five-digit decimal strings reach the conversion above: "10250" gives "280A". X4 is
        // only a minimum width, so "99999" gives "1869F". Other input, such as "da-DK", is
        // returned trimmed but otherwise unchanged.
        return value;
    }

    public static string LanguageLabel(string? language)
    {
        var code = NormalizeLanguage(language);
        // Upper-casing again matters for values that NormalizeLanguage passes through unchanged. A
        // code with no entry is shown as the code itself, and null or blank input gives an empty
        // string.
        return code?.ToUpperInvariant() switch
        {
            "0406" => "Dansk (DA)",
            "041D" => "Svensk (SV)",
            "0414" => "Norsk Bokmål (NO)",
            "0814" => "Norsk Nynorsk (NO)",
            "040B" => "Finsk (FI)",
            "040F" => "Islandsk (IS)",
            "0409" => "Engelsk (US)",
            "0809" => "Engelsk (UK)",
            "0C09" => "Engelsk (AU)",
            "1009" => "Engelsk (CA)",
            "1409" => "Engelsk (NZ)",
            "1809" => "Engelsk (IE)",
            "0407" => "Tysk (DE)",
            "0807" => "Tysk (CH)",
            "0C07" => "Tysk (AT)",
            "040C" => "Fransk (FR)",
            "080C" => "Fransk (BE)",
            "0C0C" => "Fransk (CA)",
            "100C" => "Fransk (CH)",
            "040A" => "Spansk (ES)",
            "080A" => "Spansk (MX)",
            "0C0A" => "Spansk (ES - modern)",
            "0416" => "Portugisisk (BR)",
            "0816" => "Portugisisk (PT)",
            "0410" => "Italiensk (IT)",
            "0810" => "Italiensk (CH)",
            "0413" => "Hollandsk (NL)",
            "0813" => "Hollandsk (BE)",
            "0405" => "Tjekkisk (CS)",
            "0415" => "Polsk (PL)",
            "0418" => "Rumænsk (RO)",
            "0419" => "Russisk (RU)",
            "0424" => "Slovensk (SL)",
            "041B" => "Slovakisk (SK)",
            "040E" => "Ungarsk (HU)",
            "041A" => "Kroatisk (HR)",
            "0422" => "Ukrainsk (UK)",
            "0425" => "Estisk (ET)",
            "0426" => "Lettisk (LV)",
            "0427" => "Litauisk (LT)",
            "0411" => "Japansk (JA)",
            "0412" => "Koreansk (KO)",
            "0804" => "Kinesisk (CN)",
            "0404" => "Kinesisk (TW)",
            "0C04" => "Kinesisk (HK)",
            "1004" => "Kinesisk (SG)",
            "041E" => "Thai (TH)",
            "042A" => "Vietnamesisk (VI)",
            "0401" => "Arabisk (SA)",
            "040D" => "Hebræisk (HE)",
            "0429" => "Persisk (FA)",
            "041F" => "Tyrkisk (TR)",
            _ => code ?? string.Empty
        };
    }

    /// <summary>
    /// Only leading whitespace is trimmed before a case-insensitive prefix match, so " microsoft
    /// Corp" and "MicrosoftX" both count. A null or blank vendor does not.
    /// </summary>
    public static bool IsMicrosoftVendor(string? vendor) =>
        !string.IsNullOrWhiteSpace(vendor) && vendor.TrimStart().StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A blank name becomes "Ukendt". The vendor is appended in parentheses only when it is
    /// non-blank, so (" Voice ", " V ") gives "Voice (V)".
    /// </summary>
    public static string MakeDisplayName(string? name, string? vendor)
    {
        var safeName = string.IsNullOrWhiteSpace(name) ? "Ukendt" : name.Trim();
        var safeVendor = vendor?.Trim();
        return string.IsNullOrWhiteSpace(safeVendor) ? safeName : $"{safeName} ({safeVendor})";
    }
}
