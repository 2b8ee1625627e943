/*
 * Checks the return rules of BrisaroPaymentProcessor with a recording client in place of the
 * terminal. Rows are seeded directly through the repository, so the tests can cover reconciled and
 * unreconciled payments, how the refund's user data is chosen, and which source supplies the
 * transaction id. The last test also runs in a time zone east of UTC.
 */
using System;
using System.Linq;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Host;
using ValtaRo.Configuration;
using ValtaRo.Helpers;
using ValtaRo.Models;
using ValtaRo.Services;
using ValtaRo.Services.BrisaroPayments;
using Xunit;

namespace ValtaRo.Tests
{
    /// <summary>
    /// The rules of a return: the refund's user data and where the transaction id is taken from.
    /// </summary>
    public class ReturnRulesTests
    {
        private static readonly Guid PaymentTypeId = HostContext.Brisaro.Id;

        /// <summary>
        /// The repository and the resolution service share one logger. The repository is handed
        /// back so that the tests can seed rows and mark them reconciled.
        /// </summary>
        private static BrisaroPaymentProcessor CreateProcessor(RecordingTerminalClient client, out BrisaroPaymentRepository repository)
        {
            var logger = new BrisaroPluginLogger();
            repository = new BrisaroPaymentRepository(logger);
            return new BrisaroPaymentProcessor(client, repository, new BrisaroPaymentResolutionService(repository, logger), new BrisaroPluginSettings(), logger);
        }

        [Fact]
        public void RefundAfterReconciliation_CarriesTheRollbackReference_ElseUnBankIdAndPan_ElseSaysWhatIsMissing()
        {
            using (var host = new HostContext())
            {
                var client = new RecordingTerminalClient();
                var processor = CreateProcessor(client, out var repository);
                var withReference = Guid.NewGuid();
                var withBankId = Guid.NewGuid();
                var withPanOnly = Guid.NewGuid();
                // Guid.ToByteArray puts the first three groups in reverse byte order, so the first
                // eight bytes give the UN 0d0c0b0a0f0e1110 that appears in the user data at the
                // end of this test.
                var transactionId = new Guid("0a0b0c0d-0e0f-1011-1213-141516171819");
                // The rollback reference is stored with surrounding spaces and is sent trimmed.
                repository.Save(withReference, PaymentTypeId, Guid.NewGuid(), 1, 5m, BrisaroPaymentDataHelper.CreateStoredData(Guid.NewGuid(), "411111******1111   ", "123456      ", " 987654321012 "));
                repository.Save(withBankId, PaymentTypeId, Guid.NewGuid(), 2, 5m, BrisaroPaymentDataHelper.CreateStoredData(transactionId, "411111******1111   ", "123456      "));
                repository.Save(withPanOnly, PaymentTypeId, Guid.NewGuid(), 3, 5m, BrisaroPaymentDataHelper.CreateStoredData(Guid.NewGuid(), "411111******1111   "));
                // All three rows now count as reconciled, so each return takes the refund path.
                repository.MarkAllAsReconciled();

                processor.ReturnPayment(5m, withReference, PaymentTypeId, Guid.Empty, null, null, host.Printer, null, null);
                processor.ReturnPaymentSilently(5m, withBankId, PaymentTypeId, transactionId, null, null, host.Printer, null);
                var e = Assert.Throws<PaymentActionFailedException>(() =>
                    processor.ReturnPayment(5m, withPanOnly, PaymentTypeId, Guid.Empty, null, null, host.Printer, null, null));

                // Only two requests are recorded, both with the refund type 0x01. The PAN-only
                // return throws before it reaches the terminal.
                Assert.Equal(new byte[] { 0x01, 0x01 }, client.Calls.Select(c => c.Type));
                Assert.Equal("987654321012", client.Calls[0].UserData);
                // With no rollback reference, the user data begins with the original UN in 16 hex
                // digits and ends with the bank id and PAN, with their padding trimmed.
                Assert.Equal("0d0c0b0a0f0e1110 00 1 123456 411111******1111", client.Calls[1].UserData);
                // The refund goes out under a new transaction id, not the original one.
                Assert.NotEqual(transactionId, client.Calls[1].TransactionId);
                Assert.Equal("Не найдены данные исходной операции для возврата после сверки.", e.Message);
            }
        }

