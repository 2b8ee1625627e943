/*
 * Builds, serializes and reads back the per-payment data that is kept as XML in an external
 * payment item's custom data. CreateStoredData fills a BrisaroPaymentStoredData and Serialize
 * turns it into an XML string. TryReadFromPaymentItem takes that string from the item's
 * ExternalPaymentItemAdditionalData and hands it to TryDeserialize. The reading methods report
 * failure by returning false rather than by throwing.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Resto.Front.Api;
using Resto.Front.Api.Data.Payments;
using ValtaRo.Models;
using ValtaRo.Services;

namespace ValtaRo.Helpers
{
    public static class BrisaroPaymentDataHelper
    {
        /// <summary>
        /// bankId and rollbackReference default to null, and XmlSerializer leaves null string
        /// properties out of the written XML.
        /// </summary>
        public static BrisaroPaymentStoredData CreateStoredData(Guid transactionId, string panCard, string bankId = null, string rollbackReference = null)
        {
            return new BrisaroPaymentStoredData
            {
                TransactionId = transactionId,
                PanCard = panCard,
                BankId = bankId,
                RollbackReference = rollbackReference
            };
        }

        public static string Serialize(BrisaroPaymentStoredData data)
        {
            // A null input yields null, not an empty XML document.
            if (data == null) return null;

            using (var writer = new StringWriter())
            {
                using (var xmlWriter = XmlWriter.Create(writer))
                {
                    var serializer = new XmlSerializer(typeof(BrisaroPaymentStoredData));
                    serializer.Serialize(xmlWriter, data);
                    return writer.ToString();
                }
            }
        }

        public static bool TryDeserialize(string serializedData, out BrisaroPaymentStoredData data)
        {
            data = null;

            // Null, empty or whitespace-only input returns false before any serializer is created.
            if (string.IsNullOrWhiteSpace(serializedData)) return false;

            try
            {
                // The reader prohibits DTDs and has no resolver, so a document that declares a DTD
                // throws and ends in the catch below as a logged false.
                using (var reader = new StringReader(serializedData))
                using (var xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    var serializer = new XmlSerializer(typeof(BrisaroPaymentStoredData));
                    data = (BrisaroPaymentStoredData)serializer.Deserialize(xmlReader);
                }

                // A parsed object whose TransactionId is Guid.Empty still counts as a failure,
                // even though data is left pointing at that object.
                return data != null && data.TransactionId != Guid.Empty;
            }
            catch (Exception e)
            {
                // A parse or cast error is logged as a warning, and data stays null because the
                // assignment never happened.
                PluginContext.Log.Warn("BrisaroPaymentStoredData deserialize failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Пытается извлечь сохранённые данные оплаты из CustomData элемента оплаты,
        /// десериализуя XML в BrisaroPaymentStoredData.
        /// </summary>
        public static bool TryReadFromPaymentItem(IPaymentItem paymentItem, out BrisaroPaymentStoredData data)
        {
            data = null;
            if (paymentItem == null)
            {
                return false;
            }

            // Only ExternalPaymentItemAdditionalData carries CustomData, so any other
            // additional-data type, or a blank CustomData, gives false.
            if (!(paymentItem.AdditionalData is ExternalPaymentItemAdditionalData additionalData) ||
                string.IsNullOrWhiteSpace(additionalData.CustomData))
            {
                return false;
            }

            return TryDeserialize(additionalData.CustomData, out data);
        }

    }
}
