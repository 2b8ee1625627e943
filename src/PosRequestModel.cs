/*
 * Splits an outgoing terminal request into fields for logging: a 4-byte iterator, an 8-byte UN,
 * then a type byte at offset 12, a 4-byte sum at 13, a 2-byte currency at 17 and user data from
 * offset 20. UdpProvider.SendByUdp builds one of these for every datagram it sends and logs it
 * through LogInfo.
 */
using System;
using ValtaRo.Extensions;
using ValtaRo.Services;

namespace ValtaRo.Models
{
    public class PosRequestModel
    {
        public PosRequestModel(byte[] array)
        {
            // Any exception during parsing, including a null array failing at Length, is
            // swallowed. Fields assigned before the failure keep their values and the rest stay at
            // their defaults.
            try
            {
                Length = array.Length;
                Iterator = array.SubArray(0, 4);
                Un = array.SubArray(4, 8);
                // A request of 12 bytes or fewer carries only the iterator and UN, so Type, Sum
                // and Currency stay at their defaults.
                if (Length > 12)
                {
                    Type = array[12];
                    Sum = array.SubArray(13, 4);
                    Currency = array.SubArray(17, 2);
                    if (Length > 20)
                    {
                        // UserData takes everything from offset 20 onward; for example, a 25-byte
                        // request gives 5 bytes of UserData.
                        UserData = array.SubArray(20, Length - 20);
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        public void LogInfo(IPluginLogger logger)
        {
            // Only the operation name, the iterator and the UN are logged, with both byte fields
            // written as Base64.
            logger?.Info($"Brisaro Request {TypeToString()}: Iterator = {Convert.ToBase64String(Iterator)} , UN = {Convert.ToBase64String(Un)}");
        }

        public int Length { get; set; }
        public byte[] Iterator { get; set; }
        public byte[] Un { get; set; }
        public byte Type { get; set; }
        public byte[] Sum { get; set; }
        public byte[] Currency { get; set; }
        public byte[] UserData { get; set; }

        public string TypeToString()
        {
            // Any type byte other than the five listed maps to "unknown".
            switch (Type)
            {
                case 0x00:
                    return "pay";
                case 0x01:
                    return "refund";
                case 0x04:
                    return "cancel";
                case 0xF0:
                    return "check result";
                case 0xF1:
                    return "request ID";
                default:
                    return "unknown";
            }
        }
    }
}
