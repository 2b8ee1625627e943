// Stand-in for the iikoFront host: the plain service a run of the plug-in needs.
using System.IO;

namespace Resto.Front.Api.Host
{
    public sealed class IntegrationService : IIntegrationService
    {
        private readonly string _dataDirectory;

        public IntegrationService(string dataDirectory)
        {
            _dataDirectory = Path.GetFullPath(dataDirectory);
            Directory.CreateDirectory(_dataDirectory);
        }

        public string GetDataStorageDirectoryPath()
        {
            return _dataDirectory;
        }
    }
}
