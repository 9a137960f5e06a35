/*
 * Extends the SIPSorcery media session with an RTP channel that intercepts outgoing RTP packets.
 * Packets go through OutgoingAudio, which can silence the stream. After a successful send of audio
 * in the negotiated format, the payload is handed to AudioSent so sent audio can be recorded.
 */
using System;
using System.Net;
using System.Net.Sockets;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace EvroDor.Services
{
    internal sealed class CallMediaSession : VoIPMediaSession
    {
        public OutgoingAudio AudioOutput { get; } = new();

        private sealed class AudioChannel : RTPChannel
        {
            private readonly CallMediaSession Session;

            public AudioChannel(CallMediaSession session) : base(true)
            {
                Session = session;
            }

            public override SocketError Send(RTPChannelSocketsEnum socket, IPEndPoint destination, byte[] bytes)
            {
                if (socket != RTPChannelSocketsEnum.RTP) return base.Send(socket, destination, bytes);
                // The low seven bits of the second RTP header byte hold the payload type; the top
                // bit is the marker.
                int payloadType = bytes[1] & 127;
                var stream = Session.AudioStream;
                // Telephone-event packets whose type differs from the audio format bypass
                // silencing and the AudioSent hook, so these events still go out while audio is
                // silenced.
                if (stream.NegotiatedRtpEventPayloadID != 0 && payloadType == stream.NegotiatedRtpEventPayloadID)
                    if (stream.NegotiatedFormat.ID != payloadType) return base.Send(socket, destination, bytes);
                return Session.AudioOutput.Send(
                    () => base.Send(socket, destination, bytes),
                    () =>
                    {
                        var format = stream.NegotiatedFormat;
                        if (format.ID == payloadType)
                            Session.AudioSent?.Invoke(format.ToAudioFormat(), new RTPPacket(bytes).Payload);
                    });
            }
        }

        public CallMediaSession(MediaEndPoints endpoints) : base(endpoints) { }
        public Action<AudioFormat, byte[]> AudioSent { get; set; }

        protected override RTPChannel CreateRtpChannel()
        {
            var channel = new AudioChannel(this);
            // Wires the base session's receive and close handlers to the replacement channel and
            // starts it before handing it back.
            channel.OnRTPDataReceived += OnReceive;
            channel.OnControlDataReceived += OnReceive;
            channel.OnClosed += Close;
            channel.Start();
            return channel;
        }
    }

    internal sealed class OutgoingAudio
    {
        private readonly object _gate = new();
        private bool _silenced;

        public void Silence(bool value)
        {
            lock (_gate) _silenced = value;
        }

        public SocketError Send(Func<SocketError> transmit, Action record)
        {
            // Holding the lock through the send and the record step stops a Silence call from
            // landing between the check and the send.
            lock (_gate)
            {
                // Silenced packets are dropped but reported as sent, so the RTP layer sees no
                // error.
                if (_silenced) return SocketError.Success;
                var result = transmit();
                if (result == SocketError.Success) record();
                return result;
            }
        }
    }
}
