// Stand-in for the iikoFront plug-in API (Resto.Front.Api): only what the Brisaro plug-in calls.
using System;

namespace Resto.Front.Api
{
    /// <summary>
    /// A plug-in: the host creates it and disposes it when it unloads.
    /// </summary>
    public interface IFrontPlugin : IDisposable
    {
    }
}
