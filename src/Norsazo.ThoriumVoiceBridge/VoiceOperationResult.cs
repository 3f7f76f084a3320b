/*
 * Outcome of an operation: only Completed sets Changed and carries the token. Skipped and Failed
 * both give Changed false with the message.
 */
namespace Norsazo.ThoriumVoiceBridge;

public sealed record VoiceOperationResult(
    bool Changed,
    string Message,
    VoiceToken? Voice = null)
{
    public static VoiceOperationResult Completed(VoiceToken voice) => new(true, "OK", voice);
    public static VoiceOperationResult Skipped(string message) => new(false, message);
    public static VoiceOperationResult Failed(string message) => new(false, message);
}
