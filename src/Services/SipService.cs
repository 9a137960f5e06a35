/*
 * Runs one SIP account: it opens a UDP or TCP transport for that account, keeps a registration
 * alive with retries, and handles incoming INVITE, OPTIONS and NOTIFY requests. Call legs live in
 * a CallController that can also hold other accounts' legs, so most checks here filter on
 * AccountId. SIPSorcery events, timers and system events are mostly passed through Post onto the
 * dispatcher captured at construction, so shared state changes on that thread. A network change or
 * a resume from sleep restarts registration; if the account has calls, closing the transport is
 * deferred until Calls.Changed finds the account idle. Transfers send an in-dialog REFER, carrying
 * a number for a blind transfer or a URI with Replaces for a consultation transfer.
 */
using System.Net;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using EvroDor.Models;

namespace EvroDor.Services;

/// <summary>Owns one configured SIP account and its independent transport/registrar.</summary>
public sealed class SipService : IDisposable
{
	private readonly SettingsService _settings;
	private readonly Action<CallRecord> _saveHistory;
	private readonly LogService _log;
	private SIPTransport? _transport;
	private IPAddress? _publicAddress;
	private bool _disposed;
	/// <summary>
	/// Set when a network recovery happens while this account has calls. RebindWhenIdle acts on it
	/// once the calls are gone.
	/// </summary>
	private bool _reconfigure;
	private readonly CallController Calls;
	private SIPRegistrationUserAgent? _registrar;
	private System.Threading.Timer? _retry;

	internal SipSettings Account { get; }
	public string AccountId => Account.AccountId;
	public string AccountLabel => Account.AccountLabel;
	/// <summary>
	/// True only when one of the controller's two slots holds a leg of this account.
	/// </summary>
	internal bool HasCalls => Calls.Active?.AccountId == AccountId || Calls.Other?.AccountId == AccountId;
	public bool IsDoNotDisturb { get; set; }
	internal bool Retiring { get; set; }
	public event Action<string>? Notice;
	/// <summary>
	/// Captured from the thread that constructs the service, so Post always targets that thread.
	/// </summary>
	private readonly System.Windows.Threading.Dispatcher _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
	private readonly RegistrationState _registration = new();

	internal SipService(SipSettings account, CallController calls, SettingsService settings,
		Action<CallRecord> saveHistory, LogService log)
	{
		Account = account;
		Calls = calls;
		_settings = settings;
		_saveHistory = saveHistory;
		_log = log;
		// Both handlers are removed in Dispose, and the network events are removed there as well.
		Calls.Ended += OnLegEnded;
		Calls.Changed += RebindWhenIdle;
		SubscribeNetworkEvents();
	}

	private void OnLegEnded(CallLeg leg, string disposition)
	{
		if (leg.AccountId == AccountId) SaveHistory(leg, disposition);
	}

	/// <summary>
	/// Drops the action once dispatcher shutdown has begun, or if the service is disposed before it
	/// runs. Exceptions are logged instead of escaping the dispatcher.
	/// </summary>
	private void Post(Action action)
	{
		if (_dispatcher.HasShutdownStarted) return;
		_dispatcher.BeginInvoke(() => { if (!_disposed) try { action(); } catch (Exception ex) { _log.Error("Phone callback", ex); } });
	}

	/// <summary>
	/// Any value other than TCP, in any case, maps to "udp", including an empty string.
	/// </summary>
	private static string Protocol(SipSettings sip) => sip.Transport.Equals("TCP", StringComparison.OrdinalIgnoreCase) ? "tcp" : "udp";

	private void OpenTransport()
	{
		// Does nothing if a transport is already open. A new one binds to any local address with
		// port 0, so the OS picks the port.
		if (_transport != null) return;
		SIPTransport transport = new();
		try
		{
			IPEndPoint endpoint = new(IPAddress.Any, 0);
			if (Protocol(Account) == "tcp") transport.AddSIPChannel(new SIPTCPChannel(endpoint));
			else transport.AddSIPChannel(new SIPUDPChannel(endpoint));
			// The lambda captures this transport instance. Later ReferenceEquals checks use it to
			// ignore requests from a transport that has since been replaced.
			transport.SIPTransportRequestReceived += (_, _, request) => Receive(transport, request);
			_transport = transport;
		}
		catch
		{
			// Shuts down a half-built transport before rethrowing to the caller's catch.
			transport.Shutdown();
			throw;
		}
	}

