/*
 * Maps each payment action (pay, cancel or return, report) to an operation-type byte and sends it
 * through one UdpProvider created in the constructor. All real work goes through PassOperation. It
 * can start a PrintServer for the length of the UDP call, then turns the CommitResult status into
 * either success or a PaymentActionFailedException, and stores the card PAN in the payment
 * context. Public entry points log begin and end, rethrow PaymentActionFailedException unchanged,
 * and wrap any other exception in a new one with a generic message. The remaining interface hooks
 * are empty, return a fixed value or throw NotSupportedException.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using System;
using System.Diagnostics;
using ValtaRo.Helpers;
using ValtaRo.Properties;

namespace ValtaRo
{
    public class BrisaroPaymentProcessor : IPaymentProcessor
    {
        /// <summary>
        /// Shared by every operation. If the constructor fails it stays null, and the resulting
        /// NullReferenceException inside PassOperation is caught there and becomes a generic
        /// PaymentActionFailedException.
        /// </summary>
        private readonly UdpProvider _udpProvider;

        /// <summary>
        /// Operation codes passed both to UdpProvider.CommitOperation and to PrintServer.
        /// </summary>
        public const byte TypePay = 0;
        public const byte TypeRefund = 1;
        public const byte TypeCancel = 4;
        public const byte TypeCheckResult = 240;
        public const byte TypeRequestId = 241;

        /// <summary>
        /// A failure while creating the UDP provider is only logged, so the processor is still
        /// constructed.
        /// </summary>
        public BrisaroPaymentProcessor()
        {
            try
            {
                _udpProvider = new UdpProvider();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error in constructor PaymentProcessor", ex);
            }
        }

        /// <summary>
        /// Sends one operation and translates its result. A null context is allowed and simply
        /// skips storing the PAN. userData defaults to empty, and no caller here passes it.
        /// </summary>
        private void PassOperation(byte type, Guid transactionId, decimal sum, IReceiptPrinter printer, IPaymentDataContext context, string userData = "")
        {
            try
            {
                PluginContext.Log.InfoFormat("PassOperation BEGIN: transactionId = {0}", transactionId);

                CommitResult result;

                // With the custom print server enabled, the PrintServer is created before
                // CommitOperation and exists for the whole UDP exchange. It is stopped in finally,
                // so the listener is shut down even when CommitOperation throws.
                if (Settings.Default.BrisaroUseCustomPrintServer)
                {
                    var sp = Stopwatch.StartNew();

                    var printServer = new PrintServer(Settings.Default.BrisaroPrintServerPort, type, printer);
                    try
                    {
                        result = _udpProvider.CommitOperation(type, transactionId, sum, userData);
                    }
                    finally
                    {
                        printServer.StopListen();
                    }

                    sp.Stop();

                    // Timing is logged only when byte logging is on. For example, 2345 ms is
                    // divided by 1000m and rounded to three places, giving 2.345 sec.
                    if (Settings.Default.WriteByteLog)
                    {
                        PluginContext.Log.Info(string.Format(@"Elapsed time to Pay : {0} (sec)", Decimal.Round((sp.ElapsedMilliseconds / 1000m), 3)));
                    }
                }
                else
                {
                    result = _udpProvider.CommitOperation(type, transactionId, sum, userData);
                }

                PluginContext.Log.InfoFormat("PassOperation END response= {0}: transactionId = {1}", result, transactionId);

                // Only Unknown ("check the connection") and NotSuccess ("operation not performed")
                // raise an error. Every other status falls through and counts as success.
                switch (result.Status)
                {
                    case TransctionStatusEn.Unknown: throw new PaymentActionFailedException("Ошибка выполнения операции. Проверьте подключение.");
                    case TransctionStatusEn.NotSuccess: throw new PaymentActionFailedException("Операция не выполнена");
                }

                // The PAN becomes both the rollback data and the report info tagged "brisaro", but
                // only when a context was supplied and the PAN is non-empty.
                if (context != null && !string.IsNullOrEmpty(result.PanCard))
                {
                    context.SetRollbackData(result.PanCard);
                    context.SetInfoForReports(result.PanCard, "brisaro");
                }
            }
            catch (PaymentActionFailedException)
            {
                PluginContext.Log.WarnFormat("Not Success Operation with transactionId = {0}", transactionId);
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException("Ошибка выполнения операции");
            }
        }

        /// <summary>
        /// Delegates to PaySilently; operationService and viewManager are unused. order.Id is read
        /// here outside any try, so a null order throws NullReferenceException directly from Pay.
        /// </summary>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.InfoFormat("Pay BEGIN transactionId = {0}, orderId = {1}. Calling PaySilently.", transactionId, order.Id);
            PaySilently(sum, order, paymentItem, transactionId, pointOfSale, cashier, printer, context);
            PluginContext.Log.InfoFormat("Pay END transactionId = {0}, orderId = {1}. PaySilently called successfully.", transactionId, order.Id);
        }

        /// <summary>
        /// The interface supplies no transaction id, so a fresh random Guid is generated for the
        /// check-result request, sent with a zero sum.
        /// </summary>
        public void Report(IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            try
            {
                Guid transactionId = Guid.NewGuid();
                PluginContext.Log.InfoFormat("Report BEGIN transactionId = {0}", transactionId);
                PassOperation(TypeCheckResult, transactionId, Decimal.Zero, printer, context);
                PluginContext.Log.InfoFormat("Report END transactionId = {0}", transactionId);
            }
            catch (PaymentActionFailedException)
            {
                PluginContext.Log.InfoFormat("Not Success Operation with Report");
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException("Непредвиденная ошибка. Обратитесь к разработчику системы.");
            }
        }

        /// <summary>
        /// Sends TypeCancel with the caller's sum and transactionId. PassOperation converts all of
        /// its own errors into PaymentActionFailedException, so the generic catch below handles
        /// only failures outside that call.
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                PluginContext.Log.InfoFormat("({0}) EmergencyCancelPayment BEGIN transactionId = {1}", DateTime.Now.ToLongTimeString(), transactionId);
                PassOperation(TypeCancel, transactionId, sum, printer, context);
                PluginContext.Log.InfoFormat("({0}) EmergencyCancelPayment END transactionId = {1}", DateTime.Now.ToLongTimeString(), transactionId);
            }
            catch (PaymentActionFailedException)
            {
                PluginContext.Log.InfoFormat("Not Success Operation with transactionId = {0}", transactionId);
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException("Непредвиденная ошибка. Обратитесь к разработчику системы.");
            }
        }

        /// <summary>
        /// Uses the same TypeCancel code as EmergencyCancelPayment, so a return and an emergency
        /// cancel produce identical requests through PassOperation.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                PluginContext.Log.InfoFormat("(ReturnPayment BEGIN transactionId = {0}, orderId = {1}", transactionId, orderId);
                PassOperation(TypeCancel, transactionId, sum, printer, context);
                PluginContext.Log.InfoFormat("ReturnPayment END transactionId = {0}, orderId = {1}", transactionId, orderId);
            }
            catch (PaymentActionFailedException)
            {
                PluginContext.Log.InfoFormat("Not Success Operation with transactionId = {0}", transactionId);
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException("Непредвиденная ошибка. Обратитесь к разработчику системы.");
            }
        }

        /// <summary>
        /// No-op: nothing is collected before payment.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// No-op: adding a payment triggers no operation; the charge happens in PaySilently.
        /// </summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        // Предварительная оплата (этапа "предчек") позволяет осуществить оплату до его печати.
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Always allows editing, so prepayment at the pre-check stage is never blocked.
            return true;
        }

        // Возврат без привязки к счёту
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            // Returns not tied to an order are rejected outright.
            throw new NotSupportedException();
        }

        // Вызывается, когда платёж тихой оплаты добавлен к счёту
        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            // order.Id is logged inside the try, so a null order here surfaces as the generic
            // PaymentActionFailedException.
            try
            {
                PluginContext.Log.InfoFormat("PaySilently BEGIN transactionId = {0}, orderId = {1}", transactionId, order.Id);
                PassOperation(TypePay, transactionId, sum, printer, context);
                PluginContext.Log.InfoFormat("PaySilently END transactionId = {0}, orderId = {1}", transactionId, order.Id);
            }
            catch (PaymentActionFailedException)
            {
                PluginContext.Log.InfoFormat("Not Success Operation with transactionId = {0}, orderId = {1}", transactionId, order.Id);
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException("Непредвиденная ошибка. Обратитесь к разработчику системы.");
            }
        }

        /// <summary>
        /// Reuses the interactive cancel with a null viewManager, which that path never reads.
        /// </summary>
        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            EmergencyCancelPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
        }

        // Вызывается при добавлении суммы тихой оплаты к счёту. Если тихая оплата не предусматривается,
        // то метод должен всегда возвращать false.
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            // Always true, so silent payment is offered for any sum, order and context, including
            // a zero sum.
            return true;
        }

        /// <summary>
        /// The key identifying this processor is fixed; the display name follows.
        /// </summary>
        public string PaymentSystemKey => "brisaro_v2";
        public string PaymentSystemName => "Brisaro";
    }
}
