/*
 * Records the UTC time of the last completed reconciliation under one lock and answers whether a
 * given payment was created before that time.
 */
using System;

namespace ValtaRo.Helpers
{
    internal static class BrisaroSessionState
    {
        private static readonly object Sync = new object();
        private static DateTime? _lastReconciliationUtc;

        public static void MarkReconciliationCompleted()
        {
            lock (Sync)
            {
                _lastReconciliationUtc = DateTime.UtcNow;
            }
        }

        public static bool WasReconciledAfter(DateTime paymentCreatedAt)
        {
            lock (Sync)
            {
                // Returns false until MarkReconciliationCompleted has run once. The payment time
                // is converted to UTC first, with Unspecified values treated as local time. An
                // equal timestamp counts as not reconciled.
                return _lastReconciliationUtc.HasValue &&
                       paymentCreatedAt.ToUniversalTime() < _lastReconciliationUtc.Value;
            }
        }
    }
}
