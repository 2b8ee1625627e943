// Stand-in for the iikoFront plug-in API (Resto.Front.Api): only what the Brisaro plug-in calls.

namespace Resto.Front.Api
{
    public interface IIntegrationService
    {
        /// <summary>
        /// Folder where the plug-in keeps its own files.
        /// </summary>
        string GetDataStorageDirectoryPath();
    }
}
