/*
 * Runs a console host that loads the Brisaro plug-in and drives the payment processor it
 * registers. Main wires up the PluginContext services, constructs the plug-in so it registers
 * itself, then reads commands until quit or end of input. Execute parses each line and either
 * calls the processor directly or goes through Pay and Return, which build the order, item and
 * context the processor expects. Payments made in this run are kept by order number, so later
 * return, cancel and delete commands can pass back the same transaction id and data context.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Host;
using ValtaRo;

namespace FrontHost
{
    /// <summary>
    /// The host's part: starts the plug-in as iikoFront does and calls its payment system, one command a line.
    /// </summary>
    internal static class Program
    {
        private const string Usage = "commands: pay ORDER SUM | paysilent ORDER SUM | return ORDER SUM | returnsilent ORDER SUM | "
            + "refund SUM [ORDER] | cancel ORDER SUM | cancelsilent ORDER SUM | delete ORDER | report | quit";

        /// <summary>
        /// The only payment type the host uses; its Id is passed as the payment type id on every
        /// processor call.
        /// </summary>
        private static readonly PaymentType Brisaro = new PaymentType { Id = new Guid("b1150000-0000-0000-0000-000000000001"), Name = "Brisaro" };
        /// <summary>
        /// Keyed by order number and filled only by Pay, so it holds payments of this run; a second
        /// pay for the same number replaces the entry.
        /// </summary>
        private static readonly Dictionary<int, HostPayment> Payments = new Dictionary<int, HostPayment>();
        /// <summary>
        /// The same instance is installed as PluginContext.Operations and passed to processor calls
        /// as the operation service.
        /// </summary>
        private static readonly OperationService Operations = new OperationService();
        private static readonly ReceiptPrinter Printer = new ReceiptPrinter();
        /// <summary>
        /// Set once in Main after the plug-in has registered, and used by every command.
        /// </summary>
        private static IPaymentProcessor _paymentSystem;

        private static int Main(string[] args)
        {
            // The context must be filled before the plug-in is constructed, because its
            // constructor registers the payment system through PluginContext.Operations.
            PluginContext.Log = new ConsoleLog();
            PluginContext.Operations = Operations;
            // The first command-line argument names the data folder; with no arguments the folder
            // is "data".
            PluginContext.Integration = new IntegrationService(args.Length > 0 ? args[0] : "data");

            using (new BrisaroPlugin())
            {
                // Single throws unless exactly one payment system has been registered.
                _paymentSystem = Operations.PaymentSystems.Single();
                Console.WriteLine($"payment system {_paymentSystem.PaymentSystemName} ({_paymentSystem.PaymentSystemKey}) registered; data folder {PluginContext.Integration.GetDataStorageDirectoryPath()}");
                Console.WriteLine(Usage);
                string line;
                // The loop ends on end of input, when ReadLine returns null, or on a line that is
                // "quit" apart from surrounding spaces.
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 0)
                    {
                        continue;
                    }
                    try
                    {
                        Execute(words);
                    }
                    catch (PaymentActionFailedException e)
                    {
                        Console.WriteLine($"{words[0]} failed: {e.Message}");
                    }
                    catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
                    {
                        Console.WriteLine(Usage);
                    }
                }
            }
            return 0;
        }

        private static void Execute(string[] words)
        {
            switch (words[0])
            {
                case "pay":
                case "paysilent":
                    // For example, "pay 42 12.50" pays 12.50 on order 42 through the interactive
                    // path.
                    Pay(int.Parse(words[1]), ParseSum(words[2]), words[0] == "paysilent");
                    break;
                case "return":
                case "returnsilent":
                case "cancel":
                case "cancelsilent":
                    Return(words[0], int.Parse(words[1]), ParseSum(words[2]));
                    break;
                case "refund":
                    // The order number is optional; without it the refund is made with a null
                    // order id.
                    Guid? orderId = words.Length > 2 ? OrderId(int.Parse(words[2])) : (Guid?)null;
                    _paymentSystem.ReturnPaymentWithoutOrder(ParseSum(words[1]), orderId, Brisaro.Id, null, null, Printer, null);
                    Console.WriteLine("refund done");
                    break;
                case "delete":
                    var number = int.Parse(words[1]);
                    // A payment of an earlier run is not in the dictionary, so the processor gets
                    // null order and item and a null context.
                    var payment = Payments.TryGetValue(number, out var found) ? found : null;
                    _paymentSystem.OnPaymentDeleting(payment?.Order, payment?.Item, null, Operations, Printer, null, payment?.Context);
                    payment?.Order.Payments.Remove(payment.Item);
                    // Removing a number that is not in the dictionary does nothing.
                    Payments.Remove(number);
                    Console.WriteLine($"payment of order {number} deleted");
                    break;
                case "report":
                    _paymentSystem.Report(null, Printer, new PaymentDataContext());
                    Console.WriteLine("report done");
                    break;
                default:
                    Console.WriteLine(Usage);
                    break;
            }
        }

        /// <summary>
        /// Builds a new order with the number's fixed id, pays it either silently or interactively,
        /// then stores it so later commands can find it.
        /// </summary>
        private static void Pay(int number, decimal sum, bool silently)
        {
            var order = new Order { Id = OrderId(number), Number = number };
            Operations.AddOrder(order);
            var item = new PaymentItem { Id = Guid.NewGuid(), Type = Brisaro, Sum = sum, IsProcessedExternally = true };
            var payment = new HostPayment { Order = order, Item = item, TransactionId = Guid.NewGuid(), Context = new PaymentDataContext() };
            if (silently)
            {
                // The CanPaySilently result is only printed.
                Console.WriteLine($"CanPaySilently: {_paymentSystem.CanPaySilently(sum, order.Id, Brisaro.Id, payment.Context)}");
                _paymentSystem.PaySilently(sum, order, item, payment.TransactionId, null, null, Printer, payment.Context);
            }
            else
            {
                // The interactive path calls CollectData, OnPreliminaryPaymentEditing and Pay in
                // that order, all sharing the payment's one context.
                _paymentSystem.CollectData(order.Id, Brisaro.Id, null, Printer, null, payment.Context);
                Console.WriteLine($"OnPreliminaryPaymentEditing: {_paymentSystem.OnPreliminaryPaymentEditing(order, item, null, Operations, Printer, null, payment.Context)}");
                _paymentSystem.Pay(sum, order, item, payment.TransactionId, null, null, Operations, Printer, null, payment.Context);
            }

            // iikoFront keeps the rollback data with the payment item
            item.AdditionalData = new ExternalPaymentItemAdditionalData { CustomData = payment.Context.RollbackData };
            order.Payments.Add(item);
            Payments[number] = payment;
            // OnPaymentAdded is called only after an interactive payment.
            if (!silently)
            {
                _paymentSystem.OnPaymentAdded(order, item, null, Operations, Printer, null, payment.Context);
            }
            Console.WriteLine($"paid order {number}: {sum.ToString(CultureInfo.InvariantCulture)}");
            Console.WriteLine($"rollback data: {payment.Context.RollbackData}");
            Console.WriteLine($"report info: {payment.Context.InfoForReports}");
        }

        /// <summary>
        /// Runs one of the four return or cancel commands for an order number; cancelsilent is
        /// handled by the default case.
        /// </summary>
        private static void Return(string command, int number, decimal sum)
        {
            // A payment of an earlier run: the host knows only the order
            var payment = Payments.TryGetValue(number, out var found) ? found
                : new HostPayment { TransactionId = Guid.Empty, Context = new PaymentDataContext() };
            // The id is rebuilt from the number, so it matches the id used when the order was
            // paid, even in another run.
            var orderId = OrderId(number);
            switch (command)
            {
                case "return":
                    _paymentSystem.ReturnPayment(sum, orderId, Brisaro.Id, payment.TransactionId, null, null, Printer, null, payment.Context);
                    break;
                case "returnsilent":
                    _paymentSystem.ReturnPaymentSilently(sum, orderId, Brisaro.Id, payment.TransactionId, null, null, Printer, payment.Context);
                    break;
                case "cancel":
                    _paymentSystem.EmergencyCancelPayment(sum, orderId, Brisaro.Id, payment.TransactionId, null, null, Printer, null, payment.Context);
                    break;
                default:
                    _paymentSystem.EmergencyCancelPaymentSilently(sum, orderId, Brisaro.Id, payment.TransactionId, null, null, Printer, payment.Context);
                    break;
            }
            Console.WriteLine($"{command} of order {number} done");
        }

        /// <summary>
        /// The order id of an order number, the same in every run.
        /// </summary>
        private static Guid OrderId(int number)
        {
            // D12 pads to twelve decimal digits, so 42 gives 00000000-0000-0000-0000-000000000042;
            // a negative number adds a minus sign, the string no longer parses, and the
            // FormatException prints the usage.
            return new Guid($"00000000-0000-0000-0000-{number:D12}");
        }

        private static decimal ParseSum(string text)
        {
            // With the invariant culture the dot is the decimal separator and a comma is read as a
            // group separator, so "12,50" parses as 1250.
            return decimal.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
