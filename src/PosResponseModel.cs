/*
 * Parses a reply datagram from the terminal into typed fields and maps its response code onto the
 * plugin's transaction status. The layout is a 4-byte iterator and a 1-byte code. Longer replies
 * add an 8-byte UN, a 12-character bank response, a cancel flag, a type byte, a 32-bit sum, a
 * 16-bit currency, a 19-character PAN and up to 100 characters of user data. UdpProvider builds
 * one of these for each received datagram, logs it, and compares its Iterator with the one it
 * sent.
 */
using System;
using System.Linq;
using System.Text;
using ValtaRo.Extensions;
using ValtaRo.Helpers;
using ValtaRo.Services;

namespace ValtaRo.Models
{
    public class PosResponseModel
    {
        public PosResponseModel(byte[] response)
        {
            // Parsing stops silently at the first exception, for example on a null array.
            // Properties assigned before that point keep their values and the rest stay at their
            // defaults.
            try
            {
                Length = response.Length;
                Iterator = response.SubArray(0, 4);
                // The code byte is cast without a check, so a value outside CodePosResponseEn's
                // members is kept as is and later maps to Unknown in GetStatus.
                Code = (CodePosResponseEn)response[4];
                // A 5-byte reply holds only the iterator and code, 6 to 13 bytes add the UN, and
                // anything longer is read as a full reply.
                if (Length > 5)
                {
                    Un = response.SubArray(5, 8);
                    if (Length > 13)
                    {
                        BankResponse = Encoding.ASCII.GetString(response.SubArray(13, 12));
                        FlagCancel = GetFlagCancel(response[25]);
                        Type = response[26];
                        // Sum and Currency are read with BitConverter, so byte order follows the
                        // host. On a little-endian machine, bytes 01 00 00 00 at offset 27 give
                        // Sum = 1.
                        Sum = BitConverter.ToInt32(response.SubArray(27, 4), 0);
                        Currency = BitConverter.ToInt16(response.SubArray(31, 2), 0);
                        Pan = Encoding.ASCII.GetString(response.SubArray(33, 19));
                        if (Length > 52)
                        {
                            // User data starts at offset 52 and is capped at 100 bytes, so a
                            // 200-byte reply yields 100 characters and a 60-byte reply yields 8.
                            UserData = Encoding.ASCII.GetString(response.SubArray(52, Length - 52).Take(100).ToArray());
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        public void LogInfo(IPluginLogger logger)
        {
            var str = new StringBuilder();
            str.Append("Код ответа = ");
            // A code outside the four cases appends nothing after the label.
            switch (Code)
            {
                case CodePosResponseEn.NotSuccess:
                    str.Append("Cancel");
                    break;
                case CodePosResponseEn.Success:
                    str.Append("Finish");
                    break;
                case CodePosResponseEn.InProgress:
                    str.Append("In progress");
                    break;
                case CodePosResponseEn.Busy:
                    str.Append("Busy");
                    break;
            }
            str.Append(" Iterator = " + Convert.ToBase64String(Iterator));
            // The same length thresholds as in the constructor decide which fields are written, so
            // fields that were never parsed are not logged.
            if (Length > 5)
            {
                str.Append(" UN = " + Convert.ToBase64String(Un));
                if (Length > 13)
                {
                    str.Append(" BankId = " + BankResponse);
                    str.Append(" FlagCancel = " + FlagCancel);
                    str.Append(" Type = " + Type);
                    str.Append(" Sum = " + Sum);
                    str.Append(" Currency = " + Currency);
                    str.Append(" PanCard = " + Pan);
                }
            }
            logger?.Info($"{str}");
        }

        public int Length { get; }
        public CodePosResponseEn Code { get; }
        public byte[] Iterator { get; }
        public byte[] Un { get; }
        public string BankResponse { get; }
        public FlagCancelEn FlagCancel { get; }
        public byte Type { get; }
        public int Sum { get; }
        public short Currency { get; }
        public string Pan { get; }
        public string UserData { get; }
        
        public TransctionStatusEn GetStatus()
        {
            // Busy and any unrecognised code both become Unknown. UdpProvider keeps polling while
            // the code is Busy or InProgress, so only the final reply's status reaches the caller.
            switch (Code)
            {
                case CodePosResponseEn.NotSuccess:
                    return TransctionStatusEn.NotSuccess;
                case CodePosResponseEn.InProgress:
                    return TransctionStatusEn.InProgress;
                case CodePosResponseEn.Success:
                    return TransctionStatusEn.Success;
                case CodePosResponseEn.Busy:
                    return TransctionStatusEn.Unknown;
                default:
                    return TransctionStatusEn.Unknown;
            }
        }

        private string StatusToString()
        {
            switch (Code)
            {
                case CodePosResponseEn.NotSuccess:
                    return "Not success";
                case CodePosResponseEn.InProgress:
                    return "In progress";
                case CodePosResponseEn.Success:
                    return "Success";
                case CodePosResponseEn.Busy:
                    return "Busy";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Only byte 1 means Canceled; 0 and every other value mean NoNeed.
        /// </summary>
        private static FlagCancelEn GetFlagCancel(byte flagCancel)
        {
            switch (flagCancel)
            {
                case 0:
                    return FlagCancelEn.NoNeed;
                case 1:
                    return FlagCancelEn.Canceled;
                default:
                    return FlagCancelEn.NoNeed;
            }
        }

        public override string ToString()
        {
            // Gives only the iterator, UN and status text, without the bank, sum or PAN fields
            // that LogInfo writes.
            return $"Brisaro Response: Iterator = {Convert.ToBase64String(Iterator)} , UN = {Convert.ToBase64String(Un)} , Status = {StatusToString()} ";
        }
    }
}
