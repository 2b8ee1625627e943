/*
 * Drives a Brisaro card terminal behind the host's IPaymentProcessor interface. Payments,
 * reconciliation, cancels and refunds each become one terminal operation through PassOperation,
 * and every failure reaches the host as PaymentActionFailedException. After a payment,
 * SavePaymentStoredData writes the transaction id, card, bank id and rollback reference into the
 * payment context and a repository. Returns read that data back and let ExecuteReturnWithStrategy
 * choose between cancelling the original transaction (0x04) and issuing a new refund (0x01).
 * Report (0xF0) marks reconciliation in the session state and the repository, which changes that
 * choice for payments made before it. Several host callbacks only log.
 */
using System;
using System.Diagnostics;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using ValtaRo.Configuration;
using ValtaRo.Helpers;
using ValtaRo.Models;
using ValtaRo.Services.BrisaroPayments;

namespace ValtaRo.Services
{
    /// <summary>
    /// Процессор оплаты Brisaro
    /// </summary>
    internal sealed class BrisaroPaymentProcessor : IPaymentProcessor
    {
        /// <summary>
        /// The dependencies are stored exactly as passed to the constructor; no method replaces
        /// them, so all calls share the same terminal client, repository, resolution service,
        /// settings and logger.
        /// </summary>
        private readonly IBrisaroTerminalClient _terminalClient;
        private readonly IBrisaroPaymentRepository _paymentRepository;
        private readonly IBrisaroPaymentResolutionService _paymentResolutionService;
        private readonly IBrisaroPluginSettings _settings;
        private readonly IPluginLogger _logger;

        /// <summary>
        /// Создает процессор оплаты
        /// </summary>
        public BrisaroPaymentProcessor(
            IBrisaroTerminalClient terminalClient,
            IBrisaroPaymentRepository paymentRepository,
            IBrisaroPaymentResolutionService paymentResolutionService,
            IBrisaroPluginSettings settings,
            IPluginLogger logger)
        {
            // There are no null checks here, so a missing dependency only fails later, at its
            // first use inside a call.
            _terminalClient = terminalClient;
            _paymentRepository = paymentRepository;
            _paymentResolutionService = paymentResolutionService;
            _settings = settings;
            _logger = logger;
        }

        /// <summary>
        /// Выполняет операцию с терминалом
        /// </summary>
        private CommitResult PassOperation(byte type, Guid transactionId, decimal sum, IReceiptPrinter printer, string userData = "")
        {
            try
            {
                // The type byte is logged as two hex digits, for example 0 becomes 0x00 and 240
                // becomes 0xF0, which matches how the callers write the operation codes.
                _logger.Info($"PassOperation BEGIN: type = 0x{type:X2}, transactionId = {transactionId}, sum = {sum}, usePrintServer = {_settings.BrisaroUseCustomPrintServer}");
                CommitResult commitResult;
                // With a custom print server, that server is open for the whole terminal call, and
                // it is the second source of a rollback reference.
                if (_settings.BrisaroUseCustomPrintServer)
                {
                    var stopwatch = Stopwatch.StartNew();
                    // The using block disposes the print server even when CommitOperation throws;
                    // StopListen is reached only when the commit returns.
                    using (var printServer = new PrintServer(_settings.BrisaroPrintServerPort, type, printer, _settings, _logger))
                    {
                        commitResult = _terminalClient.CommitOperation(type, transactionId, sum, userData);
                        // A reference returned by the terminal takes precedence, and the print
                        // server's reference fills the gap only when the response has none or an
                        // empty one.
                        if (string.IsNullOrEmpty(commitResult.RollbackReference))
                        {
                            commitResult.RollbackReference = printServer.RollbackReference;
                        }
                        printServer.StopListen();
                    }
                    stopwatch.Stop();

                    if (_settings.WriteByteLog)
                    {
                        // The stopwatch covers print-server setup, the commit and disposal. For
                        // example, 1234 ms is logged as 1.234 seconds, rounded to three decimals.
                        _logger.Info($"Elapsed time to Pay : {decimal.Round(stopwatch.ElapsedMilliseconds / 1000m, 3)} (sec)");
                    }
                }
                else
                {
                    commitResult = _terminalClient.CommitOperation(type, transactionId, sum, userData);
                }
                _logger.Info($"PassOperation END response= {commitResult}: transactionId = {transactionId}");

                // Only Unknown and NotSuccess are treated as failures; every other status,
                // including any added to the enum later, is returned to the caller as success.
                switch (commitResult.Status)
                {
                    case TransctionStatusEn.Unknown:
                        throw new PaymentActionFailedException("Ошибка выполнения операции. Проверьте подключение.");
                    case TransctionStatusEn.NotSuccess:
                        throw new PaymentActionFailedException("Операция не выполнена");
                    default:
                        return commitResult;
                }
            }
            catch (PaymentActionFailedException)
            {
                _logger.Warn($"Not Success Operation with transactionId = {transactionId}");
                throw;
            }
            catch (Exception exc)
            {
                _logger.Error(exc.ToString());
                throw new PaymentActionFailedException("Ошибка выполнения операции");
            }
        }

