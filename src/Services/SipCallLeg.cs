/*
 * Wraps one SIPSorcery user agent as a call leg and adds Windows audio, optional recording and a
 * silence watchdog. Ring holds an incoming call as a server-side invitation, which is then
 * answered with a media session built from the saved audio devices. OnConnected starts recording
 * and the watchdog, and Finish tears down the recorder, media, agent and audio endpoint.
 */
using System.Threading;
using System.Threading.Tasks;
using EvroDor.Models;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Windows;

namespace EvroDor.Services;

internal sealed class SipCallLeg : CallLeg
{
    public SIPUserAgent Agent { get; }
    public SIPServerUserAgent? Invitation { get; private set; }
    public void Ring(SIPRequest request) => Invitation = Agent.AcceptCall(request);
    /// <summary>
    /// Completed with true on connect and false in Finish, so anyone waiting learns whether the
    /// call got through.
    /// </summary>
    public TaskCompletionSource<bool> Answered { get; } = new();
    public int ReferCount { get; set; }
    public event Action? AudioExpired;
    private readonly SipSettings account;
    private readonly SettingsService settings;
    private readonly LogService log;
    private readonly Action<Action> onCallThread;
    private CallRecordingService? _recorder;
    private WindowsAudioEndPoint? _endpoint;
    private CallMediaSession? _media;
    private System.Threading.Timer? _watchdog;
    /// <summary>
    /// Tick count of the latest received audio; it uses Interlocked because the watchdog timer
    /// reads it from another thread.
    /// </summary>
    private long _lastAudio;

    public void TouchAudio() => Interlocked.Exchange(ref _lastAudio, Environment.TickCount64);

    public CallMediaSession OpenMedia()
    {
        var audio = settings.GetSettings().Audio;
        _endpoint = new WindowsAudioEndPoint(new AudioEncoder(), audio.OutputDeviceIndex, audio.InputDeviceIndex, false, false);
        // Only the recorder's supported formats are offered, so any negotiated codec is one the
        // recorder accepts.
        _endpoint.RestrictFormats(CallRecordingService.Supported);
        _media = new(new MediaEndPoints { AudioSource = _endpoint, AudioSink = _endpoint }) { AcceptRtpFromAny = true };
        // Received frames reset the silence clock and go to the recorder as remote audio; sent
        // audio is hooked up in StartRecording.
        _media.OnAudioFrameReceived += frame => { TouchAudio(); _recorder?.Audio(false, frame.AudioFormat, frame.EncodedAudio); };
        return _media;
    }

    public override async Task<AnswerResult> AnswerInviteAsync()
    {
        // A null or cancelled invitation counts as cancelled, and the check runs again after the
        // await because the caller can cancel while the answer is in progress.
        if (Invitation?.IsCancelled != false) return AnswerResult.Cancelled;
        var accepted = await Agent.Answer(Invitation, OpenMedia());
        if (Invitation.IsCancelled) return AnswerResult.Cancelled;
        return accepted && Agent.IsCallActive ? AnswerResult.Answered : AnswerResult.Failed;
    }

    public SipCallLeg(string id, string number, string name, bool inbound, SIPTransport transport, SipSettings account,
        SettingsService settings, LogService log, Action<Action> onCallThread)
        : base(id, number, name, inbound, account.AccountId, account.AccountLabel)
    {
        Agent = new SIPUserAgent(transport, null); this.account = account; this.settings = settings; this.log = log; this.onCallThread = onCallThread;
    }
    public override void OnConnected()
    {
        Answered.TrySetResult(true);
        try { StartRecording(); } catch (Exception ex) { log.Error("Start recording", ex); }
        WatchAudio();
    }

    private void StartRecording()
    {
        var settings = this.settings.GetSettings();
        if (!settings.Recording.Enabled) return;
        _recorder = new(settings.Recording, log);
        var local = account.Username;
        // The arguments swap with direction: an inbound call passes the account username first and
        // the remote number second, and an outbound call the reverse.
        _recorder.Start(Inbound ? local : Number, Inbound ? Number : local);
        _media!.AudioSent = (format, bytes) => _recorder.Audio(true, format, bytes);
    }

    private void WatchAudio()
    {
        TouchAudio();
        _watchdog = new(_ => { try
        {
            // Every 10 seconds, on the call thread, a connected call held by neither side is
            // reported silent after more than 30 seconds without received audio; for example, last
            // audio at 100000 ms and a check at 131000 ms gives 31000, which is over 30000.
            onCallThread(() => { if (State == LegState.Connected && !Held && !RemoteHeld && Environment.TickCount64 - Interlocked.Read(ref _lastAudio) > 30_000) AudioExpired?.Invoke(); });
        } catch (Exception ex) { log.Error("Audio timer", ex); } }, null, 10_000, 10_000);
    }

    public override void Hold(bool value)
    {
        var media = _media!;
        if (value)
        {
            // Output is silenced before the hold request; if pausing or holding fails, the
            // endpoint resumes and silence returns to the mute setting before the error is
            // rethrown.
            media.AudioOutput.Silence(true);
            try { _endpoint!.Pause(); Agent.PutOnHold(); }
            catch { try { _endpoint!.Resume(); } finally { media.AudioOutput.Silence(Muted); } throw; }
        }
        else
        {
            // Resume and mute restoration run even if TakeOffHold throws, and the silence clock
            // restarts so the watchdog does not count time spent on hold.
            try { Agent.TakeOffHold(); }
            finally { try { _endpoint!.Resume(); } finally { media.AudioOutput.Silence(Muted); TouchAudio(); } }
        }
    }
    /// <summary>
    /// A held leg stays silent even when it is unmuted.
    /// </summary>
    public override void SetMute(bool value) => _media!.AudioOutput.Silence(value || Held);

    public override void CancelInvite() => Agent.Cancel();
    public override void Hangup() => Agent.Hangup();
    public override void Reject()
    {
        // An established call is hung up, and a ringing invitation that is neither cancelled nor
        // answered gets 486 Busy Here.
        if (Agent.IsCallActive) Agent.Hangup();
        else if (Invitation is { IsCancelled: false, IsUASAnswered: false }) Invitation.Reject(SIPResponseStatusCodesEnum.BusyHere, null);
    }
    public override void Finish()
    {
        // TrySetResult has no effect if OnConnected already completed Answered; the agent and
        // endpoint are closed even when closing the media throws.
        Answered.TrySetResult(false); _watchdog?.Dispose();
        try { _recorder?.Finish(); } catch (Exception ex) { log.Error("Finish recording", ex); }
        try { _media?.Close("Call ended"); } finally { Agent.Close(); _endpoint?.Close(); }
    }
}
