using System;

namespace ValtaRo.Services
{
    /// <summary>
    /// Resolves the payment transaction id from the local store, the active order or the past order.
    /// </summary>
    internal interface IBrisaroPaymentResolutionService
    {
        bool TryResolveTransactionId(Guid orderId, Guid paymentTypeId, out Guid transactionId);
    }
}