        /// <summary>
        /// Сохраняет данные Brisaro для последующего возврата
        /// </summary>
        private void SavePaymentStoredData(
            Guid transactionId,
            CommitResult response,
            decimal sum,
            IPaymentDataContext context,
            IOrder order,
            IPaymentItem paymentItem)
        {
            _logger.Info($"SavePaymentStoredData BEGIN: transactionId = {transactionId}, orderId = {order?.Id}, orderNumber = {order?.Number}, sum = {sum}");

            // Without a context nothing is stored at all, not even in the repository, so a later
            // return can only rely on the resolution service or on the bare transaction id.
            if (context == null)
            {
                _logger.Warn("SavePaymentStoredData: context is null, rollback and DB save skipped");
                return;
            }

            // The null-conditional reads let a null response still produce stored data that holds
            // only the transaction id.
            var storedData = BrisaroPaymentDataHelper.CreateStoredData(transactionId, response?.PanCard, response?.BankId, response?.RollbackReference);
            var serializedData = BrisaroPaymentDataHelper.Serialize(storedData);
            // Rollback data goes into the context first, so it survives even when the repository
            // save below is skipped or throws.
            context.SetRollbackData(serializedData);
            _logger.Info($"SavePaymentStoredData: rollback data written, length = {serializedData?.Length ?? 0}");

            if (!string.IsNullOrEmpty(response?.PanCard))
            {
                context.SetInfoForReports(response.PanCard, "brisaro");
                _logger.Info("SavePaymentStoredData: pan card written to reports");
            }

            // The repository row needs the order id and number, the payment item id and the
            // payment type id; if any of these is missing, only the context keeps the data.
            if (order == null || paymentItem == null || paymentItem.Type == null)
            {
                _logger.Warn($"SavePaymentStoredData: DB save skipped (order = {order != null}, paymentItem = {paymentItem != null}, paymentType = {paymentItem?.Type != null})");
                return;
            }

            _logger.Info($"SavePaymentStoredData: saving to SQLite, paymentTypeId = {paymentItem.Type.Id}, paymentItemId = {paymentItem.Id}");
            // The sum stored here is the amount passed to the terminal, not paymentItem.Sum.
            _paymentRepository.Save(order.Id, paymentItem.Type.Id, paymentItem.Id, order.Number, sum, storedData);
            _logger.Info($"SavePaymentStoredData END: transactionId = {transactionId}, orderId = {order.Id}, paymentItemId = {paymentItem.Id}");
        }

