/*
 * Drives the registered payment system end to end. PluginHost creates the plug-in, takes the
 * single payment system it registered with the operation service, and pays orders against a
 * terminal listening on loopback. TerminalLog records each request with its type name, UN, sum in
 * hundredths, user data and answer. The tests cover paying, the reconciliation report, returns
 * before and after reconciliation, returns without an order, emergency cancels, hooks that must
 * not reach the terminal, and refused or unanswered operations. Assertions read the printed slips,
 * the cashier notifications, the rollback data left in the PaymentDataContext and the terminal
 * log.
 */
using System;
using Resto.Front.Api;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Host;
using ValtaRo.Helpers;
using ValtaRo.Properties;
using ValtaRo.Services;
using ValtaRo.Services.BrisaroPayments;
using Xunit;

namespace ValtaRo.Tests
{
    /// <summary>
    /// Each operation of the payment system, through the plug-in's start and the terminal stand-in.
    /// </summary>
    public class PaymentOperationTests
    {
        [Fact]
        public void Pay_PrintsSlipsHandsBackRollbackDataAndIsFoundByALaterReturn()
        {
            using (var host = new PluginHost())
            {
                var payment = host.Pay(25.50m);

                // A payment prints two slips, a client copy and a bank copy.
                Assert.Contains(host.Slips, s => s.Contains("ОПЛАТА") && s.Contains("КОПИЯ КЛИЕНТА"));
                Assert.Contains(host.Slips, s => s.Contains("ОПЛАТА") && s.Contains("КОПИЯ БАНКА"));
                // The terminal's prompt for the card reaches the cashier as a notification.
                Assert.Contains("Приложите или вставьте карту", host.Operations.Notifications);
                // The sum is sent in hundredths: 25.50 is logged as sum=2550.
                Assert.Contains(PluginHost.Request("ОПЛАТА", payment.TransactionId) + " sum=2550", host.TerminalLog.ToString());
                // The rollback data handed back through the context is stored data for this same
                // transaction. It carries a twelve-digit rollback reference, and its masked PAN is
                // also given as InfoForReports.
                Assert.True(BrisaroPaymentDataHelper.TryDeserialize(payment.Context.RollbackData, out var stored));
                Assert.Equal(payment.TransactionId, stored.TransactionId);
                Assert.Matches("^[0-9]{12}$", stored.RollbackReference);
                Assert.Equal(stored.PanCard, payment.Context.InfoForReports);
                Assert.Contains("******", stored.PanCard);

                // A later run knows only the order, not as an active one: the payment is found in SQLite and cancelled.
                PluginContext.Operations = new OperationService();
                // The transaction id is Guid.Empty and the context is fresh, so only the stored
                // SQLite row can lead to the payment. No report has run yet, so the return is a
                // cancel of the original transaction.
                host.PaymentSystem.ReturnPayment(25.50m, payment.Order.Id, HostContext.Brisaro.Id, Guid.Empty, null, null, host.Printer, null, new PaymentDataContext());

                Assert.Contains(PluginHost.Request("ОТМЕНА", payment.TransactionId), host.TerminalLog.ToString());
                Assert.Contains(host.Slips, s => s.Contains("ОТМЕНА"));
            }
        }

        [Fact]
        public void Report_PrintsPeriodReportAndCheckListAndMarksStoredPaymentsReconciled()
        {
            using (var host = new PluginHost())
            {
                var payment = host.Pay(10m);

                // Report prints the period report with each operation's count and sum, then the
                // list of card slips.
                host.PaymentSystem.Report(null, host.Printer, new PaymentDataContext());

                Assert.Contains(host.Slips, s => s.Contains("СВЕРКА ИТОГОВ") && s.Contains("ОПЛАТА: 1, сумма 10.00"));
                Assert.Contains(host.Slips, s => s.Contains("РЕЕСТР КАРТ-ЧЕКОВ") && s.Contains("ОПЛАТА 10.00"));
                // After the report, the stored row of the earlier payment has a reconciliation
                // time.
                new BrisaroPaymentRepository(new BrisaroPluginLogger()).TryGetStoredData(payment.Order.Id, HostContext.Brisaro.Id, out _, out _, out var reconciledAtUtc);
                Assert.NotNull(reconciledAtUtc);
            }
        }

