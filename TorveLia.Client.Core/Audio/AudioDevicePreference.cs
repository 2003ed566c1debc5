/*
 * Immutable record of the chosen microphone and speaker IDs plus voice, music, microphone and
 * notification settings; any property left out when it is built takes the default listed.
 */
namespace TorveLia.Client.Core.Audio;

public sealed record AudioDevicePreference(
    string? MicrophoneId,
    string? SpeakerId,
    int VoiceVolume = 100,
    int MusicVolume = 60,
    bool MusicMuted = false,
    int PushToTalkFunctionKey = 9,
    bool OpenMicrophone = false,
    bool MicrophoneMuted = false,
    int MicrophoneVolume = 100,
    int NoiseReduction = 0,
    bool NotificationSounds = true,
    bool TypingSounds = true,
    int NotificationVolume = 60,
    bool AnnounceTracks = true);
