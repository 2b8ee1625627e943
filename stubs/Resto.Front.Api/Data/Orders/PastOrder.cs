// Stand-in for the iikoFront plug-in API (Resto.Front.Api): only what the Brisaro plug-in calls.
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.Data.Orders
{
    public class PastOrder
    {
        public Guid OrderId { get; set; }

        public int Number { get; set; }

        public IReadOnlyList<PastOrderPayment> Payments { get; set; }
    }
}