        /// <summary>
        /// Выполняет возврат
        /// </summary>
        private void ExecuteReturn(
            decimal sum,
            Guid transactionId,
            byte operationType,
            IReceiptPrinter printer,
            string operationName,
            string userData = "")
        {
            try
            {
                // Shared wrapper for every cancel and refund; operationName is used only to label
                // log lines.
                _logger.Info($"{operationName} BEGIN transactionId = {transactionId}, sum = {sum}, operationType = 0x{operationType:X2}");
                // The commit result is discarded, because a return only has to succeed or throw.
                PassOperation(operationType, transactionId, sum, printer, userData);
                _logger.Info($"{operationName} END transactionId = {transactionId}");
            }
            catch (PaymentActionFailedException)
            {
                _logger.Info($"{operationName} failed, transactionId = {transactionId}");
                throw;
            }
            catch (Exception exc)
            {
                _logger.Error(exc.ToString());
                throw new PaymentActionFailedException("Непредвиденная ошибка. Обратитесь к разработчику системы.");
            }
        }

        /// <summary>
        /// Выполняет возврат по правилу:
        /// до сверки после оплаты — отменяем исходную операцию 0x04;
        /// после сверки — только возврат 0x01 с RollbackReference/TransactionID.
        /// </summary>
        private void ExecuteReturnWithStrategy(
            decimal sum,
            BrisaroPaymentStoredData storedData,
            DateTime? createdAtUtc,
            DateTime? reconciledAtUtc,
            IReceiptPrinter printer,
            string operationName)
        {
            // In refund mode the original transaction is not contacted; the refund gets a new id
            // and refers to the original only through userData. If GetRefundUserData finds no
            // reference, it throws before the terminal is called.
            if (RequiresRefund(createdAtUtc, reconciledAtUtc))
            {
                var refundTransactionId = Guid.NewGuid();
                var userData = GetRefundUserData(storedData);
                _logger.Info($"{operationName}: refund mode, originalTransactionId = {storedData.TransactionId}, transactionId = {refundTransactionId}");
                ExecuteReturn(sum, refundTransactionId, 0x01, printer, operationName, userData);
                return;
            }

            // In cancel mode any PaymentActionFailedException triggers exactly one refund attempt,
            // including generic errors wrapped by PassOperation, not only a refused cancel. If the
            // refund also fails, or no refund data exists, that exception propagates.
            try
            {
                ExecuteReturn(sum, storedData.TransactionId, 0x04, printer, operationName);
            }
            catch (PaymentActionFailedException)
            {
                // Защита на случай рассинхронизации сессии, например плагин был обновлен после старой оплаты/сверки:
                // если Cancel отказан, повторяем как возврат по RollbackReference/TransactionID.
                _logger.Info($"{operationName}: cancel rejected, retrying as refund for transactionId = {storedData.TransactionId}");
                var fallbackRefundId = Guid.NewGuid();
                ExecuteReturn(sum, fallbackRefundId, 0x01, printer, operationName, GetRefundUserData(storedData));
            }
        }

        /// <summary>
        /// Определяет, нужен ли возврат Type 0x01 вместо отмены исходной транзакции.
        /// </summary>
        private static bool RequiresRefund(DateTime? createdAtUtc, DateTime? reconciledAtUtc)
        {
            // A reconciliation timestamp from the repository decides the case by itself. Otherwise
            // the in-process session state is asked whether a reconciliation happened after the
            // payment was created. When both values are null, as on the rollback-data path, the
            // result is false and a cancel is attempted first.
            if (reconciledAtUtc.HasValue)
            {
                return true;
            }

            return createdAtUtc.HasValue && BrisaroSessionState.WasReconciledAfter(createdAtUtc.Value);
        }

