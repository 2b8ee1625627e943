/*
 * Plain carrier for a payment's transaction id, card PAN, bank id and rollback reference,
 * round-tripped as XML by BrisaroPaymentDataHelper.
 */
using System;

namespace ValtaRo.Models
{
    [Serializable]
    public class BrisaroPaymentStoredData
    {
        public Guid TransactionId { get; set; }

        public string PanCard { get; set; }

        public string BankId { get; set; }

        public string RollbackReference { get; set; }
    }
}
