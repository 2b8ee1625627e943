// Stand-in for the iikoFront plug-in API (Resto.Front.Api): only what the Brisaro plug-in calls.

namespace Resto.Front.Api
{
    /// <summary>
    /// Services of the host, set by the host before it creates the plug-in.
    /// </summary>
    public static class PluginContext
    {
        public static ILog Log { get; set; }

        public static IOperationService Operations { get; set; }

        public static IIntegrationService Integration { get; set; }
    }
}
