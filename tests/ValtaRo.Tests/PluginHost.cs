using System;
using System.IO;
using System.Linq;
using BrisaroTerminal;
using Resto.Front.Api;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Host;

namespace ValtaRo.Tests
{
    /// <summary>
    /// The plug-in as iikoFront joins it (new BrisaroPlugin, the payment system it registered), with the terminal stand-in on loopback.
    /// </summary>
    internal sealed class PluginHost : HostContext
    {
        /// <summary>
        /// Static, so order numbers keep rising across every host in the process; the pre-increment
        /// makes the first order number 1.
        /// </summary>
        private static int _lastOrderNumber;
        private readonly BrisaroPlugin _plugin;

        public PluginHost()
        {
            Terminal = new Terminal(5757, "127.0.0.1", 7711, TerminalLog);
            _plugin = new BrisaroPlugin();
            // Single() throws unless the plug-in registered exactly one payment system.
            PaymentSystem = Operations.PaymentSystems.Single();
        }

        public StringWriter TerminalLog { get; } = new StringWriter();

        public Terminal Terminal { get; }

        public IPaymentProcessor PaymentSystem { get; }

        /// <summary>
        /// Pays a new order as iikoFront does, keeping the rollback data with the payment item.
        /// </summary>
        public (Order Order, Guid TransactionId, PaymentDataContext Context) Pay(decimal sum)
        {
            var order = new Order { Id = Guid.NewGuid(), Number = ++_lastOrderNumber };
            var item = new PaymentItem { Id = Guid.NewGuid(), Type = Brisaro, Sum = sum, IsProcessedExternally = true };
            var context = new PaymentDataContext();
            var transactionId = Guid.NewGuid();
            PaymentSystem.Pay(sum, order, item, transactionId, null, null, Operations, Printer, null, context);
            // The rollback data exists only after Pay has filled the context. It is then copied
            // into the item's custom data, where a later return can find it.
            item.AdditionalData = new ExternalPaymentItemAdditionalData { CustomData = context.RollbackData };
            order.Payments.Add(item);
            Operations.AddOrder(order);
            return (order, transactionId, context);
        }

        /// <summary>
        /// The terminal's log line for a request: its type name and the UN of the transaction.
        /// </summary>
        public static string Request(string typeName, Guid transactionId)
        {
            // UN is the first 8 bytes of Guid.ToByteArray, whose first three groups are
            // little-endian. For example, 0a0b0c0d-0e0f-1011-… gives "0d0c0b0a0f0e1110".
            return $"request {typeName} UN={Convert.ToHexString(transactionId.ToByteArray(), 0, 8).ToLowerInvariant()}";
        }

        public override void Dispose()
        {
            _plugin.Dispose();
            Terminal.Dispose();
            base.Dispose();
        }
    }
}
