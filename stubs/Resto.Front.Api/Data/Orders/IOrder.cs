// Stand-in for the iikoFront plug-in API (Resto.Front.Api): only what the Brisaro plug-in calls.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Payments;

namespace Resto.Front.Api.Data.Orders
{
    public interface IOrder
    {
        Guid Id { get; }

        int Number { get; }

        IReadOnlyList<IPaymentItem> Payments { get; }
    }
}
