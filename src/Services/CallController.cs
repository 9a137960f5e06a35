/*
 * Keeps the phone's two call lines: an Active leg the user talks on, and an Other leg that is
 * either a waiting inbound call or the held party. Signaling events and user actions call in here.
 * Each method checks that the leg is still owned and in the expected state, then changes state,
 * hold or mute and raises Changed so observers can refresh. End is where a leg leaves: it signals
 * the far end when asked, finishes the leg, promotes the remaining leg and raises Ended with a
 * disposition.
 */
using System;
using Timer = System.Threading.Timer;

namespace EvroDor.Services
{
    internal sealed class CallController
    {
        public CallLeg Active { get; private set; }
        public CallLeg Other { get; private set; }
        public bool Consulting { get; private set; }

        public event Action Changed;
        public event Action<CallLeg, string> Ended;

        /// <summary>
        /// An ended leg no longer counts as owned even while still referenced, so late callbacks
        /// for it are ignored.
        /// </summary>
        public bool Owns(CallLeg leg) => (Active == leg || Other == leg) && leg.State != LegState.Ended;
        public bool CanAddSecond =>
            Active?.State == LegState.Connected && Other == null && Active.Transfer == null;

        /// <summary>
        /// The first leg always becomes Active. A second leg is accepted only beside a connected
        /// Active with no transfer pending. An inbound call waits in Other, while a consult call
        /// takes over Active and the previous call is held in Other.
        /// </summary>
        public bool Add(CallLeg leg, bool consult = false)
        {
            if (Active == null) Active = leg;
            else if (CanAddSecond && (leg.Inbound || consult))
            {
                if (consult) { SetHold(Active, true); Other = Active; Active = leg; Consulting = true; }
                else Other = leg;
            }
            else return false;
            Changed?.Invoke();
            return true;
        }

        public bool BeginAnswer(CallLeg leg)
        {
            if (!Owns(leg) || leg.State != LegState.Incoming) return false;
            // Answering the waiting leg holds the current call and swaps the two, so the answered
            // leg becomes Active.
            if (Other == leg)
            {
                SetHold(Active, true);
                (Active, Other) = (Other, Active);
            }
            leg.State = LegState.Answering;
            Changed?.Invoke();
            return true;
        }

        public void Ringing(CallLeg leg)
        {
            if (!Owns(leg) || leg.State != LegState.Calling) return;
            leg.State = LegState.Ringing;
            Changed?.Invoke();
        }

        public bool Connected(CallLeg leg)
        {
            if (!Owns(leg) || (leg.State != LegState.Calling && leg.State != LegState.Ringing && leg.State != LegState.Answering)) return false;
            leg.DialTimeout?.Dispose();
            leg.State = LegState.Connected;
            leg.ConnectedAt = DateTime.UtcNow;
            leg.OnConnected();
            Changed?.Invoke();
            return true;
        }

        public void Swap()
        {
            if (Consulting || Active?.State != LegState.Connected || Other?.State != LegState.Connected) return;
            // Holds first, then resumes the other leg. If resuming throws, the first leg is taken
            // off hold again so both calls are not left held.
            SetHold(Active, true);
            try { SetHold(Other, false); }
            catch { SetHold(Active, false); throw; }
            (Active, Other) = (Other, Active);
            Changed?.Invoke();
        }

        private static void SetHold(CallLeg leg, bool hold)
        {
            // Held changes only after leg.Hold returns, so a throwing Hold leaves the flag at the
            // last state the leg accepted.
            if (leg.Held == hold) return;
            leg.Hold(hold);
            leg.Held = hold;
        }

        public void ToggleHold()
        {
            if (Active?.State != LegState.Connected) return;
            SetHold(Active, !Active.Held);
            Changed?.Invoke();
        }

        public void RemoteHold(CallLeg leg, bool held)
        {
            if (!Owns(leg)) return;
            leg.RemoteHeld = held;
            Changed?.Invoke();
        }

        public void ToggleMute()
        {
            if (Active?.State != LegState.Connected) return;
            // Muted flips only after SetMute returns, so a throwing SetMute leaves the flag
            // unchanged.
            Active.SetMute(!Active.Muted);
            Active.Muted = !Active.Muted;
            Changed?.Invoke();
        }

        public bool DialExpired(CallLeg leg)
        {
            if (!Owns(leg) || leg.State is not (LegState.Calling or LegState.Ringing)) return false;
            End(leg, "unanswered", true);
            return true;
        }

        public bool FinishBlindTransfer(CallLeg leg, bool confirmed)
        {
            if (!Owns(leg)) return false;
            if (confirmed) End(leg, "answered", true);
            return true;
        }

        /// <summary>
        /// Status 486 maps to busy, 487 to cancelled, and anything else, including null, to failed.
        /// End is called without signaling.
        /// </summary>
        public void Failed(CallLeg leg, int? status) =>
            End(leg, status switch { 486 => "busy", 487 => "cancelled", _ => "failed" });

        public void End(CallLeg leg, string disposition, bool signal = false)
        {
            if (!Owns(leg)) return;
            var previous = leg.State;
            leg.State = LegState.Ended;
            leg.DialTimeout?.Dispose();
            leg.Transfer?.End(false);
            // While consulting, a transfer pending on the held leg is also ended as failed.
            if (Consulting) Other?.Transfer?.End(false);
            try
            {
                if (signal)
                {
                    // A connected leg is hung up. An unanswered outbound leg has its invite
                    // cancelled, and an unanswered inbound leg is rejected.
                    if (previous == LegState.Connected) leg.Hangup();
                    else if (!leg.Inbound) leg.CancelInvite(); else leg.Reject();
                }
            }
            finally
            {
                try { leg.Finish(); }
                finally
                {
                    // The nested finally blocks run this bookkeeping even if signaling or Finish
                    // throws. Ending Active promotes Other and resumes it if held; ending Other
                    // just clears it. Either way, at most one leg remains and consult mode ends.
                    bool removed = Active == leg;
                    if (removed) Active = Other;
                    Other = null;
                    Consulting = false;
                    try { if (removed && Active?.Held == true) SetHold(Active, false); }
                    finally { Ended?.Invoke(leg, disposition); Changed?.Invoke(); }
                }
            }
        }
    }
}
