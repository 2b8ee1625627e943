// Stand-in for the iikoFront host: the plain service a run of the plug-in needs.
using System;
using Resto.Front.Api.Data.Payments;

namespace Resto.Front.Api.Host
{
    public sealed class PaymentItem : IPaymentItem
    {
        public Guid Id { get; set; }

        public IPaymentType Type { get; set; }

        public decimal Sum { get; set; }

        public bool IsProcessedExternally { get; set; }

        public ExternalPaymentItemAdditionalData AdditionalData { get; set; }
    }
}
