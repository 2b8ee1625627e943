/*
 * Persists payment-system data for order payments in the SQLite table and reads it back. Save
 * updates the row for an order and payment item when one exists and inserts a new row otherwise.
 * The readers look rows up by order and payment type and take the row with the highest Id. Guids
 * are stored as text in the "D" format, so every query converts its arguments the same way before
 * comparing. Each public call opens and disposes its own context, which reruns the schema checks
 * each time.
 */
using System;
using System.Linq;

using LinqToDB;

using ValtaRo.Helpers;
using ValtaRo.Models;
using ValtaRo.Models.Sql;

namespace ValtaRo.Services.BrisaroPayments
{
    internal sealed class BrisaroPaymentRepository : IBrisaroPaymentRepository
    {
        private readonly IPluginLogger _logger;

        public BrisaroPaymentRepository(IPluginLogger logger)
        {
            _logger = logger;
        }
        public void Save(
            Guid orderId,
            Guid paymentTypeId,
            Guid paymentItemId,
            int? orderNumber,
            decimal sum,
            BrisaroPaymentStoredData data)
        {
            _logger.Info(
                $"BrisaroPaymentRepository.Save BEGIN: orderId = {orderId}, "
                + $"orderNumber = {orderNumber}, paymentTypeId = {paymentTypeId}, "
                + $"paymentItemId = {paymentItemId}, "
                + $"db = {BrisaroPaymentDbContext.GetDatabaseFilePath()}");

            // A row without a transaction id would be useless to the readers, so nothing is
            // written when data is null or its id is Guid.Empty.
            if (data == null || data.TransactionId == Guid.Empty)
            {
                _logger.Warn("BrisaroPaymentRepository.Save: skipped, data is null or transactionId is empty");
                return;
            }

            var orderIdText = orderId.ToString("D");
            var paymentTypeIdText = paymentTypeId.ToString("D");
            var paymentItemIdText = paymentItemId.ToString("D");

            using (var db = new BrisaroPaymentDbContext())
            {
                LinqToDbTransactionHelper.Execute(db, () =>
                {
                    // The match is on order and payment item, not on payment type. Saving again
                    // for the same payment item overwrites its type, order number, card data and
                    // sum.
                    var existing = db.Payments.FirstOrDefault(x =>
                        x.OrderId == orderIdText && x.PaymentItemId == paymentItemIdText);

                    var now = DateTime.UtcNow;

                    if (existing != null)
                    {
                        _logger.Info($"BrisaroPaymentRepository.Save: updating existing record id = {existing.Id}");

                        existing.PaymentTypeId = paymentTypeIdText;
                        existing.OrderNumber = orderNumber;
                        existing.TransactionId = data.TransactionId.ToString("D");
                        existing.PanCard = data.PanCard;
                        existing.BankId = data.BankId;
                        existing.RollbackReference = data.RollbackReference;
                        existing.Sum = sum;
                        // CreatedAtUtc is reset to now on update, so it reflects the latest save
                        // rather than the first one. ReconciledAtUtc is left unchanged.
                        existing.CreatedAtUtc = now;

                        db.Update(existing);
                        return;
                    }

                    _logger.Info("BrisaroPaymentRepository.Save: inserting new record");

                    db.InsertWithInt32Identity(new BrisaroPaymentRecord
                    {
                        OrderId = orderIdText,
                        PaymentTypeId = paymentTypeIdText,
                        PaymentItemId = paymentItemIdText,
                        OrderNumber = orderNumber,
                        TransactionId = data.TransactionId.ToString("D"),
                        PanCard = data.PanCard,
                        BankId = data.BankId,
                        RollbackReference = data.RollbackReference,
                        Sum = sum,
                        CreatedAtUtc = now
                    });
                });
            }

            _logger.Info($"BrisaroPaymentRepository.Save END: orderId = {orderId}, transactionId = {data.TransactionId}, sum = {sum}");
        }

