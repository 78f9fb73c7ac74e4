/*
 * Gives typed repositories shared read, count, page and delete queries over one SQLite table. A
 * subclass supplies the table name and a row mapper, and the base class builds the SQL around
 * them. Each public method opens its own connection from the factory, runs one command and
 * disposes both before it returns, so no connection or transaction lasts beyond a call. Optional
 * filters arrive as raw SQL text plus a dictionary of named values, which are bound as parameters.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace ElteDor.Core.Data.Repositories
{
    public abstract class BaseRepository<T> where T : class
    {
        protected readonly SqliteConnectionFactory ConnectionFactory;

        protected BaseRepository(SqliteConnectionFactory connectionFactory)
        {
            ConnectionFactory = connectionFactory;
        }

        /// <summary>
        /// The name is inserted into every query built here as text; it is not bound as a
        /// parameter.
        /// </summary>
        protected abstract string TableName { get; }

        /// <summary>
        /// The caller has already moved the reader onto a row, and the mapper must read only that
        /// row. ListPaginated advances the reader itself between calls, so a mapper that also
        /// called Read would skip rows.
        /// </summary>
        protected abstract T MapRow(SQLiteDataReader reader);

        public virtual T GetById(long id)
        {
            using (var connection = ConnectionFactory.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = $"SELECT * FROM {TableName} WHERE id = @id;";
                command.Parameters.AddWithValue("@id", id);
                using (var reader = command.ExecuteReader())
                {
                    // Only the first row is mapped, and an id with no match returns null rather
                    // than throwing.
                    return reader.Read() ? MapRow(reader) : null;
                }
            }
        }

        public virtual int Count(string whereClause = null, IDictionary<string, object> parameters = null)
        {
            using (var connection = ConnectionFactory.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // A null or empty clause counts every row. Otherwise the text follows WHERE
                // unchanged, so its placeholders must match the dictionary keys.
                command.CommandText = $"SELECT COUNT(*) FROM {TableName}"
                    + (string.IsNullOrEmpty(whereClause) ? "" : $" WHERE {whereClause}") + ";";
                AddParameters(command, parameters);
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        public virtual List<T> ListPaginated(int page, int pageSize, string whereClause = null, IDictionary<string, object> parameters = null, string orderBy = "id DESC")
        {
            var items = new List<T>();
            // Pages start at 1: page 3 with pageSize 20 gives offset 40, which returns rows 41 to
            // 60 in the chosen order.
            int offset = (page - 1) * pageSize;

            using (var connection = ConnectionFactory.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // orderBy defaults to id DESC, so larger ids come first. It is spliced into the
                // SQL as text, like the where clause.
                command.CommandText = $"SELECT * FROM {TableName}"
                    + (string.IsNullOrEmpty(whereClause) ? "" : $" WHERE {whereClause}")
                    + $" ORDER BY {orderBy} LIMIT @pageSize OFFSET @offset;";

                AddParameters(command, parameters);
                command.Parameters.AddWithValue("@pageSize", pageSize);
                command.Parameters.AddWithValue("@offset", offset);

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        items.Add(MapRow(reader));
                    }
                }
            }

            return items;
        }

        public virtual void Delete(long id)
        {
            using (var connection = ConnectionFactory.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = $"DELETE FROM {TableName} WHERE id = @id;";
                command.Parameters.AddWithValue("@id", id);
                // Deleting an id that does not exist affects no rows and raises no error.
                command.ExecuteNonQuery();
            }
        }

        private static void AddParameters(SQLiteCommand command, IDictionary<string, object> parameters)
        {
            if (parameters == null)
                return;

            foreach (var pair in parameters)
            {
                // Keys are used as parameter names exactly as given, including any @ prefix. A
                // null value is sent as DBNull so that it binds as SQL NULL.
                command.Parameters.AddWithValue(pair.Key, pair.Value ?? DBNull.Value);
            }
        }
    }
}
