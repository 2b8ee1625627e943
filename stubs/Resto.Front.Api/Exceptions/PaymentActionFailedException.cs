// Stand-in for the iikoFront plug-in API (Resto.Front.Api): only what the Brisaro plug-in calls.
using System;

namespace Resto.Front.Api.Exceptions
{
    /// <summary>
    /// Thrown by a payment system when an operation failed; the host shows the message.
    /// </summary>
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message)
            : base(message)
        {
        }
    }
}
