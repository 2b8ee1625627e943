// Stand-in for the iikoFront host: the plain service a run of the plug-in needs.
using Resto.Front.Api.Data.Payments;

namespace Resto.Front.Api.Host
{
    /// <summary>
    /// Keeps what the payment system hands back for one payment.
    /// </summary>
    public sealed class PaymentDataContext : IPaymentDataContext
    {
        public string RollbackData { get; set; }

        public string InfoForReports { get; private set; }

        public string GetRollbackData()
        {
            return RollbackData;
        }

        public void SetRollbackData(string data)
        {
            RollbackData = data;
        }

        public void SetInfoForReports(string info, string title)
        {
            InfoForReports = info;
        }
    }
}
