/*
 * Writes one activity row per call into the activity_log table, stamped with whichever user
 * ActivityContext currently holds and the local time. Initialize must run first with a connection
 * factory; until then every Record call returns without writing anything.
 */
using System;
using ElteDor.Core.Data;

namespace ElteDor.Core.Services;

public static class ActivityLog
{
    /// <summary>
    /// This is a fixed-width, sortable text form; ActivityLogService parses and compares created_at
    /// with the same pattern, so the two must stay in step.
    /// </summary>
    private const string DateFormat = "yyyy-MM-dd HH:mm:ss";
    private static SqliteConnectionFactory? _connectionFactory;

    public static void Initialize(SqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Ghi 1 dòng nhật ký hoạt động — best-effort, KHÔNG được làm hỏng thao tác nghiệp vụ nếu lỗi.
    /// </summary>
    public static void Record(string action, string module, string message)
    {
        if (_connectionFactory == null) return;
        try
        {
            using var connection = _connectionFactory.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = @"INSERT INTO activity_log (user_id, user_name, action, module, message, created_at)
VALUES (@userId, @userName, @action, @module, @message, @createdAt);";
            // When no user is set, user_id is stored as SQL NULL and user_name gets a fixed
            // placeholder.
            command.Parameters.AddWithValue("@userId", (object?)ActivityContext.CurrentUserId ?? DBNull.Value);
            command.Parameters.AddWithValue("@userName", ActivityContext.CurrentUserName ?? "Không xác định");
            command.Parameters.AddWithValue("@action", action);
            command.Parameters.AddWithValue("@module", module);
            command.Parameters.AddWithValue("@message", message);
            command.Parameters.AddWithValue("@createdAt", DateTime.Now.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture));
            command.ExecuteNonQuery();
        }
        catch
        {
        }
    }
}
