// Stand-in for the iikoFront host: the plain service a run of the plug-in needs.
using System;

namespace Resto.Front.Api.Host
{
    /// <summary>
    /// Plug-in log: a line per message on the console's error stream.
    /// </summary>
    public sealed class ConsoleLog : ILog
    {
        public void Info(string message)
        {
            Console.Error.WriteLine("INFO  " + message);
        }

        public void Warn(string message)
        {
            Console.Error.WriteLine("WARN  " + message);
        }

        public void Error(string message)
        {
            Console.Error.WriteLine("ERROR " + message);
        }

        public void Error(string message, Exception exception)
        {
            Console.Error.WriteLine("ERROR " + message + Environment.NewLine + exception);
        }
    }
}
