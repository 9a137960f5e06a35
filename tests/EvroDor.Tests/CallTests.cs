/*
 * The call rules: CallController's two lines, RegistrationState's back-off and generations, and
 * ReferSubscription's transfer outcome.
 */
using EvroDor.Services;
using Xunit;

namespace EvroDor.Tests;

/// <summary>
/// Drives CallController, RegistrationState and ReferSubscription directly, using fake legs that
/// record each signalling action as a string instead of sending it.
/// </summary>
public class CallTests
{
    /// <summary>
    /// The number is passed as both of the first two base arguments, and "Office" as the last one,
    /// which ViewModelTests reads back as the account label. The class is internal so that
    /// ViewModelTests can reuse it.
    /// </summary>
    internal sealed class Leg(string number, bool inbound) : CallLeg(number, number, "", inbound, "a1", "Office")
    {
        public List<string> Signals { get; } = [];
        public override void Hold(bool value) => Signals.Add(value ? "hold" : "resume");
        public override void SetMute(bool value) => Signals.Add(value ? "mute" : "unmute");
        public override void CancelInvite() => Signals.Add("cancel");
        public override void Hangup() => Signals.Add("hangup");
        public override void Reject() => Signals.Add("reject");
        /// <summary>
        /// Answering always succeeds at once, so a test needs no real media or transport.
        /// </summary>
        public override Task<AnswerResult> AnswerInviteAsync() => Task.FromResult(AnswerResult.Answered);
        public override void OnConnected() { }
        public override void Finish() => Signals.Add("finish");
    }

    /// <summary>
    /// Builds a controller whose single outbound leg is both added and connected. Each step must
    /// return true, or the test fails here rather than later.
    /// </summary>
    private static (CallController calls, Leg first) Connected()
    {
        var calls = new CallController();
        var first = new Leg("100", false);
        Assert.True(calls.Add(first));
        Assert.True(calls.Connected(first));
        return (calls, first);
    }

    [Fact]
    public void WaitingCallIsAnsweredWithTheFirstHeldThenSwappedAndPromotedOnEnd()
    {
        var (calls, first) = Connected();
        var waiting = new Leg("200", true);
        // A second inbound call while one is connected becomes Other, not Active. A third call is
        // refused, so the controller holds at most two legs.
        Assert.True(calls.Add(waiting));
        Assert.Same(waiting, calls.Other);
        Assert.False(calls.Add(new Leg("300", true)));

        // Answering the waiting call puts the first leg on hold before the waiting leg is
        // connected.
        Assert.True(calls.BeginAnswer(waiting));
        Assert.Same(waiting, calls.Active);
        Assert.True(first.Held);
        Assert.True(calls.Connected(waiting));

        // Swap resumes the held leg and holds the active one.
        calls.Swap();
        Assert.Same(first, calls.Active);
        Assert.False(first.Held);
        Assert.True(waiting.Held);

        var ended = new List<(CallLeg, string)>();
        calls.Ended += (leg, disposition) => ended.Add((leg, disposition));
        // The last three signals are the resume from Swap, then End's hangup and finish. The
        // waiting leg is then promoted to Active, resumed and no longer Other. Ended fires exactly
        // once with the given disposition, and the controller stops owning the ended leg.
        calls.End(first, "answered", true);
        Assert.Equal(["resume", "hangup", "finish"], first.Signals.TakeLast(3));
        Assert.Same(waiting, calls.Active);
        Assert.Null(calls.Other);
        Assert.False(waiting.Held);
        Assert.Equal([(first, "answered")], ended);
        Assert.False(calls.Owns(first));
    }

    [Fact]
    public void HoldAndMuteToggleOnlyAConnectedCall()
    {
        var calls = new CallController();
        var ringing = new Leg("100", false);
        calls.Add(ringing);
        // Neither toggle sends anything while the leg is only ringing.
        calls.ToggleHold();
        calls.ToggleMute();
        Assert.Empty(ringing.Signals);

        calls.Connected(ringing);
        // Each toggle sends one signal. A second hold toggle sends resume, while mute stays on
        // because it was toggled only once.
        calls.ToggleHold();
        calls.ToggleMute();
        Assert.True(ringing.Held);
        Assert.True(ringing.Muted);
        calls.ToggleHold();
        Assert.False(ringing.Held);
        Assert.Equal(["hold", "mute", "resume"], ringing.Signals);
    }

