/*
 * LinqToDB mapping for the BrisaroPayments table: an identity key, order and payment identifiers,
 * the transaction's card and bank details, the sum, and creation and optional reconciliation
 * times.
 */
using System;
using LinqToDB.Mapping;

namespace ValtaRo.Models.Sql
{
    [Table("BrisaroPayments")]
    internal sealed class BrisaroPaymentRecord
    {
        /// <summary>
        /// Id is generated by the database on insert.
        /// </summary>
        [PrimaryKey, Identity]
        public int Id { get; set; }

        [Column, NotNull]
        public string OrderId { get; set; }

        [Column, NotNull]
        public string PaymentTypeId { get; set; }

        [Column]
        public string PaymentItemId { get; set; }

        [Column]
        public int? OrderNumber { get; set; }

        /// <summary>
        /// The transaction id is stored as a string column, not as a Guid.
        /// </summary>
        [Column, NotNull]
        public string TransactionId { get; set; }

        [Column]
        public string PanCard { get; set; }

        [Column]
        public string BankId { get; set; }

        [Column]
        public string RollbackReference { get; set; }

        [Column, NotNull]
        public decimal Sum { get; set; }

        [Column, NotNull]
        public DateTime CreatedAtUtc { get; set; }

        [Column]
        public DateTime? ReconciledAtUtc { get; set; }
    }
}
