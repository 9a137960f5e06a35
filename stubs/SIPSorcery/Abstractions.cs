/*
 * Stand-in for the SIPSorceryMedia.Abstractions and SIPSorceryMedia.Windows libraries, which the
 * package registry does not serve: only the members EvroDor calls. WindowsAudioEndPoint opens no
 * audio device: it plays and captures nothing.
 */
using SIPSorcery.Media;

namespace SIPSorceryMedia.Abstractions
{
    public enum AudioCodecsEnum { PCMU, PCMA, ALAW, G722, OPUS }

    public class AudioFormat(AudioCodecsEnum codec, int formatID)
    {
        public AudioCodecsEnum Codec { get; } = codec;
        public int FormatID { get; } = formatID;
    }

    public class EncodedAudioFrame(AudioFormat audioFormat, byte[] encodedAudio)
    {
        public AudioFormat AudioFormat { get; } = audioFormat;
        public byte[] EncodedAudio { get; } = encodedAudio;
    }

    public interface IAudioSource;
    public interface IAudioSink;
}

namespace SIPSorceryMedia.Windows
{
    using SIPSorceryMedia.Abstractions;

    /// <summary>Stand-in for the Windows audio device: it keeps its settings and plays nothing.</summary>
    public class WindowsAudioEndPoint(AudioEncoder encoder, int audioOutDeviceIndex, int audioInDeviceIndex,
        bool disableSource, bool disableSink) : IAudioSource, IAudioSink
    {
        public Func<AudioFormat, bool> FormatFilter { get; private set; } = _ => true;
        public bool IsPaused { get; private set; }

        public void RestrictFormats(Func<AudioFormat, bool> filter) => FormatFilter = filter;
        public void Pause() => IsPaused = true;
        public void Resume() => IsPaused = false;
        public void Close() => IsPaused = true;
    }
}
