using System;

namespace TelteLin.UacSupport
{
    // Keeps a UAC capture alive only while the approving helper keeps beating.
    internal sealed class UacLease
    {
        // The helper beats every two seconds, so ten seconds of silence means it is gone.
        const long Silence = 10000;
        readonly object gate = new object();
        readonly string nonce;
        readonly DateTimeOffset approvedUntil;
        long lastBeat;
        long sequence;
        bool stopped;

        public UacLease(string nonce, DateTimeOffset approvedUntil, long startedMs)
        {
            this.nonce = nonce;
            this.approvedUntil = approvedUntil;
            lastBeat = startedMs;
        }

        public bool Alive(DateTimeOffset now, long ms)
        {
            lock (gate)
            {
                return !stopped && now < approvedUntil && ms - lastBeat <= Silence;
            }
        }

        public bool Beat(string nonce, long sequence, long ms)
        {
            lock (gate)
            {
                // A replayed, skipped or foreign beat is refused rather than extending the lease.
                if (stopped || nonce != this.nonce || sequence != this.sequence + 1)
                {
                    return false;
                }
                this.sequence = sequence;
                lastBeat = ms;
                return true;
            }
        }

        public void Stop()
        {
            lock (gate)
            {
                stopped = true;
            }
        }
    }
}
