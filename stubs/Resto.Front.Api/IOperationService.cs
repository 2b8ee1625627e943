// Stand-in for the iikoFront plug-in API (Resto.Front.Api): only what the Brisaro plug-in calls.
using System;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api
{
    public interface IOperationService
    {
        /// <summary>
        /// Active order with this id, or null.
        /// </summary>
        IOrder TryGetOrderById(Guid orderId);

        /// <summary>
        /// Closed order with this id, or null.
        /// </summary>
        PastOrder GetPastOrder(Guid orderId);

        void AddNotificationMessage(string message, string title, TimeSpan duration);

        /// <summary>
        /// Registers the payment system; disposing the result unregisters it.
        /// </summary>
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor);
    }
}
