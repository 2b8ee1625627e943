/*
 * Opens a linq2db connection to a SQLite file named brisaro_payments.db in the plugin's data
 * storage directory. Each constructor call brings the schema up to date before the instance is
 * used. It creates the BrisaroPayments table when it is absent and adds the BankId,
 * RollbackReference and ReconciledAtUtc columns when an existing table lacks them. It also creates
 * the index on OrderId and PaymentTypeId, the two columns the repository's lookups filter on.
 */
using System;
using System.IO;
using System.Linq;

using LinqToDB;
using LinqToDB.Data;
using LinqToDB.DataProvider.SQLite;

using Resto.Front.Api;

using ValtaRo.Models.Sql;

namespace ValtaRo.Services.BrisaroPayments
{
    internal sealed class BrisaroPaymentDbContext : DataConnection
    {
        public ITable<BrisaroPaymentRecord> Payments => this.GetTable<BrisaroPaymentRecord>();

        public BrisaroPaymentDbContext()
            : base(SQLiteTools.GetDataProvider(), BuildConnectionString())
        {
            EnsureSchema();
        }

        public static string GetDatabaseFilePath()
        {
            var dataDir = PluginContext.Integration.GetDataStorageDirectoryPath();
            return Path.Combine(dataDir, "brisaro_payments.db");
        }

        private static string BuildConnectionString()
        {
            var path = GetDatabaseFilePath();

            // The file is created if it is absent, journaling uses write-ahead logging, and
            // foreign keys are enforced.
            return "Data Source=" + path + ";"
                + "Version=3;"
                + "Mode=ReadWriteCreate;"
                + "Cache=Private;"
                + "Foreign Keys=True;"
                + "journal_mode=WAL;";
        }

        private void EnsureSchema()
        {
            var hasTable = this.Query<int>(
                "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'BrisaroPayments'");

            if (hasTable.First() == 0)
                this.CreateTable<BrisaroPaymentRecord>();

            EnsureColumn("BankId", "TEXT");
            EnsureColumn("RollbackReference", "TEXT");
            EnsureColumn("ReconciledAtUtc", "DATETIME");

            this.Execute(
                "CREATE INDEX IF NOT EXISTS idx_BrisaroPayments_order_type "
                + "ON BrisaroPayments(OrderId, PaymentTypeId);");
        }

        private void EnsureColumn(string columnName, string columnType)
        {
            var columnCount = this.Query<int>(
                "SELECT COUNT(*) FROM pragma_table_info('BrisaroPayments') WHERE name = @name",
                new DataParameter("name", columnName));

            var exists = columnCount.First() > 0;

            if (!exists)
                this.Execute("ALTER TABLE BrisaroPayments ADD COLUMN " + columnName + " " + columnType + ";");
        }
    }
}
