/*
 * Stand-in for the SIPSorcery library's SIP messages and transport, which the package registry
 * does not serve: only the members EvroDor calls. URIs, parameters, escaping, Replaces values,
 * headers, requests, responses and in-dialog requests do their real small job. The transport, its
 * channels and transactions open no sockets and send nothing, so no request ever arrives.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SIPSorcery.SIP;

public enum SIPSchemesEnum { sip, sips }
public enum SIPMethodsEnum { INVITE, OPTIONS, NOTIFY, REFER }
public enum SIPResponseStatusCodesEnum { Ok = 200, CallLegTransactionDoesNotExist = 481, BusyHere = 486 }

/// <summary>Ordered name[=value] pairs split by one delimiter, as in URI parameters and headers.</summary>
public class SIPParameters
{
    private readonly List<KeyValuePair<string, string?>> _items = [];
    private readonly char _delimiter;

    public SIPParameters(string? text, char delimiter)
    {
        _delimiter = delimiter;
        foreach (string part in (text ?? "").Split(delimiter, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int equals = part.IndexOf('=');
            _items.Add(equals < 0 ? new(part, null) : new(part[..equals], part[(equals + 1)..]));
        }
    }

    public int Count => _items.Count;

    public void Set(string name, string? value)
    {
        int index = _items.FindIndex(p => p.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (index >= 0) _items[index] = new(name, value);
        else _items.Add(new(name, value));
    }

    public override string ToString() =>
        string.Join(_delimiter, _items.Select(p => p.Value is null ? p.Key : p.Key + "=" + p.Value));
}

public class SIPURI
{
    public SIPSchemesEnum Scheme { get; set; } = SIPSchemesEnum.sip;
    public string? User { get; set; }
    public string Host { get; set; } = "";
    public SIPParameters Parameters { get; set; } = new(null, ';');
    public SIPParameters Headers { get; set; } = new(null, '&');

    /// <summary>Reads "sip:user@host:port;params?headers", with or without angle brackets or scheme.</summary>
    public static SIPURI? ParseSIPURIRelaxed(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        string text = value.Trim().TrimStart('<').TrimEnd('>');
        SIPURI uri = new();
        int colon = text.IndexOf(':');
        if (colon > 0 && Enum.TryParse(text[..colon], true, out SIPSchemesEnum scheme))
        {
            uri.Scheme = scheme;
            text = text[(colon + 1)..];
        }
        int question = text.IndexOf('?');
        if (question >= 0) { uri.Headers = new(text[(question + 1)..], '&'); text = text[..question]; }
        int semicolon = text.IndexOf(';');
        if (semicolon >= 0) { uri.Parameters = new(text[(semicolon + 1)..], ';'); text = text[..semicolon]; }
        int at = text.LastIndexOf('@');
        if (at >= 0) { uri.User = text[..at]; text = text[(at + 1)..]; }
        uri.Host = text;
        return uri;
    }

    public SIPURI CopyOf() => ParseSIPURIRelaxed(ToString())!;

    public override string ToString() =>
        $"{Scheme}:{(User is null ? "" : User + "@")}{Host}" +
        (Parameters.Count > 0 ? ";" + Parameters : "") + (Headers.Count > 0 ? "?" + Headers : "");
}

public static class SIPEscape
{
    private const string Unreserved = "-_.!~*'()[]/:+$";

    /// <summary>Percent-escapes every byte that may not stand as it is in a URI parameter or header.</summary>
    public static string SIPURIParameterEscape(string value)
    {
        StringBuilder escaped = new();
        foreach (byte b in Encoding.UTF8.GetBytes(value))
        {
            if (char.IsAsciiLetterOrDigit((char)b) || Unreserved.Contains((char)b)) escaped.Append((char)b);
            else escaped.Append('%').Append(b.ToString("X2"));
        }
        return escaped.ToString();
    }
}

/// <summary>A Replaces value: "callid;to-tag=x;from-tag=y", escaped or not.</summary>
public class SIPReplacesParameter
{
    public string CallID { get; private init; } = "";
    public string ToTag { get; private init; } = "";
    public string FromTag { get; private init; } = "";

    public static SIPReplacesParameter? Parse(string? value)
    {
        string[] parts = Uri.UnescapeDataString(value ?? "").Split(';', StringSplitOptions.TrimEntries);
        string? Tag(string name) => parts.Skip(1).FirstOrDefault(p => p.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))?[(name.Length + 1)..];
        string? toTag = Tag("to-tag"), fromTag = Tag("from-tag");
        return parts[0].Length == 0 || toTag is null || fromTag is null ? null
            : new SIPReplacesParameter { CallID = parts[0], ToTag = toTag, FromTag = fromTag };
    }
}

public class SIPUserField(string? name, SIPURI uri, string? paramsAndHeaders)
{
    public string? Name { get; } = name;
    public SIPURI URI { get; } = uri;
    public string? ParamsAndHeaders { get; } = paramsAndHeaders;

    public override string ToString() =>
        (Name is null ? "" : $"\"{Name}\" ") + $"<{URI}>" + (ParamsAndHeaders is null ? "" : ";" + ParamsAndHeaders);
}

public class SIPFromHeader(string? fromName, SIPURI fromURI, string? fromTag)
{
    public string? FromName { get; } = fromName;
    public SIPURI FromURI { get; } = fromURI;
    public string? FromTag { get; set; } = fromTag;
    public SIPFromHeader Copy() => new(FromName, FromURI.CopyOf(), FromTag);
}

public class SIPToHeader(string? toName, SIPURI toURI, string? toTag)
{
    public string? ToName { get; } = toName;
    public SIPURI ToURI { get; } = toURI;
    public string? ToTag { get; set; } = toTag;
    public SIPToHeader Copy() => new(ToName, ToURI.CopyOf(), ToTag);
}

public class SIPContactHeader(SIPURI contactURI)
{
    public SIPURI ContactURI { get; } = contactURI;

    /// <summary>A placeholder contact whose address the transport fills in when it sends.</summary>
    public static SIPContactHeader GetDefaultSIPContactHeader(SIPSchemesEnum scheme) =>
        new(new SIPURI { Scheme = scheme, Host = "0.0.0.0:0" });

    public override string ToString() => $"<{ContactURI}>";
}

/// <summary>One WWW-Authenticate or Proxy-Authenticate challenge, as received.</summary>
public class SIPAuthenticationHeader(string value)
{
    public string Value { get; } = value;
}

public class SIPHeader(SIPFromHeader from, SIPToHeader to, int cseq, string callId)
{
    public SIPFromHeader From { get; set; } = from;
    public SIPToHeader To { get; set; } = to;
    public int CSeq { get; set; } = cseq;
    public string CallId { get; set; } = callId;
    public string? Replaces { get; set; }
    public string? Event { get; set; }
    public string? ContentType { get; set; }
    public string? ReferTo { get; set; }
    public string? ReferredBy { get; set; }
    public List<SIPContactHeader> Contact { get; set; } = [];
    public List<SIPAuthenticationHeader> AuthenticationHeaders { get; set; } = [];

    public SIPHeader Copy()
    {
        SIPHeader copy = (SIPHeader)MemberwiseClone();
        copy.From = From.Copy();
        copy.To = To.Copy();
        copy.Contact = [.. Contact];
        copy.AuthenticationHeaders = [.. AuthenticationHeaders];
        return copy;
    }
}

public class SIPRequest(SIPMethodsEnum method, SIPURI uri, SIPHeader header)
{
    public SIPMethodsEnum Method { get; } = method;
    public SIPURI URI { get; set; } = uri;
    public SIPHeader Header { get; set; } = header;
    public string? Body { get; set; }

    public SIPRequest Copy() => new(Method, URI.CopyOf(), Header.Copy()) { Body = Body };

    /// <summary>The request to send again after a challenge: a copy with the next CSeq.</summary>
    public SIPRequest DuplicateAndAuthenticate(List<SIPAuthenticationHeader> challenges, string username, string password)
    {
        // The challenges, username and password are ignored, so the copy carries no Authorization
        // or Proxy-Authorization header, unlike SIPSorcery, which answers the digest challenge in
        // the request it returns.
        SIPRequest copy = Copy();
        copy.Header.CSeq++;
        return copy;
    }
}

public class SIPResponse(int statusCode, string reasonPhrase, SIPHeader header)
{
    public int StatusCode { get; } = statusCode;
    public string ReasonPhrase { get; } = reasonPhrase;
    public SIPHeader Header { get; } = header;

    /// <summary>The response to a request: its dialogue headers with the given status.</summary>
    public static SIPResponse GetResponse(SIPRequest request, SIPResponseStatusCodesEnum status, string? reasonPhrase) =>
        new((int)status, reasonPhrase ?? status.ToString(), request.Header.Copy());
}

/// <summary>The state of an established call, from which in-dialog requests are built.</summary>
public class SIPDialogue(string callId, string localTag, string remoteTag, SIPUserField localUserField,
    SIPUserField remoteUserField, SIPURI remoteTarget, int cseq)
{
    public string CallId { get; } = callId;
    public string LocalTag { get; } = localTag;
    public string RemoteTag { get; } = remoteTag;
    public SIPUserField LocalUserField { get; } = localUserField;
    public SIPUserField RemoteUserField { get; } = remoteUserField;
    public SIPURI RemoteTarget { get; } = remoteTarget;
    public int CSeq { get; set; } = cseq;

    public SIPRequest GetInDialogRequest(SIPMethodsEnum method) => new(method, RemoteTarget.CopyOf(), new SIPHeader(
        new SIPFromHeader(LocalUserField.Name, LocalUserField.URI.CopyOf(), LocalTag),
        new SIPToHeader(RemoteUserField.Name, RemoteUserField.URI.CopyOf(), RemoteTag), ++CSeq, CallId));
}

public abstract class SIPChannel(IPEndPoint listeningEndPoint)
{
    public IPEndPoint ListeningEndPoint { get; } = listeningEndPoint;
}

/// <summary>Stand-in: binds no socket.</summary>
public class SIPUDPChannel(IPEndPoint endPoint) : SIPChannel(endPoint);

/// <summary>Stand-in: binds no socket.</summary>
public class SIPTCPChannel(IPEndPoint endPoint) : SIPChannel(endPoint);

/// <summary>Stand-in: holds its channels but has no socket, so it receives and sends nothing.</summary>
public class SIPTransport
{
    private readonly List<SIPChannel> _channels = [];

    public event Func<IPEndPoint, IPEndPoint, SIPRequest, Task>? SIPTransportRequestReceived;

    public void AddSIPChannel(SIPChannel channel) => _channels.Add(channel);

    /// <summary>
    /// Nothing is sent: the result is Shutdown when no channel is held, for example after Shutdown,
    /// and NotConnected otherwise, whereas SIPSorcery sends the response over one of its channels.
    /// </summary>
    public Task<SocketError> SendResponseAsync(SIPResponse response, bool waitForDns) =>
        Task.FromResult(_channels.Count == 0 ? SocketError.Shutdown : SocketError.NotConnected);

    public void Shutdown() => _channels.Clear();
}

/// <summary>Stand-in: sends nothing, so no final response ever arrives and the caller's wait runs out.</summary>
public class SIPNonInviteTransaction
{
    public event Func<IPEndPoint, IPEndPoint, SIPNonInviteTransaction, SIPResponse, Task<SocketError>>? NonInviteTransactionFinalResponseReceived;

    /// <summary>
    /// The transport, request and outbound proxy are dropped, and the final-response event is never
    /// raised, unlike SIPSorcery's transaction, which sends the request and raises the event when
    /// the final response arrives.
    /// </summary>
    public SIPNonInviteTransaction(SIPTransport transport, SIPRequest request, IPEndPoint? outboundProxy) { }

    public void SendRequest() { }
}
