/*
 * Reads and writes accounts in the users table, including password and recovery hashes, role and
 * active flag. Insert stores a new account and returns its rowid. Update rewrites every editable
 * column from the passed object, so callers must pass in a fully loaded User. Lookup by username
 * ignores case, and CountActiveManagers counts managers other than a given id. HasAnyUser and
 * ListAll rely on the base class's Count and ListPaginated, while MapRow turns each row into a
 * User.
 */
using ElteDor.Core.Domain;
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace ElteDor.Core.Data.Repositories
{
    public class UserRepository : BaseRepository<User>
    {
        private const string DateFormat = "yyyy-MM-dd HH:mm:ss";

        public UserRepository(SqliteConnectionFactory connectionFactory) : base(connectionFactory) { }

        protected override string TableName => "users";

        /// <summary>
        /// True when the base Count, called with both arguments null, returns more than zero. An
        /// empty table gives false.
        /// </summary>
        public bool HasAnyUser() => Count(null, null) > 0;

        public long Insert(User user)
        {
            using var connection = ConnectionFactory.OpenConnection();
            using var cmd = connection.CreateCommand();

            // recovery_code_hash is not part of the insert. In this class it is set only through
            // Update.
            cmd.CommandText = @"
                INSERT INTO users (username, password_hash, display_name, role, is_active, created_at)
                VALUES (@username, @passwordHash, @displayName, @role, @isActive, @createdAt);
                SELECT last_insert_rowid();
            ";

            // Keeps a CreatedAt set by the caller; only the default value is replaced with the
            // current local time.
            if (user.CreatedAt == default)
                user.CreatedAt = DateTime.Now;

            cmd.Parameters.AddWithValue("@username", user.Username);
            cmd.Parameters.AddWithValue("@passwordHash", user.PasswordHash);
            cmd.Parameters.AddWithValue("@displayName", (object?)user.DisplayName ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@role", user.Role);
            // is_active is stored as the integer 1 or 0, and MapRow reads any non-zero value back
            // as true.
            cmd.Parameters.AddWithValue("@isActive", user.IsActive ? 1 : 0);
            cmd.Parameters.AddWithValue("@createdAt", user.CreatedAt.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture));

            return Convert.ToInt64(cmd.ExecuteScalar());
        }

        public void Update(User user)
        {
            using var connection = ConnectionFactory.OpenConnection();
            using var cmd = connection.CreateCommand();

            // Both hashes are written back from the object on every call. A User whose
            // RecoveryCodeHash is null clears the stored code, and PasswordHash must hold the
            // current hash. Username and created_at are not changed here.
            cmd.CommandText = @"
                UPDATE users
                SET display_name = @displayName,
                    role = @role,
                    is_active = @isActive,
                    password_hash = @passwordHash,
                    recovery_code_hash = @recoveryCodeHash
                WHERE id = @id;
            ";

            // Parameters are matched by name, so adding this one first does not affect binding.
            cmd.Parameters.AddWithValue("@recoveryCodeHash", (object?)user.RecoveryCodeHash ?? DBNull.Value);

            cmd.Parameters.AddWithValue("@displayName", (object?)user.DisplayName ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@role", user.Role);
            cmd.Parameters.AddWithValue("@isActive", user.IsActive ? 1 : 0);
            cmd.Parameters.AddWithValue("@passwordHash", user.PasswordHash);
            cmd.Parameters.AddWithValue("@id", user.Id);
            cmd.ExecuteNonQuery();
        }

        public User? GetByUsername(string username)
        {
            using var connection = ConnectionFactory.OpenConnection();
            using var cmd = connection.CreateCommand();
            // NOCASE folds only ASCII letters, so "Admin" finds "admin". LIMIT 1 returns a single
            // row even when several names differ only in case, and without ORDER BY which one
            // comes back is not defined. No match gives null.
            cmd.CommandText = "SELECT * FROM users WHERE username = @username COLLATE NOCASE LIMIT 1;";
            cmd.Parameters.AddWithValue("@username", username);
            
            using var reader = cmd.ExecuteReader();
            return reader.Read() ? MapRow(reader) : null;
        }

        public List<User> ListAll()
        {
            return ListPaginated(1, int.MaxValue, null, null, "id ASC");
        }

        public int CountActiveManagers(long excludeUserId)
        {
            using var connection = ConnectionFactory.OpenConnection();
            using var cmd = connection.CreateCommand();
            // Counts active users whose role is exactly "manager", leaving out excludeUserId. A
            // result of 0 means no other active manager exists.
            cmd.CommandText = "SELECT COUNT(*) FROM users WHERE role = @role AND is_active = 1 AND id != @excludeId;";
            cmd.Parameters.AddWithValue("@role", "manager");
            cmd.Parameters.AddWithValue("@excludeId", excludeUserId);
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        protected override User MapRow(SQLiteDataReader reader)
        {
            // recovery_code_hash and display_name may be NULL, and the as-cast turns DBNull into
            // null. The hard casts on the other text columns throw on NULL, and a created_at not
            // in DateFormat makes ParseExact throw.
            return new User
            {
                Id = Convert.ToInt64(reader["id"]),
                Username = (string)reader["username"],
                PasswordHash = (string)reader["password_hash"],
                RecoveryCodeHash = reader["recovery_code_hash"] as string,
                DisplayName = reader["display_name"] as string,
                Role = (string)reader["role"],
                IsActive = Convert.ToInt64(reader["is_active"]) != 0,
                CreatedAt = DateTime.ParseExact((string)reader["created_at"], DateFormat, System.Globalization.CultureInfo.InvariantCulture)
            };
        }
    }
}