        /// <summary>
        /// Данные для первого блока возврата: RollbackReference или BANK_ID + PanCard.
        /// </summary>
        private static string GetRefundUserData(BrisaroPaymentStoredData storedData)
        {
            // A rollback reference wins over the bank id and card pair; surrounding whitespace is
            // trimmed.
            if (!string.IsNullOrWhiteSpace(storedData?.RollbackReference))
            {
                return storedData.RollbackReference.Trim();
            }

            if (!string.IsNullOrWhiteSpace(storedData?.BankId) && !string.IsNullOrWhiteSpace(storedData?.PanCard))
            {
                // Only the first 8 bytes of Guid.ToByteArray are used, and their first groups are
                // little-endian. For example, 00112233-4455-6677-8899-aabbccddeeff gives
                // "3322110055447766", so the userData becomes "3322110055447766 00 1 " followed by
                // the trimmed bank id, a space and the trimmed card value.
                var transactionIdHex = BitConverter.ToString(storedData.TransactionId.ToByteArray(), 0, 8).Replace("-", string.Empty).ToLowerInvariant();
                return $"{transactionIdHex} 00 1 {storedData.BankId.Trim()} {storedData.PanCard.Trim()}";
            }

            // Reached when stored data is null or lacks both a rollback reference and a complete
            // bank id and card pair, for example data rebuilt from a transaction id alone.
            throw new PaymentActionFailedException("Не найдены данные исходной операции для возврата после сверки.");
        }

        /// <summary>
        /// Пытается получить данные оплаты из БД или rollback-данных
        /// </summary>
        private bool TryResolveStoredData(Guid? orderId, Guid paymentTypeId, IPaymentDataContext context, out BrisaroPaymentStoredData storedData, out DateTime? createdAtUtc, out DateTime? reconciledAtUtc)
        {
            // The outputs are reset first, so each failed lookup step below leaves nulls for the
            // caller.
            storedData = null;
            createdAtUtc = null;
            reconciledAtUtc = null;

            // Lookup order matters: only the repository supplies the created and reconciled
            // timestamps. The two later sources leave both null, which makes RequiresRefund choose
            // a cancel first.
            if (orderId.HasValue && _paymentRepository.TryGetStoredData(orderId.Value, paymentTypeId, out storedData, out createdAtUtc, out reconciledAtUtc))
            {
                return true;
            }

            // An entry that deserializes but holds an empty transaction id is treated as missing,
            // and the lookup falls through.
            if (context != null && BrisaroPaymentDataHelper.TryDeserialize(context.GetRollbackData(), out storedData) && storedData.TransactionId != Guid.Empty)
            {
                return true;
            }

            if (orderId.HasValue && _paymentResolutionService.TryResolveTransactionId(orderId.Value, paymentTypeId, out var transactionId))
            {
                // Data built here holds only the transaction id, so a cancel can be tried, but a
                // fallback refund will throw in GetRefundUserData.
                storedData = new BrisaroPaymentStoredData { TransactionId = transactionId };
                return true;
            }

            return false;
        }

        /// <summary>
        /// Определяет transaction id оплаты
        /// </summary>
        private bool TryResolveTransactionId(Guid? orderId, Guid paymentTypeId, Guid transactionId, IPaymentDataContext context, out Guid resolvedTransactionId)
        {
            // A non-empty transaction id from the host is used as is, without checking it against
            // the stored data.
            resolvedTransactionId = transactionId;
            _logger.Info($"TryResolveTransactionId (processor): orderId = {orderId}, paymentTypeId = {paymentTypeId}, inputTransactionId = {transactionId}");

            if (resolvedTransactionId != Guid.Empty)
            {
                _logger.Info($"TryResolveTransactionId (processor): using input transactionId = {resolvedTransactionId}");
                return true;
            }

            if (context != null)
            {
                var rollbackData = context.GetRollbackData();
                _logger.Debug($"TryResolveTransactionId (processor): rollback data length = {rollbackData?.Length ?? 0}");
                if (BrisaroPaymentDataHelper.TryDeserialize(rollbackData, out var storedData) && storedData.TransactionId != Guid.Empty)
                {
                    resolvedTransactionId = storedData.TransactionId;
                    _logger.Info($"TryResolveTransactionId (processor): source = rollback_data, transactionId = {resolvedTransactionId}");
                    return true;
                }
                _logger.Debug("TryResolveTransactionId (processor): rollback data empty or invalid");
            }
            else
            {
                _logger.Debug("TryResolveTransactionId (processor): context is null");
            }

            // When the order id is missing, the output still holds the input value, which at this
            // point is Guid.Empty.
            if (!orderId.HasValue)
            {
                _logger.Warn("TryResolveTransactionId (processor): orderId is null, cannot resolve");
                return false;
            }

            if (_paymentResolutionService.TryResolveTransactionId(orderId.Value, paymentTypeId, out resolvedTransactionId))
            {
                return true;
            }

            _logger.Warn($"TryResolveTransactionId (processor): FAILED for orderId = {orderId}, paymentTypeId = {paymentTypeId}");
            return false;
        }

