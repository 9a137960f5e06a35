/*
 * Tracks account registration and its retry backoff. Each Start, loss and Stop bumps Generation,
 * so Success and Lost ignore callbacks carrying an older generation.
 */
using System;

namespace EvroDor.Services
{
    internal enum RegistrationUpdate { Ignored, Renewed, InCall, Idle }

    internal sealed class RegistrationState
    {
        public int Generation { get; private set; }
        public bool Enabled { get; private set; }
        public bool Registered { get; private set; }
        public string Status { get; private set; } = "Not registered";
        private int _delay = 1;

        public int Start(bool recovering)
        {
            Enabled = true; Registered = false;
            Status = recovering ? "Not registered, retrying" : "Registering…";
            // A recovery restart keeps the backoff grown by earlier losses; a fresh start resets
            // it to 1 second.
            if (!recovering) _delay = 1;
            return ++Generation;
        }

        public bool Current(int generation) => Enabled && Generation == generation;

        public RegistrationUpdate Success(int generation, bool inCall)
        {
            if (!Current(generation)) return RegistrationUpdate.Ignored;
            var recovered = !Registered;
            Registered = true; Status = "Registered"; _delay = 1;
            // Returns Renewed when already registered; otherwise the recovery is reported as
            // InCall or Idle.
            return !recovered ? RegistrationUpdate.Renewed : inCall ? RegistrationUpdate.InCall : RegistrationUpdate.Idle;
        }

        public TimeSpan? Lost(int generation)
        {
            if (!Current(generation)) return null;
            Generation++;
            Registered = false; Status = "Not registered, retrying";
            // Returns the current delay and doubles the next one up to 60, giving waits of 1, 2,
            // 4, 8, 16, 32, then 60 seconds.
            var wait = TimeSpan.FromSeconds(_delay); _delay = Math.Min(60, _delay * 2);
            return wait;
        }

        public void Stop()
        {
            Generation++; Enabled = Registered = false; Status = "Not registered"; _delay = 1;
        }
    }
}
