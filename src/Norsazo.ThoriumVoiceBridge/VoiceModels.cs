/*
 * Declares the two voice stores the service uses and the read, write and delete calls it makes on
 * each.
 */
namespace Norsazo.ThoriumVoiceBridge;

public enum VoiceRegistryHive
{
    Sapi,
    OneCore
}

public interface IVoiceRegistry
{
    IReadOnlyList<VoiceToken> GetVoices(VoiceRegistryHive hive);
    VoiceToken? GetVoice(VoiceRegistryHive hive, string tokenName);
    void SetVoice(VoiceRegistryHive hive, VoiceToken voice);
    bool DeleteVoice(VoiceRegistryHive hive, string tokenName);
}
