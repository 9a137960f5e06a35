/*
 * Stand-in for the SIPSorcery library's media session, RTP channel and audio codecs, which the
 * package registry does not serve: only the members EvroDor calls. RTP packets parse for real and
 * AudioEncoder decodes PCMU, PCMA and G722 through NAudio's codecs. The RTP channel opens no
 * socket: it sends nothing and receives nothing.
 */
using System.Net;
using System.Net.Sockets;
using NAudio.Codecs;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Media
{
    public class AudioEncoder(bool includeOpus = false)
    {
        /// <summary>G722 keeps its decoder state from one packet to the next.</summary>
        private readonly G722CodecState _g722 = new(64000, G722Flags.None);

        public short[] DecodeAudio(byte[] encoded, AudioFormat format)
        {
            switch (format.Codec)
            {
                case AudioCodecsEnum.PCMU: return Array.ConvertAll(encoded, MuLawDecoder.MuLawToLinearSample);
                case AudioCodecsEnum.PCMA or AudioCodecsEnum.ALAW: return Array.ConvertAll(encoded, ALawDecoder.ALawToLinearSample);
                case AudioCodecsEnum.G722:
                    short[] samples = new short[encoded.Length * 2];
                    int count = new G722Codec().Decode(_g722, samples, encoded, encoded.Length);
                    return samples[..count];
                default: throw new NotSupportedException($"No decoder for {format.Codec}.");
            }
        }
    }

    public class MediaEndPoints
    {
        public IAudioSource? AudioSource { get; set; }
        public IAudioSink? AudioSink { get; set; }
    }

    /// <summary>A call's audio session: one RTP channel, and the audio format of the call.</summary>
    public class VoIPMediaSession
    {
        private readonly RTPChannel _channel;
        private bool _closed;

        public MediaEndPoints Media { get; }
        public bool AcceptRtpFromAny { get; set; }
        public AudioStream AudioStream { get; } = new();
        public event Action<EncodedAudioFrame>? OnAudioFrameReceived;

        public VoIPMediaSession(MediaEndPoints media)
        {
            Media = media;
            _channel = CreateRtpChannel();
        }

        protected virtual RTPChannel CreateRtpChannel()
        {
            RTPChannel channel = new(true);
            channel.OnRTPDataReceived += OnReceive;
            channel.OnControlDataReceived += OnReceive;
            channel.OnClosed += Close;
            channel.Start();
            return channel;
        }

        /// <summary>Hands on each RTP packet in the call's audio format as an audio frame.</summary>
        protected void OnReceive(int localPort, IPEndPoint remoteEndPoint, byte[] buffer)
        {
            if (_closed || buffer.Length < 12 || (buffer[1] & 127) != AudioStream.NegotiatedFormat.ID) return;
            OnAudioFrameReceived?.Invoke(new EncodedAudioFrame(AudioStream.NegotiatedFormat.ToAudioFormat(), new RTPPacket(buffer).Payload));
        }

        public void Close(string reason)
        {
            if (_closed) return;
            _closed = true;
            _channel.Close(reason);
        }
    }
}

namespace SIPSorcery.Net
{
    public enum RTPChannelSocketsEnum { RTP, Control }

    /// <summary>A media format as SDP names it: its payload type and audio format.</summary>
    public class SDPAudioVideoMediaFormat(AudioFormat format)
    {
        public int ID => format.FormatID;
        public AudioFormat ToAudioFormat() => format;
    }

    /// <summary>The audio stream's formats; with no SDP exchange they stay at PCMU and event type 101.</summary>
    public class AudioStream
    {
        public SDPAudioVideoMediaFormat NegotiatedFormat { get; set; } = new(new AudioFormat(AudioCodecsEnum.PCMU, 0));
        public int NegotiatedRtpEventPayloadID { get; set; } = 101;
    }

    /// <summary>Stand-in: opens no socket, so it sends nothing and receives nothing.</summary>
    public class RTPChannel(bool createControlSocket)
    {
        private bool _closed;

        public event Action<int, IPEndPoint, byte[]>? OnRTPDataReceived;
        public event Action<int, IPEndPoint, byte[]>? OnControlDataReceived;
        public event Action<string>? OnClosed;

        public void Start() { }

        public virtual SocketError Send(RTPChannelSocketsEnum socket, IPEndPoint destination, byte[] bytes) =>
            SocketError.NotConnected;

        public void Close(string reason)
        {
            if (_closed) return;
            _closed = true;
            OnClosed?.Invoke(reason);
        }
    }

    public class RTPPacket
    {
        /// <summary>The bytes after the fixed header, its CSRC list and any extension, less padding.</summary>
        public byte[] Payload { get; }

        public RTPPacket(byte[] packet)
        {
            int start = 12 + 4 * (packet[0] & 0x0F);
            if ((packet[0] & 0x10) != 0) start += 4 + 4 * (packet[start + 2] << 8 | packet[start + 3]);
            int end = (packet[0] & 0x20) != 0 ? packet.Length - packet[^1] : packet.Length;
            Payload = packet[start..end];
        }
    }
}
