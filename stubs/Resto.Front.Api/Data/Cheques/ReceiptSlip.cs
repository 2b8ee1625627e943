// Stand-in for the iikoFront plug-in API (Resto.Front.Api): only what the Brisaro plug-in calls.
using System.Xml.Linq;

namespace Resto.Front.Api.Data.Cheques
{
    /// <summary>
    /// A slip for the receipt printer; each &lt;left&gt; element of Doc is a line.
    /// </summary>
    public class ReceiptSlip
    {
        public XElement Doc { get; set; }
    }
}
