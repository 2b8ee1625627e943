/*
 * Read-only settings contract that the plug-in passes to the UDP provider and payment processor;
 * BrisaroPluginSettings implements it from application settings.
 */
namespace ValtaRo.Configuration
{
    /// <summary>
    /// Настройки плагина Brisaro
    /// </summary>
    internal interface IBrisaroPluginSettings
    {
        string BrisaroIp { get; }
        int BrisaroPort { get; }
        int BrisaroTimeout { get; }
        int BrisaroMaxCountBadRequest { get; }
        int BrisaroRequestDelay { get; }
        int MaxCountRequest { get; }
        int BrisaroSumRound { get; }
        short BrisaroCurrency { get; }
        int BrisaroPrintServerPort { get; }
        bool BrisaroUseCustomPrintServer { get; }
        bool EnablePrintPeriodReport { get; }
        bool EnablePrintBillList { get; }
        bool WriteCheckLog { get; }
        bool WriteByteLog { get; }
        /// <summary>
        /// Read as an integer and cast to EnumLogLevel by the plug-in.
        /// </summary>
        int LogLevel { get; }
    }
}
