/*
 * Reads and writes one amount per calendar day in expenses_daily, keyed by day of month within a
 * given month. GetForMonth returns only the days that have a row. SaveMonth writes a dictionary of
 * the same shape back in one transaction, storing positive amounts and deleting days set to zero
 * or below.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;

namespace ElteDor.Core.Data.Repositories
{
    public class DailyExpenseRepository
    {
        private const string DateFormat = "yyyy-MM-dd HH:mm:ss";
        private readonly SqliteConnectionFactory _connectionFactory;

        public DailyExpenseRepository(SqliteConnectionFactory connectionFactory)
        {
            _connectionFactory = connectionFactory;
        }

        public Dictionary<int, decimal> GetForMonth(string month)
        {
            var result = new Dictionary<int, decimal>();
            using (var connection = _connectionFactory.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // month must equal the first seven characters of expense_date, which is the
                // year-month part of a yyyy-MM-dd value.
                command.CommandText = "SELECT expense_date, amount FROM expenses_daily WHERE substr(expense_date, 1, 7) = @month;";
                command.Parameters.AddWithValue("@month", month);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string date = (string)reader["expense_date"];
                        // Characters 9 and 10 of a yyyy-MM-dd date hold the day, so a date ending
                        // in -07 becomes key 7. A shorter date string makes Substring throw.
                        int day = int.Parse(date.Substring(8, 2), CultureInfo.InvariantCulture);
                        result[day] = Convert.ToDecimal(reader["amount"]);
                    }
                }
            }

            return result;
        }

        public void SaveMonth(string month, Dictionary<int, decimal> dailyAmounts)
        {
            using (var connection = _connectionFactory.OpenConnection())
            using (var transaction = connection.BeginTransaction())
            {
                string now = DateTime.Now.ToString(DateFormat, CultureInfo.InvariantCulture);
                foreach (var pair in dailyAmounts)
                {
                    // D2 pads the day to two digits, so key 7 becomes the month followed by -07,
                    // matching the stored yyyy-MM-dd form.
                    string date = $"{month}-{pair.Key:D2}";
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        // A positive amount is upserted on the UNIQUE expense_date. On conflict
                        // only amount and updated_at change, so the first created_at is kept. Zero
                        // or a negative amount removes the day. Days missing from the dictionary
                        // are left as they are.
                        if (pair.Value > 0)
                        {
                            command.CommandText =
                                @"INSERT INTO expenses_daily (expense_date, amount, created_at, updated_at)
                                  VALUES (@date, @amount, @createdAt, @updatedAt)
                                  ON CONFLICT(expense_date) DO UPDATE SET amount = @amount, updated_at = @updatedAt;";
                            command.Parameters.AddWithValue("@date", date);
                            command.Parameters.AddWithValue("@amount", pair.Value);
                            command.Parameters.AddWithValue("@createdAt", now);
                            command.Parameters.AddWithValue("@updatedAt", now);
                        }
                        else
                        {
                            command.CommandText = "DELETE FROM expenses_daily WHERE expense_date = @date;";
                            command.Parameters.AddWithValue("@date", date);
                        }

                        command.ExecuteNonQuery();
                    }
                }

                // All days commit together. If any command throws, the transaction is disposed
                // without a commit and none of the month's changes persist.
                transaction.Commit();
            }
        }
    }
}