        /// <summary>
        /// Оплата
        /// </summary>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Interactive payment shares the same terminal call and storage as the silent path;
            // the operation service and view manager are not used.
            _logger.Info($"Pay BEGIN transactionId = {transactionId}, orderId = {order.Id}. Calling PaySilently.");
            PaySilently(sum, order, paymentItem, transactionId, pointOfSale, cashier, printer, context);
            _logger.Info($"Pay END transactionId = {transactionId}, orderId = {order.Id}. PaySilently called successfully.");
        }

        /// <summary>
        /// Сверка итогов
        /// </summary>
        public void Report(IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            try
            {
                // Reconciliation is not tied to any payment, so it runs under a new transaction id
                // with a zero sum.
                var transactionId = Guid.NewGuid();
                _logger.Info($"Report BEGIN transactionId = {transactionId}");
                PassOperation(0xF0, transactionId, 0, printer);
                // Both marks are set only after the terminal accepts the reconciliation. They feed
                // RequiresRefund through WasReconciledAfter and the repository's reconciled
                // timestamp, so later returns of earlier payments become refunds.
                BrisaroSessionState.MarkReconciliationCompleted();
                _paymentRepository.MarkAllAsReconciled();
                _logger.Info($"Report END transactionId = {transactionId}");
            }
            catch (PaymentActionFailedException)
            {
                _logger.Info("Not Success Operation with Report");
                throw;
            }
            catch (Exception exc)
            {
                _logger.Error(exc.ToString());
                throw new PaymentActionFailedException("Непредвиденная ошибка. Обратитесь к разработчику системы.");
            }
        }

