using System;
using System.Collections.Generic;

namespace ValheimMjolnir.Core.Net
{
    /// <summary>
    /// Deduplicates reliably-delivered discrete events by activation id.
    ///
    /// Sequences answer "is this message newer" per sender; they cannot answer "has this one
    /// happened already", because a resend carries a NEW sequence. A hammer crossing interest
    /// or a fresh join must never spawn, play or damage twice, so every discrete event claims an
    /// activation id here before any visible effect fires.
    ///
    /// Bounded FIFO, not a set that only grows: a long-lived session releases thousands of these,
    /// and an unbounded gate would be a memory leak in exactly the reliability layer. The window
    /// only needs to outlast the retry horizon — once an id has left the window it cannot recur.
    /// </summary>
    public sealed class NetActivationGate
    {
        private readonly int capacity;
        private readonly HashSet<long> seen;
        private readonly Queue<long> order;

        public NetActivationGate(int capacity = 256)
        {
            // A capacity below 1 is raised to 1, so the gate always remembers at least the last
            // id.
            this.capacity = capacity < 1 ? 1 : capacity;
            seen = new HashSet<long>();
            order = new Queue<long>(this.capacity);
        }

        public int Count { get { return seen.Count; } }

        /// <summary>
        /// Claim one activation. Returns true only the first time an id is seen; zero is never
        /// a real id and always returns false, so an unset field cannot claim successfully.
        /// </summary>
        public bool TryClaim(long activationId)
        {
            if (activationId == 0)
            {
                return false;
            }

            if (!seen.Add(activationId))
            {
                return false;
            }

            order.Enqueue(activationId);
            // The oldest ids leave first. With capacity 256, the 257th claim evicts the first id,
            // which could then be claimed again.
            while (order.Count > capacity)
            {
                seen.Remove(order.Dequeue());
            }

            return true;
        }

        public bool HasSeen(long activationId)
        {
            return seen.Contains(activationId);
        }

        public void Clear()
        {
            seen.Clear();
            order.Clear();
        }
    }
}