        [Fact]
        public void Return_BeforeReconciliationCancels_AfterItRefundsUnderANewIdWithTheRollbackReference()
        {
            using (var host = new PluginHost())
            {
                var first = host.Pay(25.50m);
                var second = host.Pay(10m);

                // The first payment is returned before any report, so it is cancelled under its
                // own UN.
                host.PaymentSystem.ReturnPayment(25.50m, first.Order.Id, HostContext.Brisaro.Id, first.TransactionId, null, null, host.Printer, null, first.Context);
                Assert.Contains(PluginHost.Request("ОТМЕНА", first.TransactionId), host.TerminalLog.ToString());

                host.PaymentSystem.Report(null, host.Printer, new PaymentDataContext());
                // After the report, the second payment is refunded. The refund request carries the
                // rollback reference as user data, and neither a cancel nor a refund is logged
                // under the original UN, so the refund goes out under another transaction.
                host.PaymentSystem.ReturnPaymentSilently(10m, second.Order.Id, HostContext.Brisaro.Id, second.TransactionId, null, null, host.Printer, second.Context);

                BrisaroPaymentDataHelper.TryDeserialize(second.Context.RollbackData, out var stored);
                Assert.Contains($"sum=1000 userData='{stored.RollbackReference}': success", host.TerminalLog.ToString());
                Assert.DoesNotContain(PluginHost.Request("ОТМЕНА", second.TransactionId), host.TerminalLog.ToString());
                Assert.DoesNotContain(PluginHost.Request("ВОЗВРАТ", second.TransactionId), host.TerminalLog.ToString());
            }
        }

        [Fact]
        public void Return_WhenTheTerminalRefusesTheCancel_IsRetriedAsRefund_FromSqliteOrTheRollbackData()
        {
            using (var host = new PluginHost())
            {
                var payment = host.Pay(7m);
                var unstored = host.Pay(8m);
                var unstoredSilent = host.Pay(9m);
                // reconciled at the terminal itself: the plug-in does not know
                host.Terminal.Reconcile();

                // The terminal has reconciled on its own, so it refuses the cancel the plug-in
                // tries first. The cashier is told the payment was in the reconciliation, and the
                // return is sent again as a refund with the rollback reference.
                host.PaymentSystem.ReturnPayment(7m, payment.Order.Id, HostContext.Brisaro.Id, payment.TransactionId, null, null, host.Printer, null, payment.Context);

                Assert.Contains(PluginHost.Request("ОТМЕНА", payment.TransactionId) + " sum=700 userData='': not success", host.TerminalLog.ToString());
                Assert.Contains(host.Operations.Notifications, n => n.Contains("вошла в сверку итогов"));
                BrisaroPaymentDataHelper.TryDeserialize(payment.Context.RollbackData, out var stored);
                Assert.Contains($"sum=700 userData='{stored.RollbackReference}': success", host.TerminalLog.ToString());

                // no order id, so no SQLite row: the refund takes the context's rollback data
                host.PaymentSystem.ReturnPayment(8m, null, HostContext.Brisaro.Id, unstored.TransactionId, null, null, host.Printer, null, unstored.Context);
                host.PaymentSystem.ReturnPaymentSilently(9m, null, HostContext.Brisaro.Id, unstoredSilent.TransactionId, null, null, host.Printer, unstoredSilent.Context);
                BrisaroPaymentDataHelper.TryDeserialize(unstored.Context.RollbackData, out stored);
                Assert.Contains($"sum=800 userData='{stored.RollbackReference}': success", host.TerminalLog.ToString());
                BrisaroPaymentDataHelper.TryDeserialize(unstoredSilent.Context.RollbackData, out stored);
                Assert.Contains($"sum=900 userData='{stored.RollbackReference}': success", host.TerminalLog.ToString());
            }
        }

        [Fact]
        public void ReturnWithoutOrder_CancelsTheStoredPayment_RefundsWithoutAnOrder_AndSaysWhenNothingIsStored()
        {
            using (var host = new PluginHost())
            {
                var payment = host.Pay(12m);

                // With the id of an order whose payment is stored, the return cancels that
                // payment's transaction.
                host.PaymentSystem.ReturnPaymentWithoutOrder(12m, payment.Order.Id, HostContext.Brisaro.Id, null, null, host.Printer, null);
                Assert.Contains(PluginHost.Request("ОТМЕНА", payment.TransactionId) + " sum=1200 userData='': success", host.TerminalLog.ToString());

                // Without an order id, a refund is sent under a new UN with empty user data: 5 is
                // logged as sum=500.
                host.PaymentSystem.ReturnPaymentWithoutOrder(5m, null, HostContext.Brisaro.Id, null, null, host.Printer, null);
                Assert.Matches("request ВОЗВРАТ UN=[0-9a-f]{16} sum=500 userData='': success", host.TerminalLog.ToString());

                // An order id with nothing stored gives no terminal request and ends in this
                // exception.
                var e = Assert.Throws<PaymentActionFailedException>(() =>
                    host.PaymentSystem.ReturnPaymentWithoutOrder(5m, Guid.NewGuid(), HostContext.Brisaro.Id, null, null, host.Printer, null));
                Assert.StartsWith("Не удалось найти данные оплаты Brisaro для возврата", e.Message);
            }
        }

