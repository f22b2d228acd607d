/*
 * Direction of an audio device: playback or recording.
 */
namespace RenlaTo.Services.Diagnostics.Audio;

public enum AudioDeviceFlow
{
    Playback,
    Recording
}
