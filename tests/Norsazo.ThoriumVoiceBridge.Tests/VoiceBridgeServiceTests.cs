/*
 * Checks the service against registry state written directly through Microsoft.Win32. Installing
 * should copy a third-party SAPI token into OneCore with the bridge marker, and removing should
 * delete only marked OneCore tokens. The static language helpers should normalize and label codes.
 * Each registry test first clears the store with TestRegistry.Reset, then reads its results back
 * straight from HKEY_LOCAL_MACHINE rather than through the service.
 */
namespace Norsazo.ThoriumVoiceBridge.Tests;

using Microsoft.Win32;

public sealed class VoiceBridgeServiceTests
{
    [Fact]
    public void InstallCopiesThirdPartySapiVoiceIntoOneCoreWithMarker()
    {
        var service = TestRegistry.Reset(out var registry);
        using var _ = registry;
        TestRegistry.AddVoice(TestRegistry.SapiPath, "nordlys_karen_da", "Karen", "Nordlys Tale", "406");
        TestRegistry.AddVoice(TestRegistry.SapiPath, "demo_helga_da", "Helga", "Microsoft", "406");

        var result = service.InstallVoice("nordlys_karen_da");

        Assert.True(result.Changed);
        using var key = Registry.LocalMachine.OpenSubKey($@"{TestRegistry.OneCorePath}\nordlys_karen_da")!;
        using var attributes = key.OpenSubKey("Attributes")!;
        Assert.Equal("{11111111-2222-3333-4444-555555555555}", key.GetValue("CLSID"));
        Assert.Equal("Karen (Nordlys Tale)", key.GetValue(string.Empty));
        // The copy also stores the display name under a value named after the normalized language
        // code.
        Assert.Equal("Karen (Nordlys Tale)", key.GetValue("0406"));
        // The language "406" comes back padded to "0406", and ThoriumBridge is set to "1" on the
        // copy.
        Assert.Equal(
            ["Karen", "Nordlys Tale", "Female", "Adult", "0406", "1"],
            new[] { "Name", "Vendor", "Gender", "Age", "Language", "ThoriumBridge" }.Select(name => attributes.GetValue(name)));

        // Installing the same token a second time returns a message instead of writing again.
        Assert.Equal("Stemmen findes allerede i Thorium.", service.InstallVoice("nordlys_karen_da").Message);
        // A Microsoft voice is refused and leaves no OneCore key behind.
        Assert.False(service.InstallVoice("demo_helga_da").Changed);
        Assert.Null(Registry.LocalMachine.OpenSubKey($@"{TestRegistry.OneCorePath}\demo_helga_da"));
        // A token that is absent from SAPI throws rather than returning a result.
        Assert.Throws<InvalidOperationException>(() => service.InstallVoice("missing"));
    }

    [Fact]
    public void RemoveDeletesOnlyBridgedOneCoreVoices()
    {
        var service = TestRegistry.Reset(out var registry);
        using var _ = registry;
        TestRegistry.AddVoice(TestRegistry.OneCorePath, "skovtale_mads_da", "Mads", "Skovtale", "0406", bridge: "1");
        TestRegistry.AddVoice(TestRegistry.OneCorePath, "fjordlyd_ole_nb", "Ole", "Fjordlyd", "414");

        Assert.True(service.RemoveVoice("skovtale_mads_da").Changed);
        Assert.Null(Registry.LocalMachine.OpenSubKey($@"{TestRegistry.OneCorePath}\skovtale_mads_da"));

        // The unmarked token stays in place, and the service answers with a refusal message.
        Assert.Equal("Native/ukendte OneCore-stemmer kan ikke fjernes.", service.RemoveVoice("fjordlyd_ole_nb").Message);
        Assert.NotNull(Registry.LocalMachine.OpenSubKey($@"{TestRegistry.OneCorePath}\fjordlyd_ole_nb"));
        // The first removal deleted the token, so removing it again throws.
        Assert.Throws<InvalidOperationException>(() => service.RemoveVoice("skovtale_mads_da"));
    }

    [Fact]
    public void LanguageRulesNormalizeAndLabelCodes()
    {
        // Surrounding whitespace is trimmed and the code is padded to four uppercase hex digits,
        // so "40c" becomes "040C".
        Assert.Equal("0406", VoiceBridgeService.NormalizeLanguage(" 406 "));
        Assert.Equal("040C", VoiceBridgeService.NormalizeLanguage("40c"));
        // Five digits are read as decimal: 1030 equals 0x406, so the result matches that of "406".
        Assert.Equal("0406", VoiceBridgeService.NormalizeLanguage("01030"));
        Assert.Null(VoiceBridgeService.NormalizeLanguage("  "));
        // A value that is not numeric, such as a culture name, is returned unchanged.
        Assert.Equal("da-DK", VoiceBridgeService.NormalizeLanguage("da-DK"));
        Assert.Equal("Dansk (DA)", VoiceBridgeService.LanguageLabel("406"));
        // A code with no known language name is shown uppercased.
        Assert.Equal("ABCD", VoiceBridgeService.LanguageLabel("abcd"));
    }
}
