using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Host;
using ValtaRo.Properties;

namespace ValtaRo.Tests
{
    /// <summary>
    /// The stand-in host services in PluginContext, with a temporary data folder, and the settings for a run on loopback.
    /// </summary>
    internal class HostContext : IDisposable
    {
        /// <summary>
        /// Static: the same payment type and id in every context of the run.
        /// </summary>
        public static readonly PaymentType Brisaro = new PaymentType { Id = Guid.NewGuid(), Name = "Brisaro" };

        public HostContext()
        {
            // The terminal is reached on loopback; a short delay and timeout keep each test quick.
            Settings.Default["BrisaroIp"] = "127.0.0.1";
            Settings.Default["BrisaroRequestDelay"] = 20;
            Settings.Default["BrisaroTimeout"] = 300;
            // A new folder per context, so no file from an earlier test carries over.
            DataDirectory = Path.Combine(Path.GetTempPath(), "brisaro-tests-" + Guid.NewGuid().ToString("N"));
            // PluginContext is static: each new context replaces the services of the one before,
            // which is why tests run one at a time.
            PluginContext.Log = new ConsoleLog();
            // Property initializers run before this body, so Operations is already set here.
            PluginContext.Operations = Operations;
            PluginContext.Integration = new IntegrationService(DataDirectory);
        }

        public string DataDirectory { get; }

        public OperationService Operations { get; } = new OperationService();

        public ReceiptPrinter Printer { get; } = new ReceiptPrinter();

        /// <summary>
        /// The printed slips, each as its lines joined by new lines.
        /// </summary>
        public List<string> Slips => Printer.Slips.Select(s => string.Join("\n", s.Doc.Elements("left").Select(l => l.Value))).ToList();

        /// <summary>
        /// Virtual so a derived context can add its own clean-up; the folder goes with everything
        /// in it, database included.
        /// </summary>
        public virtual void Dispose()
        {
            Directory.Delete(DataDirectory, true);
        }
    }
}
