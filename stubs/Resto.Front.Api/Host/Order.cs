// Stand-in for the iikoFront host: the plain service a run of the plug-in needs.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;

namespace Resto.Front.Api.Host
{
    public sealed class Order : IOrder
    {
        public Guid Id { get; set; }

        public int Number { get; set; }

        public List<IPaymentItem> Payments { get; } = new List<IPaymentItem>();

        IReadOnlyList<IPaymentItem> IOrder.Payments => Payments;
    }
}
