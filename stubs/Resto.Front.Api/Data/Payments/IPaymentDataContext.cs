// Stand-in for the iikoFront plug-in API (Resto.Front.Api): only what the Brisaro plug-in calls.

namespace Resto.Front.Api.Data.Payments
{
    /// <summary>
    /// What a payment system hands back to the host for one payment.
    /// </summary>
    public interface IPaymentDataContext
    {
        string GetRollbackData();

        void SetRollbackData(string data);

        void SetInfoForReports(string info, string title);
    }
}
