/*
 * Handles one TCP connection on the terminal's print channel. It reads a first chunk that gives
 * the document type and the opening text, and acknowledges it with an end-of-transmission byte. It
 * then reads the rest of the stream until the peer closes its side, acknowledges again and passes
 * the assembled PrintDocument to PrintServer.Print. All text is decoded as Windows-1251. The
 * server's client count and last-client time are updated on entry and again in the finally block,
 * which also closes the connection.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using ValtaRo.Extensions;

namespace ValtaRo.Helpers
{
    static class PrintClient
    {
        private const int SizeBuffer = 4096;
        private static readonly Random Rnd = new Random();

        public static void ReadClient(TcpClient client, PrintServer printServer)
        {
            var stopwatch = Stopwatch.StartNew();
            var logger = printServer.GetLogger();
            var settings = printServer.Settings;
            logger.Info("Start watch PrintClient.ReadClient");
            // The random ID, from 0 to 99, only tags this connection's log lines, and two
            // connections can draw the same value.
            var idClient = Rnd.Next(100);
            try
            {
                logger.Info($"Start work with PrintClient with ID = {idClient} ...");
                printServer.DateLastClient = DateTime.Now;
                printServer.CountCurrentClients++;
                var buffer = new byte[SizeBuffer];
                var win1251 =
                    Encoding.GetEncoding("windows-1251");
                if (settings.WriteByteLog)
                {
                    logger.Info($"ID = {idClient} (1) Start watch PrintClient.ReadClient before .GetStream().Read to document");
                }
                var readStopwatch = Stopwatch.StartNew();
                // A single Read returns whatever has arrived so far, at most 4096 bytes, and count
                // is the number of bytes actually read.
                var count = client.GetStream().Read(buffer, 0, buffer.Length);
                var byteArray = BrisaroPaymentExtension.TrimTailingZeros(buffer);
                // The first byte of the first chunk is the document type, and the text starts at
                // index 1.
                var printDocument = new PrintDocument
                {
                    Type = byteArray[0],
                    Buffer = string.Empty
                };
                // With count = 5 and a trailing 0x04, bytes 1 to 3 (3 bytes) become text; without
                // the trailing 0x04, bytes 1 to 4 (4 bytes) do. A one-byte first chunk gives a
                // type with empty text.
                if (count > 1)
                {
                    printDocument.Buffer += win1251.GetString(byteArray, 1,
                        byteArray[count - 1] != PrintDocument.EndOfTransmission ? count - 1 : count - 2);
                }
                if (settings.WriteByteLog)
                {
                    logger.Info($"ID = {idClient} buffer(1) {count} = {BitConverter.ToString(byteArray).Replace("-", "")}");
                }
                readStopwatch.Stop();
                // Sending EOT back acknowledges the first chunk before the remaining text is read.
                client.GetStream().WriteByte(PrintDocument.EndOfTransmission);
                client.GetStream().Flush();

                if (settings.WriteByteLog)
                {
                    logger.Info($"ID = {idClient} buffer(1) PrintClient.ReadClient after .GetStream().Read to document {readStopwatch.ElapsedMilliseconds}");
                }
                if (settings.WriteByteLog)
                {
                    logger.Info($"ID = {idClient} (2) Start watch PrintClient.ReadClient before .GetStream().Read to document");
                }
                readStopwatch = Stopwatch.StartNew();
                // Reading continues until Read returns 0, which happens when the peer closes its
                // side. A trailing EOT in a chunk is dropped, so a 3-byte chunk ending in 0x04
                // adds 2 bytes of text.
                while ((count = client.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                {
                    var nextByteArray = BrisaroPaymentExtension.TrimTailingZeros(buffer);
                    printDocument.Buffer += win1251.GetString(nextByteArray, 0,
                        nextByteArray[count - 1] != PrintDocument.EndOfTransmission ? count : count - 1);
                    if (settings.WriteByteLog)
                    {
                        logger.Info($"ID = {idClient} buffer(2) {count} = {BitConverter.ToString(nextByteArray).Replace("-", "")}");
                    }
                }
                readStopwatch.Stop();
                if (settings.WriteByteLog)
                {
                    logger.Info($"ID = {idClient} (2) PrintClient.ReadClient after .GetStream().Read to document {readStopwatch.ElapsedMilliseconds}");
                }
                // A second EOT acknowledges the whole document once the peer has finished sending.
                client.GetStream().WriteByte(PrintDocument.EndOfTransmission);
                client.GetStream().Flush();
                // Period reports and check lists are dropped here when their printing is turned
                // off in settings; every other type goes on to Print.
                if (!settings.EnablePrintPeriodReport && printDocument.Type == PrintDocument.PeriodReport) return;
                if (!settings.EnablePrintBillList && printDocument.Type == PrintDocument.CheckList) return;
                printServer.Print(printDocument);
            }
            catch (Exception e)
            {
                // A read, write or decode error is logged, and if it happens before Print is
                // called, nothing is printed.
                logger.Error($"Error with TCP Client", e);
            }
            finally
            {
                // Undoes the increment, refreshes the last-client time and closes the client
                // whether or not an error occurred.
                printServer.CountCurrentClients--;
                printServer.DateLastClient = DateTime.Now;
                client.Close();
                stopwatch.Stop();
                logger.Info($"PrintClient.ReadClient : {stopwatch.ElapsedMilliseconds} ms");
                logger.Info($"Finish work with PrintClient with ID = {idClient} ...");
            }
        }
    }
}