        /// <summary>
        /// Аварийная отмена
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            _logger.Info($"({DateTime.Now.ToLongTimeString()}) EmergencyCancelPayment BEGIN transactionId = {transactionId}");
            // An emergency cancel always sends 0x04 for the host's transaction id, with no lookup
            // and no fallback refund.
            ExecuteReturn(sum, transactionId, 0x04, printer, "EmergencyCancelPayment");
            _logger.Info($"({DateTime.Now.ToLongTimeString()}) EmergencyCancelPayment END transactionId = {transactionId}");
        }

        /// <summary>
        /// Возврат платежа
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            _logger.Info($"ReturnPayment BEGIN transactionId = {transactionId}, orderId = {orderId}, sum = {sum}, paymentTypeId = {paymentTypeId}");
            // The result is ignored, and transactionId is overwritten with whatever the resolver
            // produced, which may still be Guid.Empty.
            TryResolveTransactionId(orderId, paymentTypeId, transactionId, context, out transactionId);

            // Three cases. A repository row returns with its real timestamps. Otherwise, rollback
            // data in the context goes through the strategy with null timestamps, meaning a cancel
            // with a refund fallback. Otherwise, a plain cancel is sent for the resolved id.
            if (orderId.HasValue && _paymentRepository.TryGetStoredData(orderId.Value, paymentTypeId, out var storedData, out var createdAtUtc, out var reconciledAtUtc))
            {
                ExecuteReturnWithStrategy(sum, storedData, createdAtUtc, reconciledAtUtc, printer, "ReturnPayment");
            }
            else if (BrisaroPaymentDataHelper.TryDeserialize(context?.GetRollbackData(), out storedData))
            {
                // Строки в БД нет — отмена найденной транзакции, при отказе возврат по rollback-данным.
                storedData.TransactionId = transactionId;
                // The stored transaction id is replaced by the resolved one before the cancel,
                // while the stored reference, bank id and card are kept for the fallback refund.
                ExecuteReturnWithStrategy(sum, storedData, null, null, printer, "ReturnPayment");
            }
            else
            {
                // Fallback для старых платежей — пробуем как отмену транзакции (0x04).
                ExecuteReturn(sum, transactionId, 0x04, printer, "ReturnPayment");
            }

            // The logged id is the resolved one, not the id the host passed in.
            _logger.Info($"ReturnPayment END transactionId = {transactionId}, orderId = {orderId}");
        }

        /// <summary>
        /// Сбор данных для проведения оплаты
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // No data is collected here; the call is only logged.
            _logger.Info($"CollectData: orderId = {orderId}, paymentTypeId = {paymentTypeId}");
        }

        /// <summary>
        /// Вызывается перед окончательным принятием заказа оплаты и перед печатью чека
        /// </summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Logs only. Unlike OnPaymentDeleting, order and paymentItem are dereferenced directly
            // here.
            _logger.Info($"OnPaymentAdded: orderId = {order.Id}, orderNumber = {order.Number}, paymentItemId = {paymentItem.Id}, paymentTypeId = {paymentItem.Type?.Id}, sum = {paymentItem.Sum}");
        }

        /// <summary>
        /// Выполняется перед оплатой в заказе
        /// </summary>
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            _logger.Info($"OnPreliminaryPaymentEditing: orderId = {order.Id}, paymentItemId = {paymentItem.Id}, sum = {paymentItem.Sum}");
            // Always returns true, so the host may go on editing the payment.
            return true;
        }

        /// <summary>
        /// Возврат платежа без заказа
        /// </summary>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            _logger.Info($"ReturnPaymentWithoutOrder BEGIN sum = {sum}, orderId = {orderId}, paymentTypeId = {paymentTypeId}");
            try
            {
                if (orderId.HasValue)
                {
                    // There is no context on this path, so TryResolveStoredData skips the
                    // rollback-data step and relies on the repository, then the resolution
                    // service.
                    if (!TryResolveStoredData(orderId, paymentTypeId, context: null, out var storedData, out var createdAtUtc, out var reconciledAtUtc))
                    {
                        throw new PaymentActionFailedException("Не удалось найти данные оплаты Brisaro для возврата. Оплата могла быть проведена до обновления плагина.");
                    }

                    ExecuteReturnWithStrategy(sum, storedData, createdAtUtc, reconciledAtUtc, printer, "ReturnPaymentWithoutOrder");
                }
                else
                {
                    // Возврат без заказа — TypeRefund с новым uuid, передаём пустой userData
                    var transactionId = Guid.NewGuid();
                    // Without an order there is nothing to look up; the refund uses a new id and
                    // an empty userData.
                    _logger.Info($"ReturnPaymentWithoutOrder: orderId is null, using TypeRefund with new transactionId = {transactionId}");
                    ExecuteReturn(sum, transactionId, 0x01, printer, "ReturnPaymentWithoutOrder");
                }
                _logger.Info($"ReturnPaymentWithoutOrder END orderId = {orderId}");
            }
            catch (PaymentActionFailedException)
            {
                // Rethrown without logging, since ExecuteReturn and the strategy already log
                // failures.
                throw;
            }
            catch (Exception exc)
            {
                _logger.Error(exc.ToString());
                throw new PaymentActionFailedException("Непредвиденная ошибка. Обратитесь к разработчику системы.");
            }
        }

        /// <summary>
        /// Оплата без участия пользователя
        /// </summary>
        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            try
            {
                _logger.Info($"PaySilently BEGIN transactionId = {transactionId}, orderId = {order.Id}, orderNumber = {order.Number}, sum = {sum}, paymentTypeId = {paymentItem.Type?.Id}");
                // A payment uses operation type 0x00 with the host's transaction id; that same id
                // is stored so later returns can cancel it.
                var commitResponse = PassOperation(0x00, transactionId, sum, printer);
                // Storage runs only after the terminal succeeds. If it throws, the host still sees
                // a failed payment, even though the terminal already committed.
                SavePaymentStoredData(transactionId, commitResponse, sum, context, order, paymentItem);
                _logger.Info($"PaySilently END transactionId = {transactionId}, orderId = {order.Id}");
            }
            catch (PaymentActionFailedException)
            {
                _logger.Info($"Not Success Operation with transactionId = {transactionId}, orderId = {order.Id}");
                throw;
            }
            catch (Exception exc)
            {
                _logger.Error(exc.ToString());
                throw new PaymentActionFailedException("Непредвиденная ошибка. Обратитесь к разработчику системы.");
            }
        }

        /// <summary>
        /// Аварийная отмена без участия пользователя
        /// </summary>
        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            _logger.Info($"({DateTime.Now.ToLongTimeString()}) EmergencyCancelPaymentSilently BEGIN transactionId = {transactionId}");
            // Same as EmergencyCancelPayment: an unconditional 0x04 cancel for the given
            // transaction id.
            ExecuteReturn(sum, transactionId, 0x04, printer, "EmergencyCancelPaymentSilently");
            _logger.Info($"({DateTime.Now.ToLongTimeString()}) EmergencyCancelPaymentSilently END transactionId = {transactionId}");
        }

        /// <summary>
        /// Проверка возможности оплаты без пользователя
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            // Always reports true; the sum, order and context are not checked.
            _logger.Debug($"CanPaySilently: sum = {sum}, orderId = {orderId}, paymentTypeId = {paymentTypeId}, result = true");
            return true;
        }

        /// <summary>
        /// Удаление оплаты
        /// </summary>
        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Null-conditional access here means a null order or item only produces empty values
            // in the log.
            _logger.Info($"OnPaymentDeleting: orderId = {order?.Id}, paymentItemId = {paymentItem?.Id}, sum = {paymentItem?.Sum}");
        }

        /// <summary>
        /// Возврат без участия пользователя
        /// </summary>
        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            _logger.Info($"ReturnPaymentSilently BEGIN transactionId = {transactionId}, orderId = {orderId}, sum = {sum}");
            // Mirrors ReturnPayment. The resolver's boolean result is ignored, and the resolved id
            // replaces the one passed in.
            TryResolveTransactionId(orderId, paymentTypeId, transactionId, context, out transactionId);

            // Same three cases as ReturnPayment: repository row with timestamps, rollback data
            // with null timestamps, or a plain cancel.
            if (orderId.HasValue && _paymentRepository.TryGetStoredData(orderId.Value, paymentTypeId, out var storedData, out var createdAtUtc, out var reconciledAtUtc))
            {
                ExecuteReturnWithStrategy(sum, storedData, createdAtUtc, reconciledAtUtc, printer, "ReturnPaymentSilently");
            }
            else if (BrisaroPaymentDataHelper.TryDeserialize(context?.GetRollbackData(), out storedData))
            {
                // Строки в БД нет — отмена найденной транзакции, при отказе возврат по rollback-данным.
                storedData.TransactionId = transactionId;
                ExecuteReturnWithStrategy(sum, storedData, null, null, printer, "ReturnPaymentSilently");
            }
            else
            {
                // Fallback для старых платежей — отмена транзакции (0x04).
                ExecuteReturn(sum, transactionId, 0x04, printer, "ReturnPaymentSilently");
            }
            _logger.Info($"ReturnPaymentSilently END transactionId = {transactionId}, orderId = {orderId}");
        }

        /// <summary>
        /// Fixed key and display name reported to the host through IPaymentProcessor.
        /// </summary>
        public string PaymentSystemKey => "brisaro_v2";
        public string PaymentSystemName => "Brisaro";
    }
}
