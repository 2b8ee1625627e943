// Stand-in for the iikoFront plug-in API (Resto.Front.Api): only what the Brisaro plug-in calls.
using System;

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentItem
    {
        Guid Id { get; }

        IPaymentType Type { get; }

        decimal Sum { get; }

        bool IsProcessedExternally { get; }

        ExternalPaymentItemAdditionalData AdditionalData { get; }
    }
}
