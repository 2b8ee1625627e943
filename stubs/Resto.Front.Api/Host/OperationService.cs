// Stand-in for the iikoFront host: the plain service a run of the plug-in needs.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.Host
{
    /// <summary>
    /// Keeps the registered payment systems, the active orders and the notifications shown to the cashier.
    /// </summary>
    public sealed class OperationService : IOperationService
    {
        private readonly Dictionary<Guid, IOrder> _orders = new Dictionary<Guid, IOrder>();

        public List<IPaymentProcessor> PaymentSystems { get; } = new List<IPaymentProcessor>();

        public List<string> Notifications { get; } = new List<string>();

        public void AddOrder(IOrder order)
        {
            _orders[order.Id] = order;
        }

        public IOrder TryGetOrderById(Guid orderId)
        {
            return _orders.TryGetValue(orderId, out var order) ? order : null;
        }

        public PastOrder GetPastOrder(Guid orderId)
        {
            return null;
        }

        public void AddNotificationMessage(string message, string title, TimeSpan duration)
        {
            lock (Notifications)
            {
                Notifications.Add(message);
            }
            Console.WriteLine($"[{title}] {message}");
        }

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor)
        {
            PaymentSystems.Add(paymentProcessor);
            return new Registration(() => PaymentSystems.Remove(paymentProcessor));
        }

        private sealed class Registration : IDisposable
        {
            private readonly Action _unregister;

            public Registration(Action unregister)
            {
                _unregister = unregister;
            }

            public void Dispose()
            {
                _unregister();
            }
        }
    }
}
