using System;

using LinqToDB.Data;

namespace ValtaRo.Helpers
{
    internal static class LinqToDbTransactionHelper
    {
        /// <summary>
        /// Выполняет действие в одной транзакции: фиксирует ее или откатывает при ошибке
        /// </summary>
        public static void Execute(DataConnection db, Action action)
        {
            using (var transaction = db.BeginTransaction())
            {
                try
                {
                    action();
                    transaction.Commit();
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }
        }
    }
}
