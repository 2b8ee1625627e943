// Stand-in for the Brisaro card terminal (a device): one operation it was asked for, kept by UN and type.
using System;

namespace BrisaroTerminal
{
    internal sealed class TerminalOperation
    {
        public string Un { get; set; }
        public byte Type { get; set; }
        public int Sum { get; set; }
        public short Currency { get; set; }
        public string UserData { get; set; }
        public DateTime Time { get; set; }

        /// <summary>
        /// Set once the operation has run: the final answer's code (0 not success, 1 success).
        /// </summary>
        public bool Done { get; set; }
        public byte Code { get; set; }

        public string AuthCode { get; set; } = string.Empty;
        public string Pan { get; set; } = string.Empty;
        public string Reference { get; set; }
        public bool Canceled { get; set; }
        public int Refunded { get; set; }
        public bool Reconciled { get; set; }
    }
}
