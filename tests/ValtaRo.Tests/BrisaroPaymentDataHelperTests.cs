/*
 * Checks how the payment data kept with an order is written and read back.
 * BrisaroPaymentDataHelper turns stored data into an XML string, which is kept as the CustomData
 * of a payment item's external additional data and read back through TryReadFromPaymentItem. The
 * second test feeds inputs that the reader must refuse, and each one must give false rather than
 * throw.
 */
using System;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Host;
using ValtaRo.Helpers;
using ValtaRo.Models;
using Xunit;

namespace ValtaRo.Tests
{
    public class BrisaroPaymentDataHelperTests
    {
        [Fact]
        public void StoredData_IsReadBackFromThePaymentItemsCustomData()
        {
            var transactionId = Guid.NewGuid();
            // The round trip covers every field of the stored data: the transaction id, the masked
            // PAN, the bank id and the rollback reference.
            var xml = BrisaroPaymentDataHelper.Serialize(BrisaroPaymentDataHelper.CreateStoredData(transactionId, "411111******1111", "123456", "987654321012"));
            var item = new PaymentItem { AdditionalData = new ExternalPaymentItemAdditionalData { CustomData = xml } };

            Assert.True(BrisaroPaymentDataHelper.TryReadFromPaymentItem(item, out var data));

            Assert.Equal((transactionId, "411111******1111", "123456", "987654321012"), (data.TransactionId, data.PanCard, data.BankId, data.RollbackReference));
        }

        [Fact]
        public void BrokenEmptyOrIdlessData_IsNotRead()
        {
            using (new HostContext())
            {
                // This XML is cut off inside an element, so it is not well formed.
                Assert.False(BrisaroPaymentDataHelper.TryDeserialize("<BrisaroPaymentStoredData><TransactionId>", out _));
                // This one is well formed but declares an entity in a DTD, and it is refused as
                // well.
                Assert.False(BrisaroPaymentDataHelper.TryDeserialize("<!DOCTYPE x [<!ENTITY e \"e\">]><x>&e;</x>", out _));
                Assert.False(BrisaroPaymentDataHelper.TryDeserialize(" ", out _));
                // Stored data built with no values has an empty transaction id, so it counts as
                // data without an id.
                Assert.False(BrisaroPaymentDataHelper.TryDeserialize(BrisaroPaymentDataHelper.Serialize(new BrisaroPaymentStoredData()), out _));
                // A payment item with no additional data has nothing to read.
                Assert.False(BrisaroPaymentDataHelper.TryReadFromPaymentItem(new PaymentItem(), out _));
            }
        }
    }
}