        /// <summary>
        /// Returns the transaction id from the newest row (highest Id) for the order and payment
        /// type. It fails when no row exists, when the stored text is blank, or when that text does
        /// not parse to a non-empty Guid. In each failure case, transactionId ends as Guid.Empty.
        /// </summary>
        public bool TryGetTransactionId(Guid orderId, Guid paymentTypeId, out Guid transactionId)
        {
            transactionId = Guid.Empty;

            _logger.Info(
                $"BrisaroPaymentRepository.TryGetTransactionId BEGIN: orderId = {orderId}, "
                + $"paymentTypeId = {paymentTypeId}, db = {BrisaroPaymentDbContext.GetDatabaseFilePath()}");

            var orderIdText = orderId.ToString("D");
            var paymentTypeIdText = paymentTypeId.ToString("D");

            using (var db = new BrisaroPaymentDbContext())
            {
                var row = db.Payments
                    .Where(x => x.OrderId == orderIdText && x.PaymentTypeId == paymentTypeIdText)
                    .OrderByDescending(x => x.Id)
                    .FirstOrDefault();

                if (row == null || string.IsNullOrWhiteSpace(row.TransactionId))
                {
                    _logger.Warn(
                        $"BrisaroPaymentRepository.TryGetTransactionId: not found for orderId = {orderId}, paymentTypeId = {paymentTypeId}");
                    return false;
                }

                if (!Guid.TryParse(row.TransactionId, out transactionId) || transactionId == Guid.Empty)
                {
                    _logger.Warn($"BrisaroPaymentRepository.TryGetTransactionId: invalid transactionId = {row.TransactionId}");
                    return false;
                }

                _logger.Info(
                    $"BrisaroPaymentRepository.TryGetTransactionId END: transactionId = {transactionId}, "
                    + $"recordId = {row.Id}, orderNumber = {row.OrderNumber}, createdAt = {row.CreatedAtUtc}");

                return true;
            }
        }

        /// <summary>
        /// Uses the same newest-row lookup as TryGetTransactionId but returns every stored field
        /// and both timestamps. When a row exists but its transaction id does not parse, the out
        /// values are still filled and the method returns false.
        /// </summary>
        public bool TryGetStoredData(
            Guid orderId,
            Guid paymentTypeId,
            out BrisaroPaymentStoredData data,
            out DateTime? createdAtUtc,
            out DateTime? reconciledAtUtc)
        {
            data = null;
            createdAtUtc = null;
            reconciledAtUtc = null;

            if (!TryGetRow(orderId, paymentTypeId, out var row))
                return false;

            // SpecifyKind marks the value read from the database as UTC without shifting it.
            // reconciledAtUtc is returned exactly as read.
            createdAtUtc = DateTime.SpecifyKind(row.CreatedAtUtc, DateTimeKind.Utc);
            reconciledAtUtc = row.ReconciledAtUtc;
            data = ToStoredData(row);

            return data.TransactionId != Guid.Empty;
        }

        /// <summary>
        /// Stamps every row not yet reconciled with one shared UTC time. Rows that are already
        /// reconciled keep their earlier time.
        /// </summary>
        public void MarkAllAsReconciled()
        {
            var reconciledAt = DateTime.UtcNow;

            using (var db = new BrisaroPaymentDbContext())
            {
                LinqToDbTransactionHelper.Execute(db, () =>
                {
                    db.Payments
                        .Where(x => x.ReconciledAtUtc == null)
                        .Set(x => x.ReconciledAtUtc, reconciledAt)
                        .Update();
                });
            }
        }

        private bool TryGetRow(Guid orderId, Guid paymentTypeId, out BrisaroPaymentRecord row)
        {
            row = null;

            var orderIdText = orderId.ToString("D");
            var paymentTypeIdText = paymentTypeId.ToString("D");

            using (var db = new BrisaroPaymentDbContext())
            {
                row = db.Payments
                    .Where(x => x.OrderId == orderIdText && x.PaymentTypeId == paymentTypeIdText)
                    .OrderByDescending(x => x.Id)
                    .FirstOrDefault();
            }

            return row != null;
        }

        /// <summary>
        /// A transaction id that fails to parse becomes Guid.Empty here, which TryGetStoredData
        /// then reports as false.
        /// </summary>
        private static BrisaroPaymentStoredData ToStoredData(BrisaroPaymentRecord row)
        {
            Guid.TryParse(row.TransactionId, out var txId);

            return new BrisaroPaymentStoredData
            {
                TransactionId = txId,
                PanCard = row.PanCard,
                BankId = row.BankId,
                RollbackReference = row.RollbackReference
            };
        }
    }
}