        [Fact]
        public void EmergencyCancel_CancelsTheGivenTransaction()
        {
            using (var host = new PluginHost())
            {
                var first = host.Pay(3m);
                var second = host.Pay(4m);

                // Both the ordinary and the silent emergency cancel send a cancel of the given
                // transaction with empty user data.
                host.PaymentSystem.EmergencyCancelPayment(3m, first.Order.Id, HostContext.Brisaro.Id, first.TransactionId, null, null, host.Printer, null, first.Context);
                host.PaymentSystem.EmergencyCancelPaymentSilently(4m, second.Order.Id, HostContext.Brisaro.Id, second.TransactionId, null, null, host.Printer, second.Context);

                Assert.Contains(PluginHost.Request("ОТМЕНА", first.TransactionId) + " sum=300 userData='': success", host.TerminalLog.ToString());
                Assert.Contains(PluginHost.Request("ОТМЕНА", second.TransactionId) + " sum=400 userData='': success", host.TerminalLog.ToString());
            }
        }

        [Fact]
        public void HostHooks_AnswerAsIikoFrontExpects()
        {
            using (var host = new PluginHost())
            {
                var order = new Order { Id = Guid.NewGuid(), Number = 1 };
                var item = new PaymentItem { Id = Guid.NewGuid(), Type = HostContext.Brisaro, Sum = 1m };
                var context = new PaymentDataContext();

                // The key and name the payment system reports to the host.
                Assert.Equal("brisaro_v2", host.PaymentSystem.PaymentSystemKey);
                Assert.Equal("Brisaro", host.PaymentSystem.PaymentSystemName);
                Assert.True(host.PaymentSystem.CanPaySilently(1m, order.Id, HostContext.Brisaro.Id, context));
                Assert.True(host.PaymentSystem.OnPreliminaryPaymentEditing(order, item, null, host.Operations, host.Printer, null, context));
                host.PaymentSystem.CollectData(order.Id, HostContext.Brisaro.Id, null, host.Printer, null, context);
                host.PaymentSystem.OnPaymentAdded(order, item, null, host.Operations, host.Printer, null, context);
                host.PaymentSystem.OnPaymentDeleting(null, null, null, host.Operations, host.Printer, null, context);

                // None of these hooks sends a request to the terminal or leaves rollback data in
                // the context.
                Assert.Empty(host.TerminalLog.ToString());
                Assert.Null(context.RollbackData);
            }
        }

        [Fact]
        public void Failures_RefusedAndUnansweredOperationsEndInTheirMessages_AFinalAnswerOnTheLastAllowedRequestIsTaken()
        {
            using (var host = new PluginHost())
            {
                // The terminal refuses a zero sum, and the exception carries the terminal's
                // refusal message.
                var refused = Assert.Throws<PaymentActionFailedException>(() => host.Pay(0m));
                Assert.Equal("Операция не выполнена", refused.Message);

                // in progress on the first request, the success on the second and last allowed one
                Settings.Default["MaxCountRequest"] = 1;
                Settings.Default["BrisaroRequestDelay"] = 1000;
                try
                {
                    var payment = host.Pay(2m);
                    Assert.Contains(PluginHost.Request("ОПЛАТА", payment.TransactionId) + " sum=200 userData='': success", host.TerminalLog.ToString());
                }
                finally
                {
                    Settings.Default["MaxCountRequest"] = 80;
                    Settings.Default["BrisaroRequestDelay"] = 20;
                }

                // Once the terminal is disposed nothing answers, and the payment ends in the
                // message asking to check the connection.
                host.Terminal.Dispose();
                var unanswered = Assert.Throws<PaymentActionFailedException>(() => host.Pay(1m));
                Assert.Equal("Ошибка выполнения операции. Проверьте подключение.", unanswered.Message);
            }
        }
    }
}
