/*
 * Runs PrintServer on port 7711 and sends it documents the way the terminal does. Each document
 * type ends up printed as a slip, shown to the cashier, kept as the rollback reference, or
 * dropped. The second test checks that turning off the period report and bill list settings stops
 * those two documents being printed.
 */
using System.Linq;
using System.Net.Sockets;
using System.Text;
using ValtaRo.Configuration;
using ValtaRo.Helpers;
using ValtaRo.Properties;
using ValtaRo.Services;
using Xunit;

namespace ValtaRo.Tests
{
    /// <summary>
    /// The plug-in's print server receiving the terminal's documents.
    /// </summary>
    public class PrintServerTests
    {
        [Fact]
        public void EachDocumentType_IsPrintedShownToTheCashierKeptAsRollbackReferenceOrSkipped()
        {
            using (var host = new HostContext())
            {
                string rollbackReference;
                using (var printServer = new PrintServer(7711, 0x00, host.Printer, new BrisaroPluginSettings(), new BrisaroPluginLogger()))
                {
                    // Of these types, 0x30 and 0x31 are dropped, while 0x32 to 0x35 are each
                    // printed as one slip with their lines.
                    foreach (var type in new byte[] { 0x30, 0x31, 0x32, 0x33, 0x34, 0x35 })
                    {
                        SendDocument(type, $"документ {type:X2}\nвторая строка");
                    }
                    SendDocument(0x36, "Приложите карту");
                    // A document of type 0x38 is kept, trimmed, as the server's RollbackReference
                    // and is not printed.
                    SendDocument(0x38, " 123456789012 ");
                    rollbackReference = printServer.RollbackReference;
                }

                Assert.Equal(new[] { 0x32, 0x33, 0x34, 0x35 }.Select(t => $"документ {t:X2}\nвторая строка"), host.Slips);
                Assert.Equal(new[] { "Приложите карту" }, host.Operations.Notifications);
                Assert.Equal("123456789012", rollbackReference);
            }
        }

        [Fact]
        public void PeriodReportAndCheckList_AreNotPrintedWhenTheirSettingsAreOff()
        {
            using (var host = new HostContext())
            {
                // Settings.Default is shared by every test, so finally turns both settings back
                // on.
                Settings.Default["EnablePrintPeriodReport"] = false;
                Settings.Default["EnablePrintBillList"] = false;
                try
                {
                    using (new PrintServer(7711, 0xF0, host.Printer, new BrisaroPluginSettings(), new BrisaroPluginLogger()))
                    {
                        SendDocument(0x34, "отчет");
                        SendDocument(0x35, "реестр");
                        SendDocument(0x33, "чек");
                    }

                    // With both settings off, the report and the list, types 0x34 and 0x35, are
                    // not printed, while the slip of type 0x33 still is.
                    Assert.Equal(new[] { "чек" }, host.Slips);
                }
                finally
                {
                    Settings.Default["EnablePrintPeriodReport"] = true;
                    Settings.Default["EnablePrintBillList"] = true;
                }
            }
        }

        /// <summary>
        /// Sends one document as the terminal does: [type][windows-1251 text][0x04], then reads until the POS closes.
        /// </summary>
        private static void SendDocument(byte type, string text)
        {
            // windows-1251 is not available on .NET Core until the code-pages provider is
            // registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            using (var client = new TcpClient("127.0.0.1", 7711))
            using (var stream = client.GetStream())
            {
                var document = new[] { type }.Concat(Encoding.GetEncoding("windows-1251").GetBytes(text)).Concat(new byte[] { 0x04 }).ToArray();
                stream.Write(document, 0, document.Length);
                // Shutting down the sending side marks the end of the document. Reading to the end
                // then waits for the server to close the connection, so the next document or
                // assertion follows its handling.
                client.Client.Shutdown(SocketShutdown.Send);
                while (stream.Read(new byte[16], 0, 16) > 0)
                {
                }
            }
        }
    }
}
