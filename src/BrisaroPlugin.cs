/*
 * Builds the Brisaro payment processor and its dependencies, then registers it with iikoFront when
 * the plug-in is constructed. Settings and logger are created first, and the UDP provider, payment
 * repository and resolution service are passed into the processor. Dispose undoes this: it
 * unregisters the payment system, then closes the UDP provider.
 */
using System;
using System.Text;
using Resto.Front.Api;
using ValtaRo.Configuration;
using ValtaRo.Helpers;
using ValtaRo.Models;
using ValtaRo.Services;
using ValtaRo.Services.BrisaroPayments;

namespace ValtaRo
{
    /// <summary>
    /// Плагин Brisaro: создает процессор оплаты и регистрирует его в iikoFront
    /// </summary>
    public sealed class BrisaroPlugin : IFrontPlugin
    {
        /// <summary>
        /// Kept as a field so Dispose can close it.
        /// </summary>
        private readonly UdpProvider _udpProvider;
        private readonly IDisposable _paymentSystemRegistration;

        public BrisaroPlugin()
        {
            // Слипы терминала приходят в windows-1251
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var settings = new BrisaroPluginSettings();
            // The integer LogLevel setting is cast to EnumLogLevel.
            var logger = new BrisaroPluginLogger((EnumLogLevel)settings.LogLevel);
            _udpProvider = new UdpProvider(settings, logger);
            var paymentRepository = new BrisaroPaymentRepository(logger);
            var paymentResolutionService = new BrisaroPaymentResolutionService(paymentRepository, logger);
            var paymentProcessor = new BrisaroPaymentProcessor(_udpProvider, paymentRepository, paymentResolutionService, settings, logger);
            // The returned registration is kept until Dispose.
            _paymentSystemRegistration = PluginContext.Operations.RegisterPaymentSystem(paymentProcessor);
        }

        public void Dispose()
        {
            // Unregisters first, then closes the UDP provider the processor uses.
            _paymentSystemRegistration.Dispose();
            _udpProvider.Close();
        }
    }
}
