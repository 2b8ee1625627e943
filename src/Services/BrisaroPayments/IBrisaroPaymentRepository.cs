/*
 * Declares the payment store's contract: a payment is saved with its order, payment type and item
 * ids, order number, sum and stored data, and is later looked up by order id and payment type id
 * alone.
 */
using System;

using ValtaRo.Models;

namespace ValtaRo.Services.BrisaroPayments
{
    /// <summary>
    /// Local store (SQLite) of Brisaro payments for later cancel or refund.
    /// </summary>
    internal interface IBrisaroPaymentRepository
    {
        void Save(
            Guid orderId,
            Guid paymentTypeId,
            Guid paymentItemId,
            int? orderNumber,
            decimal sum,
            BrisaroPaymentStoredData data);

        bool TryGetTransactionId(Guid orderId, Guid paymentTypeId, out Guid transactionId);

        bool TryGetStoredData(
            Guid orderId,
            Guid paymentTypeId,
            out BrisaroPaymentStoredData data,
            out DateTime? createdAtUtc,
            out DateTime? reconciledAtUtc);

        /// <summary>
        /// Takes no arguments, so a caller cannot limit it to one order or payment type.
        /// </summary>
        void MarkAllAsReconciled();
    }
}
