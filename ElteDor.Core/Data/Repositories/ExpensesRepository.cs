/*
 * Stores one row of fixed monthly cost categories per month in expenses_monthly and limits the
 * table to MaxMonths rows. GetByMonth never returns null: a missing month yields an object with
 * only Month set. Save chooses UPDATE or INSERT by first counting that month's rows. Only after an
 * insert does it prune the oldest months, so that the newest 24 remain.
 */
using System;
using System.Data.SQLite;
using ElteDor.Core.Domain;

namespace ElteDor.Core.Data.Repositories
{
    public class ExpensesRepository
    {
        /// <summary>
        /// TrimToMaxMonths enforces this row limit after each new month is inserted.
        /// </summary>
        private const int MaxMonths = 24;
        private readonly SqliteConnectionFactory _connectionFactory;

        public ExpensesRepository(SqliteConnectionFactory connectionFactory)
        {
            _connectionFactory = connectionFactory;
        }

        public MonthlyExpenses GetByMonth(string month)
        {
            using (var connection = _connectionFactory.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT * FROM expenses_monthly WHERE month = @month;";
                command.Parameters.AddWithValue("@month", month);
                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return new MonthlyExpenses
                        {
                            Month = month,
                            Rent = Convert.ToDecimal(reader["rent"]),
                            Electricity = Convert.ToDecimal(reader["electricity"]),
                            Water = Convert.ToDecimal(reader["water"]),
                            Internet = Convert.ToDecimal(reader["internet"]),
                            Staff = Convert.ToDecimal(reader["staff"]),
                            Marketing = Convert.ToDecimal(reader["marketing"]),
                            Other = Convert.ToDecimal(reader["other"]),
                        };
                    }
                }
            }

            // When no row exists, the result carries the month and whatever defaults
            // MonthlyExpenses gives its other properties.
            return new MonthlyExpenses { Month = month };
        }

        public void Save(MonthlyExpenses expenses)
        {
            using (var connection = _connectionFactory.OpenConnection())
            {
                // The existence check and the write run as separate commands on one connection,
                // with no transaction around them.
                bool exists;
                using (var checkCommand = connection.CreateCommand())
                {
                    checkCommand.CommandText = "SELECT COUNT(*) FROM expenses_monthly WHERE month = @month;";
                    checkCommand.Parameters.AddWithValue("@month", expenses.Month);
                    exists = Convert.ToInt64(checkCommand.ExecuteScalar()) > 0;
                }

                using (var command = connection.CreateCommand())
                {
                    if (exists)
                    {
                        // An update leaves created_at as it was first written.
                        command.CommandText =
                            @"UPDATE expenses_monthly SET rent=@rent, electricity=@electricity, water=@water,
                                internet=@internet, staff=@staff, marketing=@marketing, other=@other
                              WHERE month=@month;";
                    }
                    else
                    {
                        command.CommandText =
                            @"INSERT INTO expenses_monthly (month, rent, electricity, water, internet, staff,
                                marketing, other, created_at)
                              VALUES (@month, @rent, @electricity, @water, @internet, @staff, @marketing, @other, @createdAt);";
                        command.Parameters.AddWithValue("@createdAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    }

                    // The shared parameters are bound after the SQL is chosen. The UPDATE text has
                    // no @createdAt, which is why that value is bound only on the insert path.
                    command.Parameters.AddWithValue("@month", expenses.Month);
                    command.Parameters.AddWithValue("@rent", expenses.Rent);
                    command.Parameters.AddWithValue("@electricity", expenses.Electricity);
                    command.Parameters.AddWithValue("@water", expenses.Water);
                    command.Parameters.AddWithValue("@internet", expenses.Internet);
                    command.Parameters.AddWithValue("@staff", expenses.Staff);
                    command.Parameters.AddWithValue("@marketing", expenses.Marketing);
                    command.Parameters.AddWithValue("@other", expenses.Other);
                    command.ExecuteNonQuery();
                }

                // An update never changes the row count, so pruning is only needed after an
                // insert.
                if (!exists)
                {
                    TrimToMaxMonths(connection);
                }
            }
        }

        private static void TrimToMaxMonths(SQLiteConnection connection)
        {
            int total;
            using (var countCommand = connection.CreateCommand())
            {
                countCommand.CommandText = "SELECT COUNT(*) FROM expenses_monthly;";
                total = Convert.ToInt32(countCommand.ExecuteScalar());
            }

            // Nothing is deleted while the table is at or under the limit.
            if (total <= MaxMonths)
                return;

            // With 26 rows and a limit of 24, toDelete is 2 and the two lowest months are removed.
            // If the month just inserted sorts lowest, it is one of the rows removed.
            int toDelete = total - MaxMonths;
            using (var deleteCommand = connection.CreateCommand())
            {
                deleteCommand.CommandText =
                    "DELETE FROM expenses_monthly WHERE id IN (SELECT id FROM expenses_monthly ORDER BY month ASC LIMIT @excess);";
                deleteCommand.Parameters.AddWithValue("@excess", toDelete);
                deleteCommand.ExecuteNonQuery();
            }
        }
    }
}
