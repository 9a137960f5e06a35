/*
 * Stand-in for the SIPSorcery library's user agents, which the package registry does not serve:
 * only the members EvroDor calls. No SIP peer can be reached through the stand-in transport, so
 * each agent reports the outcome it would have with none: a call placed fails, an answer is not
 * confirmed, a registration fails for a while, and nothing else arrives.
 */
using System.Net;
using SIPSorcery.Media;

namespace SIPSorcery.SIP.App;

public enum SIPCallDirection { Out }

public class SIPCallDescriptor
{
    public string Username { get; }
    public string Password { get; }
    public string Uri { get; }
    public string From { get; }
    public string To { get; }
    public SIPCallDirection CallDirection { get; }
    public string ContentType { get; }
    public IPAddress? MangleIPAddress { get; }
    public string CallId { get; set; } = Guid.NewGuid().ToString("N");

    public SIPCallDescriptor(string username, string password, string uri, string from, string to, string? routeSet,
        List<string>? customHeaders, string? authUsername, SIPCallDirection callDirection, string contentType,
        string? content, IPAddress? mangleIPAddress)
    {
        Username = username; Password = password; Uri = uri; From = from; To = to;
        CallDirection = callDirection; ContentType = contentType; MangleIPAddress = mangleIPAddress;
    }
}

/// <summary>An incoming INVITE held until it is answered or rejected.</summary>
public class SIPServerUserAgent(SIPTransport transport, SIPRequest request)
{
    public SIPRequest CallRequest { get; } = request;
    public bool IsCancelled { get; private set; }
    public bool IsUASAnswered { get; private set; }

    public void Reject(SIPResponseStatusCodesEnum status, string? reasonPhrase) =>
        _ = transport.SendResponseAsync(SIPResponse.GetResponse(CallRequest, status, reasonPhrase), false);
}

/// <summary>Stand-in: with no peer reachable no dialogue is ever set up.</summary>
public class SIPUserAgent(SIPTransport transport, IPEndPoint? outboundProxy)
{
    public event Action<SIPUserAgent, SIPResponse?>? ClientCallRinging;
    public event Action<SIPUserAgent, SIPResponse?>? ClientCallAnswered;
    public event Action<SIPServerUserAgent, SIPRequest?>? ServerCallCancelled;
    public event Action<SIPServerUserAgent>? ServerCallRingTimeout;
    public event Action<SIPDialogue?>? OnCallHungup;
    public event Action? RemotePutOnHold;
    public event Action? RemoteTookOffHold;
    public event Action<SIPUserAgent, string, SIPResponse?>? ClientCallFailed;

    public SIPDialogue? Dialogue { get; private set; }
    public bool IsCallActive => Dialogue is not null;

    public SIPServerUserAgent AcceptCall(SIPRequest request) => new(transport, request);

    /// <summary>No ACK can come back, so the answer is never confirmed.</summary>
    public Task<bool> Answer(SIPServerUserAgent invitation, VoIPMediaSession media) => Task.FromResult(false);

    /// <summary>No peer answers the INVITE: the call fails with no response.</summary>
    public Task<bool> InitiateCallAsync(SIPCallDescriptor descriptor, VoIPMediaSession media)
    {
        ClientCallFailed?.Invoke(this, "No SIP peer can be reached.", null);
        return Task.FromResult(false);
    }

    public Task SendDtmf(byte tone) => Task.CompletedTask;
    public void PutOnHold() { }
    public void TakeOffHold() { }
    public void Cancel() { }
    public void Hangup() => Dialogue = null;
    public void Close() => Dialogue = null;
}

/// <summary>Stand-in: with no registrar reachable every attempt ends in a temporary failure.</summary>
public class SIPRegistrationUserAgent(SIPTransport transport, string username, string password, string server,
    int expiry, int maxRegistrationAttemptTimeout, int registerFailureRetryInterval, int maxRegisterAttempts,
    bool exitOnUnequivocalFailure)
{
    public event Action<SIPURI, SIPResponse?>? RegistrationSuccessful;
    public event Action<SIPURI, SIPResponse?, string>? RegistrationFailed;
    public event Action<SIPURI, SIPResponse?>? RegistrationRemoved;
    public event Action<SIPURI, SIPResponse?, string>? RegistrationTemporaryFailure;

    public void Start() =>
        RegistrationTemporaryFailure?.Invoke(SIPURI.ParseSIPURIRelaxed(server)!, null, "No registrar can be reached.");

    public void Stop(bool removeBinding) { }
}