    [Fact]
    public void ConsultationHoldsTheFirstCallAndEndingItResumesTheFirst()
    {
        var (calls, first) = Connected();
        var consult = new Leg("300", false);
        // With consult set, the new outbound leg becomes Active and puts the first leg on hold,
        // instead of waiting as Other.
        Assert.True(calls.Add(consult, consult: true));
        Assert.True(calls.Consulting);
        Assert.Same(consult, calls.Active);
        Assert.True(first.Held);

        // Ending the unanswered consultation with a signal sends cancel. It then leaves
        // consultation mode and resumes the first leg.
        calls.End(consult, "cancelled", true);
        Assert.Contains("cancel", consult.Signals);
        Assert.False(calls.Consulting);
        Assert.Same(first, calls.Active);
        Assert.False(first.Held);
    }

    [Theory]
    [InlineData(486, "busy")]
    [InlineData(487, "cancelled")]
    [InlineData(null, "failed")]
    public void FailedMapsTheStatusToTheDisposition(int? status, string expected)
    {
        var calls = new CallController();
        var leg = new Leg("100", false);
        calls.Add(leg);
        string? disposition = null;
        calls.Ended += (_, d) => disposition = d;
        calls.Failed(leg, status);
        Assert.Equal(expected, disposition);
        Assert.DoesNotContain("cancel", leg.Signals);
    }

    [Fact]
    public void UnansweredInboundLegIsRejectedWhenEndedWithSignal()
    {
        var calls = new CallController();
        var leg = new Leg("100", true);
        calls.Add(leg);
        // An unanswered inbound leg gets reject rather than cancel or hangup, followed by finish.
        // After that the controller has no Active leg.
        calls.End(leg, "rejected", true);
        Assert.Equal(["reject", "finish"], leg.Signals);
        Assert.Null(calls.Active);
    }

    [Fact]
    public void RegistrationBacksOffAndIgnoresStaleCallbacks()
    {
        var state = new RegistrationState();
        // Start returns a generation number that later callbacks must quote. The first success
        // reports Idle and the next one reports Renewed.
        int generation = state.Start(recovering: false);
        Assert.Equal(RegistrationUpdate.Idle, state.Success(generation, inCall: false));
        Assert.Equal(RegistrationUpdate.Renewed, state.Success(generation, inCall: false));

        var waits = new List<double>();
        for (int i = 0; i < 8; i++)
        {
            // Lost returns a delay only once per generation: a second Lost gives null, and a late
            // success for that generation is Ignored. Each recovering Start opens a new
            // generation.
            waits.Add(state.Lost(generation)!.Value.TotalSeconds);
            Assert.Null(state.Lost(generation));
            Assert.Equal(RegistrationUpdate.Ignored, state.Success(generation, false));
            generation = state.Start(recovering: true);
        }
        // The delay doubles from one second and is capped at 60, so the seventh delay, which would
        // be 64, becomes 60.
        Assert.Equal([1, 2, 4, 8, 16, 32, 60, 60], waits);
        Assert.Equal(RegistrationUpdate.InCall, state.Success(generation, inCall: true));
        // After Stop, success callbacks carrying the last generation are Ignored.
        state.Stop();
        Assert.Equal(RegistrationUpdate.Ignored, state.Success(generation, false));
    }

    [Fact]
    public async Task TransferSucceedsOnlyWithBothTheAcceptAndTheFinalNotify()
    {
        const string Frag = "message/sipfrag";
        var responseFirst = new ReferSubscription(42);
        responseFirst.Response(202);
        Assert.False(responseFirst.Result.IsCompleted);
        responseFirst.Notify("refer;id=42", Frag, "SIP/2.0 100 Trying", false);
        responseFirst.Notify("refer;id=42", Frag, "SIP/2.0 200 OK", false);
        Assert.True(await responseFirst.Result);

        var notifyFirst = new ReferSubscription(42);
        notifyFirst.Notify("refer;id=42", Frag, "SIP/2.0 200 OK", false);
        Assert.False(notifyFirst.Result.IsCompleted);
        notifyFirst.Response(202);
        Assert.True(await notifyFirst.Result);

        var wrongId = new ReferSubscription(42);
        wrongId.Response(202);
        // A NOTIFY for id 41 is ignored, so the result never completes and WaitAsync returns false
        // after 50 ms.
        wrongId.Notify("refer;id=41", Frag, "SIP/2.0 200 OK", false);
        Assert.False(await wrongId.WaitAsync(TimeSpan.FromMilliseconds(50)));

        var refused = new ReferSubscription(42);
        // A 603 response alone completes the result as false, with no NOTIFY needed.
        refused.Response(603);
        Assert.False(await refused.Result);

        var failed = new ReferSubscription(42);
        failed.Response(202);
        // A final 486 in the NOTIFY completes the result as false even after a 202.
        failed.Notify("refer;id=42", Frag, "SIP/2.0 486 Busy Here", false);
        Assert.False(await failed.Result);
    }
}
