// Stand-in for the iikoFront host: the plain service a run of the plug-in needs.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Cheques;

namespace Resto.Front.Api.Host
{
    /// <summary>
    /// Receipt printer: prints each &lt;left&gt; line of a slip on the console and keeps the slips.
    /// </summary>
    public sealed class ReceiptPrinter : IReceiptPrinter
    {
        public List<ReceiptSlip> Slips { get; } = new List<ReceiptSlip>();

        public void Print(ReceiptSlip slip)
        {
            lock (Slips)
            {
                Slips.Add(slip);
            }
            Console.WriteLine("----- slip -----");
            foreach (var line in slip.Doc.Elements("left"))
            {
                Console.WriteLine(line.Value);
            }
            Console.WriteLine("----------------");
        }
    }
}
