/*
 * Empties every table in the list inside one transaction, after a manager role check and an exact
 * confirmation phrase.
 */
using System;
using System.Data.SQLite;
using ElteDor.Core.Data;

namespace ElteDor.Core.Services
{
    public class DataWipeService
    {
        public const string RequiredConfirmationPhrase = "XÓA TOÀN BỘ DỮ LIỆU";

        /// <summary>
        /// Tables are deleted in list order. sale_items, which holds sale_id, is cleared before
        /// sales.
        /// </summary>
        private static readonly string[] TablesInDeleteOrder = new[]
        {
            "sale_items",
            "sales",
            "products",
            "sellers",
            "suppliers",
            "customers",
            "expenses_monthly",
            "expenses_daily",
            "warranty_settings",
            "license",
            "activity_log",
            "settings",
            "users",
        };

        private readonly SqliteConnectionFactory _connectionFactory;

        public DataWipeService(SqliteConnectionFactory connectionFactory)
        {
            _connectionFactory = connectionFactory;
        }

        public void WipeAllData(string role, string confirmationText)
        {
            PermissionService.RequireManager(role);

            // The comparison is ordinal and case-sensitive, so different casing or extra spaces
            // are rejected.
            if (confirmationText != RequiredConfirmationPhrase)
                throw new ArgumentException($"Vui lòng gõ đúng \"{RequiredConfirmationPhrase}\" để xác nhận.");

            using var connection = _connectionFactory.OpenConnection();
            using var transaction = connection.BeginTransaction();
            foreach (var table in TablesInDeleteOrder)
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // The name is interpolated because SQL parameters cannot stand in for a table
                // name. Names come only from the fixed array above.
                command.CommandText = $"DELETE FROM {table};";
                command.ExecuteNonQuery();
            }
            // If any DELETE throws, Commit is skipped and disposing the transaction rolls it back,
            // so no table is left partly wiped.
            transaction.Commit();
        }
    }
}