        [Fact]
        public void TransactionId_IsTakenFromTheInputId_ThenRollbackData_ThenSqlite_ThenTheActiveOrdersCustomData()
        {
            using (var host = new HostContext())
            {
                var client = new RecordingTerminalClient();
                var processor = CreateProcessor(client, out var repository);
                var input = Guid.NewGuid();
                var fromRollbackData = Guid.NewGuid();
                var fromCustomData = Guid.NewGuid();
                var fromSqlite = Guid.NewGuid();
                var order = new Order { Id = Guid.NewGuid(), Number = 1 };
                order.Payments.Add(new PaymentItem
                {
                    Id = Guid.NewGuid(),
                    Type = HostContext.Brisaro,
                    AdditionalData = new ExternalPaymentItemAdditionalData { CustomData = Serialize(fromCustomData) }
                });
                host.Operations.AddOrder(order);
                var context = new PaymentDataContext { RollbackData = Serialize(fromRollbackData) };

                // The input id is used when it is set. With Guid.Empty the context's rollback data
                // is used next. With an empty context and no SQLite row yet, the id comes from the
                // custom data of the active order's payment item.
                processor.ReturnPayment(1m, order.Id, PaymentTypeId, input, null, null, host.Printer, null, context);
                processor.ReturnPayment(1m, order.Id, PaymentTypeId, Guid.Empty, null, null, host.Printer, null, context);
                processor.ReturnPayment(1m, order.Id, PaymentTypeId, Guid.Empty, null, null, host.Printer, null, new PaymentDataContext());

                Assert.Equal(new[] { input, fromRollbackData, fromCustomData }, client.Calls.Select(c => c.TransactionId));
                // Nothing is reconciled, so every return is a cancel of type 0x04.
                Assert.All(client.Calls, c => Assert.Equal(0x04, c.Type));

                repository.Save(order.Id, PaymentTypeId, Guid.NewGuid(), 1, 1m, BrisaroPaymentDataHelper.CreateStoredData(fromSqlite, null));
                // Once a row is saved, the resolver returns the SQLite id even though the active
                // order still has custom data, so SQLite comes before the custom data.
                Assert.True(new BrisaroPaymentResolutionService(repository, new BrisaroPluginLogger()).TryResolveTransactionId(order.Id, PaymentTypeId, out var resolved));
                Assert.Equal(fromSqlite, resolved);
            }
        }

        [Fact]
        public void AReconciledPaymentIsRefunded_AndOneStoredAfterTheSessionsReconciliationCancelled_EastOfUtcToo()
        {
            // On Unix, .NET takes the local zone from TZ. Clearing the cache makes
            // TimeZoneInfo.Local pick up the change, so local time here is ahead of UTC.
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
            TimeZoneInfo.ClearCachedData();
            try
            {
                using (var host = new HostContext())
                {
                    var client = new RecordingTerminalClient();
                    var processor = CreateProcessor(client, out var repository);
                    var before = Guid.NewGuid();
                    var after = Guid.NewGuid();
                    repository.Save(before, PaymentTypeId, Guid.NewGuid(), 1, 1m, BrisaroPaymentDataHelper.CreateStoredData(Guid.NewGuid(), "4111", "123456", "111"));
                    // The report is recorded as a call of type 0xF0 and marks the earlier row as
                    // reconciled.
                    processor.Report(null, host.Printer, null);
                    repository.Save(after, PaymentTypeId, Guid.NewGuid(), 2, 1m, BrisaroPaymentDataHelper.CreateStoredData(Guid.NewGuid(), "4111", "123456", "222"));

                    processor.ReturnPayment(1m, before, PaymentTypeId, Guid.Empty, null, null, host.Printer, null, null);
                    processor.ReturnPayment(1m, after, PaymentTypeId, Guid.Empty, null, null, host.Printer, null, null);

                    // The payment stored before the report is refunded (0x01) and the one stored
                    // after it is cancelled (0x04), even with local time ahead of UTC.
                    Assert.Equal(new byte[] { 0xF0, 0x01, 0x04 }, client.Calls.Select(c => c.Type));
                }
            }
            finally
            {
                // Unsets TZ and clears the cache again, so later tests use the machine's own zone.
                Environment.SetEnvironmentVariable("TZ", null);
                TimeZoneInfo.ClearCachedData();
            }
        }

        /// <summary>
        /// Builds stored data that holds only a transaction id. That is enough to be read back,
        /// since only data without an id is refused.
        /// </summary>
        private static string Serialize(Guid transactionId)
        {
            return BrisaroPaymentDataHelper.Serialize(new BrisaroPaymentStoredData { TransactionId = transactionId });
        }
    }
}
