// Stand-in for the iikoFront host: the plain service a run of the plug-in needs.
using System;
using Resto.Front.Api.Data.Payments;

namespace Resto.Front.Api.Host
{
    public sealed class PaymentType : IPaymentType
    {
        public Guid Id { get; set; }

        public string Name { get; set; }
    }
}
