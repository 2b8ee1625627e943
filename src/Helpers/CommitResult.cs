/*
 * Outcome of one terminal operation. A fresh instance has Unknown status and null bank id, PAN and
 * rollback reference, and UdpProvider returns exactly that on its error paths.
 */
namespace ValtaRo.Helpers
{
    public class CommitResult
    {
        public TransctionStatusEn Status { get; set; }
        public string BankId { get; set; }
        public string PanCard { get; set; }
        public string RollbackReference { get; set; }

        public CommitResult()
        {
            Status = TransctionStatusEn.Unknown;
        }
    }
}
