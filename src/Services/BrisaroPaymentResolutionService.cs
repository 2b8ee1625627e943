/*
 * Looks up the payment-system transaction id for an order and payment type by trying sources in
 * turn: the local SQLite store through the repository, then the custom data on payments of an
 * order the front still holds, and finally a past order. The first source that succeeds returns at
 * once, and later ones are not consulted. The past-order step only logs what it finds, so a lookup
 * that misses the first two sources always ends in false.
 */
using System;
using System.Linq;

using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;

using ValtaRo.Services.BrisaroPayments;

namespace ValtaRo.Services
{
    /// <summary>
    /// Resolves the payment transaction id from the local store, the active order or the past order.
    /// </summary>
    internal sealed class BrisaroPaymentResolutionService : IBrisaroPaymentResolutionService
    {
        private readonly IBrisaroPaymentRepository _paymentRepository;
        private readonly IPluginLogger _logger;

        /// <summary>
        /// Both dependencies are kept as given. The store is asked first on every lookup, and the
        /// logger records which source answered.
        /// </summary>
        public BrisaroPaymentResolutionService(IBrisaroPaymentRepository paymentRepository, IPluginLogger logger)
        {
            _paymentRepository = paymentRepository;
            _logger = logger;
        }

        public bool TryResolveTransactionId(Guid orderId, Guid paymentTypeId, out Guid transactionId)
        {
            // Reset first so that every exit path assigns the out value. The helpers below reset
            // it again before their own attempts.
            transactionId = Guid.Empty;

            _logger.Info($"TryResolveTransactionId BEGIN: orderId = {orderId}, paymentTypeId = {paymentTypeId}");

            if (_paymentRepository.TryGetTransactionId(orderId, paymentTypeId, out transactionId))
            {
                _logger.Info($"TryResolveTransactionId: source = sqlite, transactionId = {transactionId}");
                return true;
            }

            // Reached only when the store has no usable row. A null result means the front is not
            // holding this order as an open order, and control moves on to the past-order lookup.
            var activeOrder = PluginContext.Operations.TryGetOrderById(orderId);
            if (activeOrder != null)
            {
                _logger.Info(
                    $"TryResolveTransactionId: active order found, orderId = {activeOrder.Id}, number = {activeOrder.Number}, payments = {activeOrder.Payments?.Count() ?? 0}");

                if (TryResolveFromActiveOrder(activeOrder, paymentTypeId, out transactionId))
                {
                    _logger.Info($"TryResolveTransactionId: source = active_order_custom_data, transactionId = {transactionId}");
                    return true;
                }
            }

            // Any lookup that reaches this point has failed both earlier sources. The past order
            // is loaded only for diagnostics, and nothing from it is written into transactionId.
            if (TryGetPastOrderById(orderId, out var pastOrder))
            {
                _logger.Info(
                    $"TryResolveTransactionId: past order found, orderId = {orderId}, number = {pastOrder.Number}, payments = {pastOrder.Payments?.Count() ?? 0}");

                LogPastOrderPayments(pastOrder);
            }
            else
            {
                _logger.Warn($"TryResolveTransactionId: order not found (active or past), orderId = {orderId}");
            }

            _logger.Warn($"TryResolveTransactionId END FAILED: orderId = {orderId}, paymentTypeId = {paymentTypeId}");
            return false;
        }

        /// <summary>
        /// Scans the order's payments whose type id equals paymentTypeId and returns the id from
        /// the first one the helper can read. Payments are tried in the order the order lists them,
        /// so with two matching payments the earlier readable one wins.
        /// </summary>
        private bool TryResolveFromActiveOrder(IOrder order, Guid paymentTypeId, out Guid transactionId)
        {
            transactionId = Guid.Empty;

            var matchingPayments = order.Payments
                .Where(p => p.Type != null && p.Type.Id == paymentTypeId)
                .ToList();

            // Logs every payment on the order, matching or not, so a failed lookup shows which
            // payment types were present.
            foreach (var payment in order.Payments ?? Enumerable.Empty<IPaymentItem>())
            {
                var paymentTypeIdText = payment.Type?.Id.ToString() ?? "(null)";
                var paymentTypeName = payment.Type?.Name ?? "(null)";

                _logger.Info(
                    $"TryResolveTransactionId: active order payment: id = {payment.Id}, type = {paymentTypeName} ({paymentTypeIdText}), sum = {payment.Sum}, isExternal = {payment.IsProcessedExternally}");
            }

            if (matchingPayments.Count == 0)
            {
                _logger.Warn($"TryResolveTransactionId: no payments for paymentTypeId = {paymentTypeId}, orderId = {order.Id}");
                return false;
            }

            foreach (var paymentItem in matchingPayments)
            {
                // Only payments whose AdditionalData is ExternalPaymentItemAdditionalData carry
                // custom data; all others log as "(null)". Longer text is cut for the log: a
                // 150-character string logs as its first 120 characters plus "...".
                var customData = (paymentItem.AdditionalData as ExternalPaymentItemAdditionalData)?.CustomData;
                var customDataLog = customData is null
                    ? "(null)"
                    : customData.Length > 120
                        ? customData.Substring(0, 120) + "..."
                        : customData;

                _logger.Info($"TryResolveTransactionId: paymentItem = {paymentItem.Id}, sum = {paymentItem.Sum}, customData = {customDataLog}");

                if (Helpers.BrisaroPaymentDataHelper.TryReadFromPaymentItem(paymentItem, out var data))
                {
                    transactionId = data.TransactionId;
                    return true;
                }
            }

            _logger.Warn($"TryResolveTransactionId: payments found but CustomData has no TransactionId, orderId = {order.Id}");
            return false;
        }

        /// <summary>
        /// Turns any exception thrown by GetPastOrder into a warning and false, so a missing or
        /// unreadable past order does not escape from TryResolveTransactionId.
        /// </summary>
        private bool TryGetPastOrderById(Guid orderId, out PastOrder pastOrder)
        {
            pastOrder = null;

            try
            {
                _logger.Debug($"TryGetPastOrderById: orderId = {orderId}");
                pastOrder = PluginContext.Operations.GetPastOrder(orderId);
                return pastOrder != null;
            }
            catch (Exception ex)
            {
                _logger.Warn($"TryGetPastOrderById: orderId = {orderId}, {ex.Message}");
                return false;
            }
        }

        private void LogPastOrderPayments(PastOrder pastOrder)
        {
            foreach (var payment in pastOrder.Payments ?? Array.Empty<PastOrderPayment>())
            {
                var paymentTypeIdText = payment.PaymentType?.Id.ToString() ?? "(null)";
                var paymentTypeName = payment.PaymentType?.Name ?? "(null)";

                _logger.Info(
                    $"TryResolveTransactionId: past order payment: type = {paymentTypeName} ({paymentTypeIdText}), sum = {payment.Sum}, isPrepay = {payment.IsPrepay}");
            }

            // Counts the past payments that have a payment type. When there is at least one, the
            // warning records that these payment records expose no custom data, which is why this
            // source cannot supply a transaction id.
            var withCustomData = (pastOrder.Payments ?? Array.Empty<PastOrderPayment>())
                .Count(p => p.PaymentType != null);

            if (withCustomData > 0)
            {
                _logger.Warn(
                    $"TryResolveTransactionId: past order has payments but PastOrderPayment has no CustomData; orderId = {pastOrder.OrderId}");
            }
        }
    }
}