	private async Task Receive(SIPTransport transport, SIPRequest request)
	{
		try
		{
			// OPTIONS probes get a plain 200 OK without creating a leg.
			if (request.Method == SIPMethodsEnum.OPTIONS)
			{
				await transport.SendResponseAsync(SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null), false);
			}
			else if (request.Method == SIPMethodsEnum.INVITE && string.IsNullOrEmpty(request.Header.To.ToTag))
			{
				// An INVITE with no To tag starts a new dialogue. Its Replaces value is kept aside
				// so IncomingAsync can check it against the active dialogue.
				string? replaces = request.Header.Replaces;
				if (!string.IsNullOrWhiteSpace(replaces))
				{
					SIPRequest copy = request.Copy();
					copy.Header.Replaces = null;
					request = copy;
				}
				SIPFromHeader caller = request.Header.From;
				SipCallLeg leg = NewLeg(transport, request.Header.CallId,
					caller.FromURI.User ?? "", caller.FromName ?? "", true);
				try { leg.Ring(request); }
				catch { leg.Finish(); throw; }
				// InvokeAsync is used instead of Post so that this method awaits IncomingAsync on
				// the dispatcher and its exceptions reach the catch below.
				await _dispatcher.InvokeAsync(() => IncomingAsync(transport, leg, replaces)).Task.Unwrap();
			}
			else if (request.Method == SIPMethodsEnum.NOTIFY)
			{
				// NOTIFYs that arrive on an old transport are dropped when handled.
				Post(() => { if (ReferenceEquals(transport, _transport)) TransferNotification(request); });
			}
		}
		catch (Exception ex) { _log.Error("Handle incoming SIP request", ex); }
	}

	private async Task IncomingAsync(SIPTransport transport, SipCallLeg leg, string? replaces)
	{
		// The caller may cancel between receipt and dispatch. That case is logged as missed
		// without ever reaching the controller.
		if (leg.Invitation.IsCancelled)
		{
			SaveHistory(leg, "missed");
			leg.Finish();
			return;
		}
		SipCallLeg? original = Calls.Active as SipCallLeg;
		// A Replaces INVITE is honoured only when it names the active leg's dialogue on this
		// account. Anything else gets a 481 response.
		if (!string.IsNullOrWhiteSpace(replaces) &&
			(original?.AccountId != AccountId || !ReplacesActive(original!, replaces)))
		{
			try { leg.Invitation.Reject(SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist, null); }
			finally { leg.Finish(); }
			return;
		}
		// Rejected when the service is disposed, the transport is stale, the account is retiring,
		// do-not-disturb is on, or Calls.Add refuses the leg. History is written only while this
		// service and transport are still current.
		if (_disposed || !ReferenceEquals(transport, _transport) || Retiring || IsDoNotDisturb || !Calls.Add(leg))
		{
			try
			{
				leg.Reject();
				if (!_disposed && ReferenceEquals(transport, _transport)) SaveHistory(leg, "rejected");
			}
			finally { leg.Finish(); }
			return;
		}
		// A valid Replaces INVITE is answered at once. If the replaced leg has moved to the Other
		// slot afterwards, it is ended.
		if (!string.IsNullOrWhiteSpace(replaces) && await AnswerAsync(leg) && ReferenceEquals(Calls.Other, original))
			Calls.End(original, "answered", true);
	}

	private static bool ReplacesActive(SipCallLeg leg, string header)
	{
		SIPReplacesParameter? replaces = SIPReplacesParameter.Parse(header);
		SIPDialogue? dialogue = leg?.Agent.Dialogue;
		// In the sender's view our side is To, so the Replaces to-tag must equal our local tag and
		// its from-tag must equal the remote tag.
		return replaces is not null && dialogue is not null && dialogue.CallId == replaces.CallID &&
			dialogue.LocalTag == replaces.ToTag && dialogue.RemoteTag == replaces.FromTag;
	}

	private SipCallLeg NewLeg(SIPTransport transport, string id, string number, string name, bool inbound)
	{
		_log.Debug(inbound ? "Incoming call" : "Outgoing call");

		SipCallLeg leg = new(id, number, name, inbound, transport, Account, _settings, _log, Post);
		SIPUserAgent ua = leg.Agent;
		// User-agent events arrive on SIPSorcery threads. Each is posted to the dispatcher before
		// it touches the controller.
		ua.ClientCallRinging += (_, _) => Post(() => Calls.Ringing(leg));
		ua.ClientCallAnswered += (_, _) => Post(() => Connected(leg));
		ua.ClientCallFailed += (_, _, response) => Post(() =>
		{
			// Ignores failures for a leg the controller has already dropped.
			if (!Calls.Owns(leg)) return;
			_log.Debug($"Call failed (SIP {response?.StatusCode})");
			Calls.Failed(leg, response?.StatusCode);
			// 486 means busy and 487 means the request was cancelled. Any other code or a null
			// response gets the generic message.
			Notice?.Invoke(response?.StatusCode == 486 ? "The number is busy."
				: response?.StatusCode == 487 ? "Call cancelled."
				: "The call could not be connected.");
		});
		ua.ServerCallCancelled += (_, _) => Post(() => Calls.End(leg, "missed", false));
		ua.ServerCallRingTimeout += _ => Post(() => Calls.End(leg, "missed", true));
		// A hangup before connection counts as missed when inbound and cancelled when outbound.
		// Otherwise it counts as answered.
		ua.OnCallHungup += _ => Post(() => Calls.End(leg, leg.ConnectedAt is null
			? (leg.Inbound ? "missed" : "cancelled") : "answered", false));
		ua.RemotePutOnHold += () => Post(() => Calls.RemoteHold(leg, true));
		ua.RemoteTookOffHold += () => Post(() =>
		{
			leg.TouchAudio();
			Calls.RemoteHold(leg, false);
		});
		leg.AudioExpired += () =>
		{
			if (!Calls.Owns(leg)) return;
			Calls.End(leg, "answered", true);
			Notice?.Invoke("The call ended because audio stopped arriving.");
		};
		return leg;
	}

	private bool Connected(SipCallLeg leg)
	{
		if (Calls.Connected(leg)) return true;
		// If the controller refuses the connection and the leg has already ended while the SIP
		// call is still up, hang up so the far end is not left connected.
		if (leg.State == LegState.Ended && leg.Agent.IsCallActive) leg.Agent.Hangup();
		return false;
	}

	// --- Outbound ---
	public Task<bool> MakeCallAsync(string number) => Dial(number, false);
	public Task<bool> StartAttendedTransferAsync(string number) => Dial(number, true);

	private async Task<bool> Dial(string number, bool consult)
	{
		// A direct call needs no active leg. A consultation call needs room for a second leg and
		// an active leg on this account.
		if (_transport is null || Retiring || (consult
			? !Calls.CanAddSecond || Calls.Active?.AccountId != AccountId
			: Calls.Active is not null)) return false;

		// Consultation targets are normalised by TransferNumber, while direct numbers are only
		// trimmed. An empty result fails before any leg is created.
		string target = consult ? TransferNumber(number) : number.Trim();
		if (target.Length == 0) return false;

		// The leg id is a GUID in "N" format (32 hex digits), and CreateCallDescriptor uses it as
		// the SIP Call-ID.
		SipCallLeg leg = NewLeg(_transport, Guid.NewGuid().ToString("N"), number, "", false);

		try
		{
			Calls.Add(leg, consult);
			SIPCallDescriptor descriptor = CreateCallDescriptor(Account, target, leg.Id, _publicAddress);
			// One-shot 60-second timer: an infinite period turns off repeats. It posts to the
			// dispatcher, and the notice appears only if Calls.DialExpired reports that the dial
			// timed out.
			leg.DialTimeout = new(_ => { try { Post(() => { if (Calls.DialExpired(leg)) Notice?.Invoke("No answer after 60 seconds."); }); } catch (Exception ex) { _log.Error("Dial timer", ex); } }, null, 60000, Timeout.Infinite);
			await leg.Agent.InitiateCallAsync(descriptor, leg.OpenMedia());
			// The outcome comes from the leg's Answered task, which completes after the INVITE has
			// been sent.
			return await leg.Answered.Task;
		}
		catch (Exception ex)
		{
			_log.Error("Place call", ex);
			// A leg the controller still owns is ended as failed. Otherwise only the user agent is
			// closed.
			if (Calls.Owns(leg)) { Calls.End(leg, "failed"); Notice?.Invoke("The call could not be connected."); }
			else leg.Agent.Close();
			return false;
		}
	}

	internal async Task<bool> AnswerAsync(CallLeg leg)
	{
		if (leg.AccountId != AccountId) return false;
		try
		{
			// BeginAnswer gates the answer, so a leg the controller will not answer returns false
			// without sending anything.
			if (!Calls.BeginAnswer(leg)) return false;
			AnswerResult result = await leg.AnswerInviteAsync();
			if (result == AnswerResult.Answered)
			{
				if (Calls.Connected(leg)) return true;
				// The INVITE was answered but the controller refused the leg, so the live SIP call
				// is hung up before the leg ends as failed.
				if (leg is SipCallLeg sip && sip.Agent?.IsCallActive == true) leg.Hangup();
			}
			Calls.End(leg, result == AnswerResult.Cancelled ? "missed" : "failed");
		}
		catch (Exception ex)
		{
			_log.Error("Answer", ex);
			Calls.End(leg, leg is SipCallLeg sip && sip.Invitation?.IsCancelled == true ? "missed" : "failed");
		}
		return false;
	}

	internal void Reject(CallLeg leg)
	{
		// Only an incoming leg of this account can be rejected. A connected leg must be hung up
		// instead.
		if (leg is { State: LegState.Incoming } && leg.AccountId == AccountId) Calls.End(leg, "rejected", true);
	}

	public void Hangup()
	{
		// Acts only on the Active slot, never on Other.
		if (Calls.Active is { } leg && leg.AccountId == AccountId) Calls.End(leg, leg.ConnectedAt is null ? "cancelled" : "answered", true);
	}

	public Task SendDtmfAsync(byte tone)
	{
		CallLeg? leg = Calls.Active;
		// Tones go only to the active, connected leg of this account. Otherwise the call does
		// nothing and returns a completed task.
		return leg is SipCallLeg sip && leg.State == LegState.Connected && leg.AccountId == AccountId
			? sip.Agent.SendDtmf(tone)
			: Task.CompletedTask;
	}

	private static SIPURI Destination(SipSettings sip, string user) =>
		SIPURI.ParseSIPURIRelaxed($"sip:{user}@{sip.Server}:{sip.Port};transport={Protocol(sip)}");

	/// <summary>
	/// The destination and To use the same URI, and From carries the display name with no port.
	/// CallId is set to the leg id.
	/// </summary>
	internal static SIPCallDescriptor CreateCallDescriptor(SipSettings sip, string number, string callId,
		IPAddress? publicAddress) => new(sip.Username, sip.Password, Destination(sip, number).ToString(),
		$"\"{sip.DisplayName}\" <sip:{sip.Username}@{sip.Server}>",
		Destination(sip, number).ToString(), null, null, null, SIPCallDirection.Out, "application/sdp", null, publicAddress) { CallId = callId };

	private static string TransferNumber(string number)
	{
		// Keeps only digits and '+'. Example: "(555) 123-4567" becomes "5551234567", which has 10
		// digits and so becomes "+15551234567". "1 555 123 4567" has 11 digits with a leading 1
		// and also becomes "+15551234567". Other lengths pass through as bare digits, and input
		// with no digits yields "", which callers reject.
		string digits = System.Text.RegularExpressions.Regex.Replace(number, @"[^0-9+]", "");
		if (digits.StartsWith('+')) return digits;
		if (digits.Length == 10) return "+1" + digits;
		return digits.Length == 11 && digits.StartsWith('1') ? '+' + digits : digits;
	}

	private void SaveHistory(CallLeg leg, string disposition)
	{
		// Duration runs from connection to now, cut to whole seconds, and is 0 if the call never
		// connected. StartTime falls back to the leg's Created time.
		int duration = leg.ConnectedAt is null ? 0 : (int)(DateTime.UtcNow - leg.ConnectedAt.Value).TotalSeconds;
		_saveHistory(new CallRecord
		{
			CallId = leg.Id,
			Direction = leg.Inbound ? "inbound" : "outbound",
			RemoteNumber = leg.Number,
			RemoteName = leg.Name,
			StartTime = leg.ConnectedAt ?? leg.Created,
			DurationSeconds = duration,
			AccountId = leg.AccountId,
			AccountLabel = leg.AccountLabel,
			Disposition = disposition
		});
	}

	private void RebindWhenIdle()
	{
		// Runs on each Calls.Changed but acts only when a deferred rebind is pending and this
		// account has no calls.
		if (!_reconfigure || HasCalls || Retiring || _disposed) return;
		_reconfigure = false;
		CloseTransport();
		if (_registration.Enabled) BeginRegistration(true);
	}

	public void Dispose()
	{
		if (_disposed) return;
		// Setting _disposed first makes queued Post actions skip from here on.
		_disposed = true;
		UnsubscribeNetworkEvents();
		Calls.Changed -= RebindWhenIdle;
		try
		{
			// Other is ended before Active. OnLegEnded is still subscribed at this point, so these
			// legs get history records.
			foreach (CallLeg? leg in new[] { Calls.Other, Calls.Active })
				if (leg?.AccountId == AccountId && Calls.Owns(leg))
					Calls.End(leg, leg.ConnectedAt is null ? (leg.Inbound ? "missed" : "cancelled") : "answered", true);
		}
		finally
		{
			Calls.Ended -= OnLegEnded;
			// Unregister removes the server binding before the transport it travels on is shut
			// down.
			try { Unregister(); }
			finally { CloseTransport(); }
		}
	}

	internal bool RegistrationEnabled => _registration.Enabled;
	public string RegistrationStatus => _registration.Status;
	public bool IsRegistered => _registration.Registered;
	public event EventHandler<string>? RegistrationStateChanged;

	private void SubscribeNetworkEvents()
	{
		System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += NetworkChanged;
		Microsoft.Win32.SystemEvents.PowerModeChanged += PowerChanged;
	}

	private void UnsubscribeNetworkEvents()
	{
		System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= NetworkChanged;
		Microsoft.Win32.SystemEvents.PowerModeChanged -= PowerChanged;
	}

	private void NetworkChanged(object? sender, EventArgs args) => Post(RecoverNetwork);
	private void PowerChanged(object? sender, Microsoft.Win32.PowerModeChangedEventArgs args)
	{
		if (args.Mode == Microsoft.Win32.PowerModes.Resume) Post(RecoverNetwork);
	}

	private void RecoverNetwork()
	{
		// While calls exist the transport stays open and only registration restarts. The transport
		// swap waits for RebindWhenIdle.
		if (!_registration.Enabled || Retiring) return;
		if (HasCalls) _reconfigure = true;
		else CloseTransport();
		BeginRegistration(true);
	}

	public void Register() => BeginRegistration(false);

	private void BeginRegistration(bool recovering)
	{
		if (Retiring || _disposed) return;
		SipSettings sip = Account;
		// With no server or username, registration is torn down and the UI is asked to set up the
		// account.
		if (string.IsNullOrWhiteSpace(sip.Server) || string.IsNullOrWhiteSpace(sip.Username))
		{
			Unregister();
			RegistrationStateChanged?.Invoke(this, "Set up your phone account");
			return;
		}
		// The generation marks this attempt. Each registrar callback passes it back to
		// _registration, and the address lookup and retry timer check it too.
		int generation = _registration.Start(recovering);
		_log.Debug("Starting phone registration");
		// Stops the previous registrar without removing its binding, and cancels any pending
		// retry.
		StopAgent(false);
		RegistrationStateChanged?.Invoke(this, _registration.Status);
		try
		{
			OpenTransport();
			string aor = $"sip:{sip.Server}:{sip.Port};transport={Protocol(sip)}";
			SIPRegistrationUserAgent r = new(_transport, sip.Username, sip.Password, aor,
				sip.RegistrationExpiry > 0 ? sip.RegistrationExpiry : 3600, 60, 300, 3, true);
			_registrar = r;
			r.RegistrationSuccessful += (_, _) => Post(() =>
			{
				RegistrationUpdate update = _registration.Success(generation, HasCalls);
				if (update == RegistrationUpdate.Ignored) return;
				_log.Debug(update == RegistrationUpdate.Renewed ? "Registration renewed" : "Phone registered");
				RegistrationStateChanged?.Invoke(this, _registration.Status);
				// After a first registration, as opposed to a renewal, the public address is
				// looked up. This is skipped only when the server is a loopback IP literal; host
				// names always trigger the lookup.
				if (update != RegistrationUpdate.Renewed && (!IPAddress.TryParse(sip.Server, out IPAddress? endpoint)
					|| !IPAddress.IsLoopback(endpoint))) _ = DiscoverAddressAsync(generation);
			});
			r.RegistrationTemporaryFailure += (_, _, _) => Post(() => Lost(generation));
			r.RegistrationFailed += (_, _, _) => Post(() => Lost(generation));
			r.RegistrationRemoved += (_, _) => Post(() => Lost(generation));
			r.Start();
		}
		catch (Exception ex) { _log.Warn("Start registration", ex); Lost(generation); }
	}

	/// <summary>
	/// Shared across instances, with a 5-second timeout so a slow lookup does not linger.
	/// </summary>
	private static readonly System.Net.Http.HttpClient AddressClient = new() { Timeout = TimeSpan.FromSeconds(5) };
	private async Task DiscoverAddressAsync(int generation)
	{
		try
		{
			string address = await AddressClient.GetStringAsync("https://api.ipify.org");
			// The result is discarded if a newer registration attempt has started or the reply is
			// not an IP address.
			if (_registration.Current(generation) && IPAddress.TryParse(address.Trim(), out IPAddress? publicAddress))
				_publicAddress = publicAddress;
		}
		catch (Exception ex) { _log.Warn("Public address lookup", ex); }
	}

	private void Lost(int generation)
	{
		// A null delay means no retry should be scheduled for this generation.
		TimeSpan? delay = _registration.Lost(generation);
		if (delay is null) return;
		// The ticket is read after Lost has updated the state. The timer then re-registers only if
		// nothing newer has begun by the time it fires.
		int ticket = _registration.Generation;
		StopAgent(false);
		_log.Warn($"Registration lost. Retry in {delay.Value.TotalSeconds}s.");
		RegistrationStateChanged?.Invoke(this, _registration.Status);
		// One-shot timer (infinite period). The callback runs on a pool thread, so it posts back
		// to the dispatcher.
		_retry = new(_ => { try { Post(() => { if (_registration.Current(ticket)) BeginRegistration(true); }); } catch (Exception ex) { _log.Error("Registration timer", ex); } }, null, delay.Value, Timeout.InfiniteTimeSpan);
	}

	public void Unregister()
	{
		_registration.Stop();
		_reconfigure = false;
		// Unlike the other StopAgent calls, this one asks the registrar to remove the binding from
		// the server.
		StopAgent(true);
		RegistrationStateChanged?.Invoke(this, _registration.Status);
	}

	private void StopAgent(bool removeBinding)
	{
		// The retry timer is cancelled first so a pending retry cannot start registration again.
		_retry?.Dispose();
		_retry = null;
		_registrar?.Stop(removeBinding);
		_registrar = null;
	}

	private void CloseTransport()
	{
		StopAgent(false);
		_transport?.Shutdown();
		_transport = null;
		// The public address belongs to the old network path, so it is cleared along with the
		// transport.
		_publicAddress = null;
	}

	private void TransferNotification(SIPRequest request)
	{
		// A NOTIFY within our dialogue carries our local tag as its To tag and the remote tag as
		// its From tag, so both must match along with the Call-ID.
		SipCallLeg? leg = new CallLeg?[] { Calls.Active, Calls.Other }
			.OfType<SipCallLeg>()
			.FirstOrDefault(l => l.AccountId == AccountId && l.Id == request.Header.CallId && l.Agent.Dialogue is { } d && d.LocalTag == request.Header.To.ToTag && d.RemoteTag == request.Header.From.FromTag);
		leg?.Transfer?.Notify(request.Header.Event, request.Header.ContentType, request.Body,
			leg.ReferCount == 1);
	}

	public async Task BlindTransferAsync(string number)
	{
		if (!Calls.CanAddSecond || Calls.Active is not SipCallLeg leg || leg.AccountId != AccountId) return;
		string target = TransferNumber(number);
		// TransferNumber strips everything except digits and '+', so text with no digits ends
		// here.
		if (target.Length == 0) { Notice?.Invoke("Enter a transfer number."); return; }
		bool accepted = await ReferAsync(leg, Destination(Account, target));
		// The notice appears only when the controller handled the outcome and the transfer was not
		// accepted.
		if (Calls.FinishBlindTransfer(leg, accepted) && !accepted)
			Notice?.Invoke("Transfer was not confirmed. Your call is still connected.");
	}

	public async Task CompleteAttendedTransferAsync()
	{
		if (!Calls.Consulting || Calls.Other is not SipCallLeg primary ||
			primary.AccountId != AccountId || primary.Transfer != null ||
			Calls.Active is not SipCallLeg consult || consult.Agent.Dialogue is not { } consultDialog) return;
		bool accepted = false;
		try
		{
			// Builds the Refer-To from the consultation party's remote target, with an escaped
			// Replaces header. The to-tag is the remote tag and the from-tag is our local tag, as
			// the party receiving the resulting INVITE sees them, which matches the check in
			// ReplacesActive.
			SIPURI replaces = consultDialog.RemoteTarget.CopyOf();
			replaces.Headers = new SIPParameters(null, '&');
			replaces.Headers.Set("Replaces", SIPEscape.SIPURIParameterEscape(
				$"{consultDialog.CallId};to-tag={consultDialog.RemoteTag};from-tag={consultDialog.LocalTag}"));
			accepted = await ReferAsync(primary, replaces);
		}
		catch (Exception ex) { _log.Warn("Consultation transfer", ex); }
		// The REFER wait yields, so the legs may have moved or the consultation may have ended in
		// the meantime. In that case the outcome is left alone.
		if (!ReferenceEquals(Calls.Active, consult) || !ReferenceEquals(Calls.Other, primary) ||
			!Calls.Consulting) return;
		// When the transfer is accepted, both legs end. Otherwise only the consultation leg ends
		// and the caller on the first leg stays connected.
		if (accepted) Calls.End(primary, "answered", true);
		Calls.End(consult, "answered", true);
		if (!accepted) Notice?.Invoke("Transfer was not confirmed. You are back with the first caller.");
	}

	public void CancelConsultation()
	{
		if (!Calls.Consulting) return;
		// Ends any pending transfer subscription on the held leg as unsuccessful, then hangs up
		// the active consultation leg.
		Calls.Other?.Transfer?.End(false);
		Hangup();
	}

	internal static SIPRequest CreateReferRequest(SIPDialogue dialog, SIPURI destination)
	{
		SIPRequest request = dialog.GetInDialogRequest(SIPMethodsEnum.REFER);
		request.Header.ReferTo = new SIPUserField(null, destination, null).ToString();
		// Referred-By names our local URI from the dialogue.
		request.Header.ReferredBy = $"<{dialog.LocalUserField.URI}>";
		request.Header.Contact = [SIPContactHeader.GetDefaultSIPContactHeader(request.URI.Scheme)];
		return request;
	}

	private async Task<bool> ReferAsync(SipCallLeg leg, SIPURI destination)
	{
		// Only one REFER per leg at a time. Transfer is cleared in finally so a later attempt can
		// proceed.
		if (leg.Agent.Dialogue is not { } dialog || leg.Transfer is not null) return false;
		SIPRequest refer = CreateReferRequest(dialog, destination);
		ReferSubscription subscription = new(refer.Header.CSeq);
		leg.Transfer = subscription;
		leg.ReferCount++;
		SipSettings sip = Account;
		try
		{
			Send(refer);
			// Waits up to 10 seconds for the subscription to settle. A false result, or a thrown
			// exception caught below, both count as not accepted.
			return await subscription.WaitAsync(TimeSpan.FromSeconds(10));
		}
		catch (Exception ex) { _log.Warn("Transfer", ex); return false; }
		finally { leg.Transfer = null; }

		void Send(SIPRequest request, bool authenticated = false)
		{
			// Each send, including a credentialed resend, uses its own non-INVITE transaction on
			// the current transport.
			SIPNonInviteTransaction transaction = new(_transport, request, null);
			transaction.NonInviteTransactionFinalResponseReceived += (_, _, _, response) =>
			{
				Post(() =>
				{
					// A response is ignored if another transfer has replaced this subscription,
					// the leg is gone, or the outcome is already set.
					if (!ReferenceEquals(leg.Transfer, subscription) ||
						!Calls.Owns(leg) || subscription.Result.IsCompleted) return;
					// A 401 or 407 is answered once with credentials. The subscription takes the
					// new CSeq, and the dialogue CSeq is raised so later in-dialog requests keep
					// CSeq increasing.
					if (!authenticated && response.StatusCode is 401 or 407)
					{
						SIPRequest resubmitted = request.DuplicateAndAuthenticate(
							response.Header.AuthenticationHeaders, sip.Username, sip.Password);
						subscription.Retry(resubmitted.Header.CSeq);
						dialog.CSeq = Math.Max(dialog.CSeq, resubmitted.Header.CSeq);
						Send(resubmitted, true);
					}
					else subscription.Response(response.StatusCode);
				});
				return Task.FromResult(System.Net.Sockets.SocketError.Success);
			};
			transaction.SendRequest();
		}
	}
}
