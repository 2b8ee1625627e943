// Stand-in for the iikoFront plug-in API (Resto.Front.Api): only what the Brisaro plug-in calls.

namespace Resto.Front.Api.Data.Payments
{
    /// <summary>
    /// Data that a payment system kept with a payment item.
    /// </summary>
    public class ExternalPaymentItemAdditionalData
    {
        public string CustomData { get; set; }
    }
}
