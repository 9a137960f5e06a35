/*
 * Holds the state of one call leg, which CallController reads and changes. A concrete leg supplies
 * abstract hooks to hold, mute, answer, reject, cancel, hang up, react to connecting and release
 * the call.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace EvroDor.Services
{
    internal enum LegState { Incoming, Calling, Ringing, Answering, Connected, Ended }
    internal enum AnswerResult { Answered, Cancelled, Failed }

    internal abstract class CallLeg
    {
        public string AccountId { get; }
        public string AccountLabel { get; }
        public string Id { get; }
        public string Number { get; }
        public string Name { get; }
        /// <summary>
        /// Display text is the name with the number in brackets, e.g. "Ann (1001)", or the bare
        /// number when no name is set.
        /// </summary>
        public string Party => string.IsNullOrEmpty(Name) ? Number : $"{Name} ({Number})";
        public bool Inbound { get; }
        public LegState State { get; set; }
        public DateTime Created { get; }
        public DateTime? ConnectedAt { get; set; }
        public bool Held { get; set; }
        public bool RemoteHeld { get; set; }
        public bool Muted { get; set; }
        public System.Threading.Timer DialTimeout { get; set; }
        public ReferSubscription Transfer { get; set; }

        protected CallLeg(string id, string number, string name, bool inbound,
            string accountId, string accountLabel)
        {
            AccountId = accountId;
            AccountLabel = accountLabel;
            Id = id; Number = number; Name = name; Inbound = inbound;
            // Inbound legs start at Incoming and outbound legs at Calling. These are the states
            // CallController checks before answering or marking a leg as ringing.
            State = inbound ? LegState.Incoming : LegState.Calling;
            Created = DateTime.UtcNow;
        }

        public abstract void Hold(bool value);
        public abstract void SetMute(bool value);
        public abstract void CancelInvite();
        public abstract void Hangup();
        public abstract void Reject();
        public abstract Task<AnswerResult> AnswerInviteAsync();
        public abstract void OnConnected();
        public abstract void Finish();
    }
}
