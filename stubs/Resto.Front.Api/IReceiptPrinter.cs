// Stand-in for the iikoFront plug-in API (Resto.Front.Api): only what the Brisaro plug-in calls.
using Resto.Front.Api.Data.Cheques;

namespace Resto.Front.Api
{
    public interface IReceiptPrinter
    {
        void Print(ReceiptSlip slip);
    }
}
