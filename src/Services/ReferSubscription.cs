/*
 * Tracks the outcome of a SIP REFER transfer. The result becomes true only once both a 2xx
 * response to the REFER and a NOTIFY carrying SIP 200 have arrived, in either order. A failure
 * response, a failing NOTIFY or a timeout sets false, and only the first outcome set counts.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace EvroDor.Services
{
    internal sealed class ReferSubscription
    {
        private readonly TaskCompletionSource<bool> _result = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private bool _accepted;
        private bool _completed;
        private int _cseq;
        private bool _retried;

        public ReferSubscription(int cseq) { _cseq = cseq; }

        /// <summary>
        /// After a resend, NOTIFYs carrying the old CSeq are ignored, and so are NOTIFYs without an
        /// id.
        /// </summary>
        public void Retry(int nextCSeq) { _cseq = nextCSeq; _retried = true; _accepted = _completed = false; }
        public Task<bool> Result => _result.Task;
        public void End(bool result) => _result.TrySetResult(result);

        public async Task<bool> WaitAsync(TimeSpan timeout)
        {
            try { return await Result.WaitAsync(timeout); }
            catch (TimeoutException) { End(false); return false; }
        }

        public void Response(int code)
        {
            // Codes of 300 and above fail; 1xx responses change nothing.
            if (code >= 300) End(false);
            else if (code >= 200)
            {
                _accepted = true;
                if (_completed) End(true);
            }
        }

        public void Notify(string eventHeader, string type, string body, bool allowMissingId)
        {
            if (!string.Equals(type?.Split(';')[0].Trim(), "message/sipfrag", StringComparison.OrdinalIgnoreCase)) return;
            string[] parts = eventHeader?.Split(';', StringSplitOptions.TrimEntries);
            if (parts is not { Length: >=1 } || !parts[0].Equals("refer", StringComparison.OrdinalIgnoreCase)) return;
            string id = parts.Skip(1).FirstOrDefault(p => p.StartsWith("id=", StringComparison.OrdinalIgnoreCase));
            // The Event id must equal the REFER CSeq, e.g. "refer;id=42" with CSeq 42. A missing
            // id is accepted only when allowed and before any retry.
            if (id == null ? !allowMissingId || _retried : id[3..] != _cseq.ToString(CultureInfo.InvariantCulture)) return;
            var match = Regex.Match(body ?? "", @"^SIP/2\.0\s+(\d{3})(?:\s|$)", RegexOptions.IgnoreCase);
            if (!match.Success) return;
            int code = int.Parse(match.Groups[1].Value);
            // A sipfrag of 200 completes the transfer, other codes of 200 or above fail it, and
            // 1xx progress is ignored.
            if (code == 200) { _completed = true; if (_accepted) End(true); }
            else if (code >= 200) End(false);
        }
    }
}
