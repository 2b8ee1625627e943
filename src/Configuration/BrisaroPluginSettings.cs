/*
 * Exposes the plug-in's application settings through IBrisaroPluginSettings. Each property reads
 * Settings.Default whenever it is accessed, so nothing is cached in this class. The plug-in
 * creates one instance and passes it to the UDP provider and the payment processor.
 */
using ValtaRo.Properties;

namespace ValtaRo.Configuration
{
    /// <summary>
    /// Настройки плагина Brisaro из конфигурации приложения (applicationSettings)
    /// </summary>
    internal sealed class BrisaroPluginSettings : IBrisaroPluginSettings
    {
        public string BrisaroIp => Settings.Default.BrisaroIp;
        public int BrisaroPort => Settings.Default.BrisaroPort;
        public int BrisaroTimeout => Settings.Default.BrisaroTimeout;
        public int BrisaroMaxCountBadRequest => Settings.Default.BrisaroMaxCountBadRequest;
        public int BrisaroRequestDelay => Settings.Default.BrisaroRequestDelay;
        public int MaxCountRequest => Settings.Default.MaxCountRequest;
        public int BrisaroSumRound => Settings.Default.BrisaroSumRound;
        public short BrisaroCurrency => Settings.Default.BrisaroCurrency;
        public int BrisaroPrintServerPort => Settings.Default.BrisaroPrintServerPort;
        public bool BrisaroUseCustomPrintServer => Settings.Default.BrisaroUseCustomPrintServer;
        public bool EnablePrintPeriodReport => Settings.Default.EnablePrintPeriodReport;
        public bool EnablePrintBillList => Settings.Default.EnablePrintBillList;
        public bool WriteCheckLog => Settings.Default.WriteCheckLog;
        public bool WriteByteLog => Settings.Default.WriteByteLog;
        /// <summary>
        /// The plug-in casts this value to EnumLogLevel, so 0 to 5 mean Trace to Fatal.
        /// </summary>
        public int LogLevel => Settings.Default.LogLevel;
    }
}
