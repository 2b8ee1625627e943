/*
 * One document received on the print channel: a type byte and its decoded text. The constants are
 * the type codes that PrintServer.Print switches on. EndOfTransmission is the byte that
 * PrintClient strips from incoming text and sends back as an acknowledgement.
 */
namespace ValtaRo.Helpers
{
    public class PrintDocument
    {
        public const byte EndOfTransmission = 0x04;
        public const byte CheckAvailability = 0x30;
        public const byte Service = 0x31;
        public const byte CheckBankCopy = 0x32;
        public const byte CheckClientCopy = 0x33;
        public const byte PeriodReport = 0x34;
        public const byte CheckList = 0x35;
        public const byte Notification = 0x36;
        /// <summary>
        /// This type is not printed; PrintServer stores its text as the current rollback reference.
        /// </summary>
        public const byte RollbackReference = 0x38;

        #region Public Properties

        public byte Type { get; set; }
        public string Buffer { get; set; }

        public string TypeToString()
        {
            switch (Type)
            {
                case CheckAvailability:
                    return "проверка готовности";
                case Service:
                    return "служебный";
                case CheckBankCopy:
                    return "карт-чек (копия) для банка";
                case CheckClientCopy:
                    return "карт-чек (копия) для клиента";
                case PeriodReport:
                    return "сменный отчет (отчет по архиву)";
                case CheckList:
                    return "реестр карт-чеков текущей смены/архива";
                case Notification:
                    return "оповещение кассира";
                case RollbackReference:
                    return "ссылка на исходную операцию";
                default:
                    // An unrecognised type is shown with its decimal value, so 0x37 appears as
                    // "неизвестно 55".
                    return $"неизвестно {Type}";
            }
        }

        #endregion
    }
}
