// Stand-in for the iikoFront plug-in API (Resto.Front.Api): only what the Brisaro plug-in calls.
using Resto.Front.Api.Data.Payments;

namespace Resto.Front.Api.Data.Orders
{
    public class PastOrderPayment
    {
        public IPaymentType PaymentType { get; set; }

        public decimal Sum { get; set; }

        public bool IsPrepay { get; set; }
    }
}
