/*
 * Exercises BrisaroPaymentRepository on its SQLite file: saving, the rule of one row per order and
 * payment item, reading the stored data and transaction ids back, and upgrading a table that has
 * an older set of columns. Each test runs inside a HostContext. CountRows opens a separate
 * BrisaroPaymentDbContext to count the rows directly.
 */
using System;
using System.Data.SQLite;
using System.Linq;
using ValtaRo.Helpers;
using ValtaRo.Services;
using ValtaRo.Services.BrisaroPayments;
using Xunit;

namespace ValtaRo.Tests
{
    public class BrisaroPaymentRepositoryTests
    {
        private static readonly Guid PaymentTypeId = HostContext.Brisaro.Id;

        [Fact]
        public void Save_UpdatesTheRowOfTheSameOrderAndPaymentItem_AddsOneForAnotherItem_AndSkipsDataWithoutTransactionId()
        {
            using (new HostContext())
            {
                var repository = new BrisaroPaymentRepository(new BrisaroPluginLogger());
                var orderId = Guid.NewGuid();
                var paymentItemId = Guid.NewGuid();
                var updated = Guid.NewGuid();
                var latest = Guid.NewGuid();

                repository.Save(orderId, PaymentTypeId, paymentItemId, 1, 5m, BrisaroPaymentDataHelper.CreateStoredData(Guid.NewGuid(), "4111", "111111"));
                // This save uses the same order and payment item as the one above, so it updates
                // that row. The count stays 1, and the read returns the second save's id, PAN,
                // bank id and rollback reference.
                repository.Save(orderId, PaymentTypeId, paymentItemId, 1, 6m, BrisaroPaymentDataHelper.CreateStoredData(updated, "4222", "222222", "333"));
                Assert.Equal(1, CountRows());
                Assert.True(repository.TryGetStoredData(orderId, PaymentTypeId, out var stored, out _, out var reconciledAtUtc));
                Assert.Equal((updated, "4222", "222222", "333"), (stored.TransactionId, stored.PanCard, stored.BankId, stored.RollbackReference));
                // Save leaves the reconciliation time empty. Only MarkAllAsReconciled sets it, as
                // the upgrade test shows.
                Assert.Null(reconciledAtUtc);

                // A new payment item id adds a second row. The next save has an empty transaction
                // id and is not stored, so the count is 2, not 3.
                repository.Save(orderId, PaymentTypeId, Guid.NewGuid(), 1, 7m, BrisaroPaymentDataHelper.CreateStoredData(latest, "4333"));
                repository.Save(orderId, PaymentTypeId, Guid.NewGuid(), 1, 8m, BrisaroPaymentDataHelper.CreateStoredData(Guid.Empty, "4444"));
                Assert.Equal(2, CountRows());
                // The order now has two stored rows, and the id returned is the one saved last,
                // latest.
                Assert.True(repository.TryGetTransactionId(orderId, PaymentTypeId, out var transactionId));
                Assert.Equal(latest, transactionId);
                // An order with no rows gives false.
                Assert.False(repository.TryGetTransactionId(Guid.NewGuid(), PaymentTypeId, out _));
            }
        }

        [Fact]
        public void AnOlderDatabaseFile_WithoutBankIdRollbackReferenceAndReconciledAtUtc_IsUpgraded()
        {
            using (new HostContext())
            {
                var orderId = Guid.NewGuid();
                var transactionId = Guid.NewGuid();
                // The table is created in the repository's database file before any repository
                // exists, using only the older columns: there is no BankId, RollbackReference or
                // ReconciledAtUtc.
                using (var connection = new SQLiteConnection("Data Source=" + BrisaroPaymentDbContext.GetDatabaseFilePath()))
                using (var command = connection.CreateCommand())
                {
                    connection.Open();
                    command.CommandText = "CREATE TABLE BrisaroPayments (Id INTEGER PRIMARY KEY AUTOINCREMENT, OrderId TEXT NOT NULL, "
                        + "PaymentTypeId TEXT NOT NULL, PaymentItemId TEXT, OrderNumber INTEGER, TransactionId TEXT NOT NULL, "
                        + "PanCard TEXT, Sum DECIMAL NOT NULL, CreatedAtUtc DATETIME NOT NULL); "
                        + $"INSERT INTO BrisaroPayments (OrderId, PaymentTypeId, TransactionId, PanCard, Sum, CreatedAtUtc) "
                        + $"VALUES ('{orderId:D}', '{PaymentTypeId:D}', '{transactionId:D}', '4111', 5, '2026-01-01 10:00:00');";
                    command.ExecuteNonQuery();
                }
                var repository = new BrisaroPaymentRepository(new BrisaroPluginLogger());

                // This sets ReconciledAtUtc on the old row, so that column must have been added by
                // the time this call runs.
                repository.MarkAllAsReconciled();

                Assert.True(repository.TryGetStoredData(orderId, PaymentTypeId, out var stored, out var createdAtUtc, out var reconciledAtUtc));
                // The columns the old row lacked read back as null.
                Assert.Equal((transactionId, "4111", null, null), (stored.TransactionId, stored.PanCard, stored.BankId, stored.RollbackReference));
                // The CreatedAtUtc text written by the raw insert reads back as the same DateTime.
                Assert.Equal(new DateTime(2026, 1, 1, 10, 0, 0), createdAtUtc);
                Assert.NotNull(reconciledAtUtc);
            }
        }

        /// <summary>
        /// Counts every row in Payments, across all orders.
        /// </summary>
        private static int CountRows()
        {
            using (var db = new BrisaroPaymentDbContext())
            {
                return db.Payments.Count();
            }
        }
    }
}
