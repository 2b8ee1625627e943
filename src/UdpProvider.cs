/*
 * Talks to the card terminal over UDP. CommitOperation packs an operation into a request and
 * prefixes each attempt with a 4-byte iterator. It keeps sending until a reply arrives that
 * carries the same iterator and is neither Busy nor InProgress, then turns that reply into a
 * CommitResult. SendByUdp does one send and one receive bounded by the receive timeout, and
 * returns null on failure. The socket is connected once in the constructor and reused until Close
 * is called.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ValtaRo.Configuration;
using ValtaRo.Extensions;
using ValtaRo.Models;
using ValtaRo.Services;

namespace ValtaRo.Helpers
{
    internal sealed class UdpProvider : IBrisaroTerminalClient
    {
        private static readonly Random Rnd = new Random();

        private readonly UdpClient _udpClient;
        private IPEndPoint _endPoint;
        private readonly IBrisaroPluginSettings _settings;
        private readonly IPluginLogger _logger;

        private static byte[] NextIterator()
        {
            var iterator = new byte[4];
            Rnd.NextBytes(iterator);
            return iterator;
        }

        public UdpProvider(IBrisaroPluginSettings settings, IPluginLogger logger)
        {
            _settings = settings;
            _logger = logger;
            try
            {
                var ipAddress = IPAddress.Parse(_settings.BrisaroIp);

                _udpClient = new UdpClient();
                // BrisaroTimeout is used as Socket.ReceiveTimeout, which is measured in
                // milliseconds.
                _udpClient.Client.ReceiveTimeout = _settings.BrisaroTimeout;
                _endPoint = new IPEndPoint(ipAddress, _settings.BrisaroPort);
                // Connecting a UDP socket only fixes the default remote address and sends nothing,
                // so an unreachable terminal is not detected here.
                _udpClient.Connect(_endPoint);
                _logger.Info($"Success connect to Brisaro Ip = {_settings.BrisaroIp}:{_settings.BrisaroPort}");
            }
            catch (Exception e)
            {
                _logger.Error("Error in constructor UdpProvider", e);
                // The caller receives a generic exception, and the details appear only in the log.
                throw new Exception("Error in constructor UdpProvider");
            }
        }

        public void Close()
        {
            _udpClient.Close();
        }

        /// <summary>
        /// Combine output request from Arguments.
        /// See supported request (source) in brisaro documentation
        /// </summary>
        /// <param name="typeOperation">Type if operation.
        /// 0x00 - pay
        /// 0x01 - refund
        /// 0x04 - cancel
        /// 0xF0 - check result
        /// 0xF1 - request ID
        /// </param>
        /// <param name="transactionId">Id transaction in resto</param> 
        /// <param name="sum">Sum operation</param> 
        /// <param name="userData">Commentary to operation</param>
        /// <returns>CommitResult (ValtaRo.Helpers.CommitResult)</returns>
        public CommitResult CommitOperation(byte typeOperation, Guid transactionId, decimal sum, string userData)
        {
            _logger.Info($"CommitOperation BEGIN: type = 0x{typeOperation:X2}, transactionId = {transactionId}, sum = {sum}, userDataLength = {userData?.Length ?? 0}");
            try
            {
                // The UN is the first 8 bytes of Guid.ToByteArray, whose leading fields are
                // little-endian, so it does not match the first 16 hex digits of the Guid's text
                // form.
                var unBytes = transactionId.ToByteArray().SubArray(0, 8);
                // The sum is scaled by 10^BrisaroSumRound and rounded half to even. With 2,
                // 123.456 becomes 12346; with 0, it becomes 123 and 2.5 becomes 2. A result beyond
                // the Int32 range throws OverflowException, and the outer catch turns that into an
                // Unknown result.
                var sumBytes = BitConverter.GetBytes(_settings.BrisaroSumRound == 0 ? Convert.ToInt32(Math.Round(sum))
                    : Convert.ToInt32(Math.Round(Math.Pow(10, _settings.BrisaroSumRound) * (double)sum)));
                var currencyBytes = BitConverter.GetBytes(_settings.BrisaroCurrency);
                // User data is ASCII-encoded, so non-ASCII characters become '?', and it is cut to
                // 100 bytes. A null userData throws ArgumentNullException, which ends in the outer
                // catch.
                var userDataBytes = Encoding.ASCII.GetBytes(userData).Take(100);
                var request = unBytes.Add(typeOperation)
                    .Concat(sumBytes)
                    .Concat(currencyBytes)
                    .Concat(userDataBytes)
                    .ToArray();
                // sourceMessage holds everything except the iterator, so each attempt only changes
                // the first four bytes.
                var sourceMessage = request;
                PosResponseModel posResponseModel = null;
                var badRequest = 0;
                var requestCount = 0;
                var iter = NextIterator();
                // The loop ends when the bad-request count goes past its limit, or when a reply
                // carries the current iterator with a code other than Busy or InProgress. With
                // BrisaroMaxCountBadRequest = 2, three null replies end it.
                while (badRequest <= _settings.BrisaroMaxCountBadRequest && 
                       (posResponseModel == null || 
                        posResponseModel.Code == CodePosResponseEn.Busy || 
                        posResponseModel.Code == CodePosResponseEn.InProgress || 
                        !IterIsEqual(iter, posResponseModel.Iterator)))
                {
                    // A fresh iterator is drawn for the first attempt, after a null reply, and
                    // after a matching Busy or InProgress reply. After a reply with a different
                    // iterator, the same iterator is sent again.
                    if (posResponseModel == null || IterIsEqual(iter, posResponseModel.Iterator))
                        iter = NextIterator();
                    request = iter.Concat(sourceMessage).ToArray();
                    _logger.Debug($"CommitOperation: request #{requestCount + 1}, iterator = {Convert.ToBase64String(iter)}, badRequests = {badRequest}");

                    posResponseModel = SendByUdp(request);
                    if (posResponseModel == null)
                    {
                        badRequest++;
                        _logger.Debug($"CommitOperation: null response, badRequests = {badRequest}");
                    }
                    else
                    {
                        _logger.Debug($"CommitOperation: response code = {posResponseModel.Code}, status = {posResponseModel.GetStatus()}");
                    }
                    requestCount++;
                    
                    // Проверяем лимит запросов ДО задержки, если окончательный ответ на запрос ещё не получен
                    if (requestCount > _settings.MaxCountRequest &&
                        (posResponseModel == null ||
                         posResponseModel.Code == CodePosResponseEn.Busy ||
                         posResponseModel.Code == CodePosResponseEn.InProgress ||
                         !IterIsEqual(iter, posResponseModel.Iterator)))
                    {
                        _logger.Warn("Количество запросов превысило максимально допустимое. Статус операции неизвестен");
                        return new CommitResult() { Status = TransctionStatusEn.Unknown };
                    }
                    
                    // The delay also follows the final reply, just before the loop exits.
                    Thread.Sleep(_settings.BrisaroRequestDelay);
                }

                // Reaching the bad-request limit is only logged here. The last reply was then
                // null, so the Unknown default below is returned.
                if (badRequest > _settings.BrisaroMaxCountBadRequest)
                {
                    _logger.Error($"Too many badRequest for transactionId = {transactionId}");
                }

                if (posResponseModel == null)
                {
                    _logger.Warn($"CommitOperation END: no response, transactionId = {transactionId}");
                    return new CommitResult();
                }

                // The final reply can only be Success, NotSuccess or another unlisted code, which
                // GetStatus maps to Unknown.
                var result = new CommitResult() { Status = posResponseModel.GetStatus() };

                // Сбор расширенной информации об операции для pay/refund/cancel
                if (typeOperation == 0x00 || typeOperation == 0x01 || typeOperation == 0x04)
                {
                    if (!string.IsNullOrEmpty(posResponseModel.BankResponse))
                    {
                        _logger.Info("BankId = " + posResponseModel.BankResponse);
                        result.BankId = posResponseModel.BankResponse;
                    }
                    if (!string.IsNullOrEmpty(posResponseModel.Pan))
                    {
                        _logger.Info("PAN card = " + posResponseModel.Pan);
                        result.PanCard = posResponseModel.Pan;
                    }
                }

                _logger.Info($"CommitOperation END: status = {result.Status}, transactionId = {transactionId}, requests = {requestCount}");
                return result;
            }
            catch (Exception e)
            {
                _logger.Error($"CommitOperation failed for transactionId = {transactionId}", e);
            }
            // Any exception before a result is built returns an Unknown result with no bank data.
            return new CommitResult();
        }

        private bool IterIsEqual(byte[] reqIter, byte[] respIter)
        {
            // The iterators count as equal only when they match byte for byte.
            return Convert.ToBase64String(reqIter) == Convert.ToBase64String(respIter);
        }

        /// <summary>
        /// Sending a message packet to the server
        /// </summary>
        /// <param name="sourceMessage">The message to be sent
        /// Sent arguments:
        /// 0x00 - Pay
        /// 0x01 - Refund
        /// 0x04 - Cancel
        /// 0xF0 - GetLastPayment
        /// 0xF1 - NextIterator
        /// </param>
        /// <returns>PosResponseModel (ValtaRo.Models.PosResponseModel)</returns>

        private PosResponseModel SendByUdp(byte[] sourceMessage)
        {
            try
            {
                var posRequestModel = new PosRequestModel(sourceMessage);
                posRequestModel.LogInfo(_logger);
                _udpClient.Send(sourceMessage, sourceMessage.Length);
                // Receive blocks until the ReceiveTimeout and takes the next datagram, which may
                // be a late reply to an earlier attempt; CommitOperation's iterator check catches
                // that case. The endpoint is overwritten with the sender's address.
                var posResponseModel = new PosResponseModel(_udpClient.Receive(ref _endPoint));
                posResponseModel.LogInfo(_logger);
                return posResponseModel;
            }
            catch (SocketException e)
            {
                // A timeout is the expected result when the terminal is silent, so it is logged at
                // Info level. Both branches return null, which CommitOperation counts as a bad
                // request.
                if (e.SocketErrorCode == SocketError.TimedOut)
                {
                    _logger.Info("RecieveTimeOut Exception in UdpClient. May be connect with Brisaro disappear.");
                }
                else
                {
                    _logger.Error("SocketException in SendByUdp", e);
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error in SendByUdp", e);
            }
            return null;
        }
    }
}
