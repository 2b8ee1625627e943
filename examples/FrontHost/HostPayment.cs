using System;
using Resto.Front.Api.Host;

namespace FrontHost
{
    /// <summary>
    /// What the host keeps of a payment made in this run: its order, item, transaction id and data context.
    /// </summary>
    internal sealed class HostPayment
    {
        public Order Order { get; set; }
        public PaymentItem Item { get; set; }
        public Guid TransactionId { get; set; }
        public PaymentDataContext Context { get; set; }
    }
}
