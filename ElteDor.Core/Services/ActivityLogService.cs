/*
 * Lets a manager page through, filter and count activity_log rows, and deletes rows past the
 * retention window. ListPaginated and Count share BuildFilter, so the same search, module and
 * action arguments give a page and a total that agree, and callers can combine them into a page
 * count. Because created_at is stored as invariant sortable text, ordering and comparing it as a
 * string matches time order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ElteDor.Core.Data;
using ElteDor.Core.Domain;

namespace ElteDor.Core.Services;

/// <summary>Đọc/dọn nhật ký hoạt động — riêng Quản lý (xem nhật ký), giữ 30 ngày.</summary>
public class ActivityLogService
{
    private const string DateFormat = "yyyy-MM-dd HH:mm:ss";
    private const int RetentionDays = 30;
    private const int PageSize = 20;

    private readonly SqliteConnectionFactory _connectionFactory;

    public ActivityLogService(SqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public List<ActivityLogEntry> ListPaginated(string role, int page, int pageSize = PageSize,
        string? search = null, string? module = null, string? action = null)
    {
        PermissionService.RequireManager(role);
        var result = new List<ActivityLogEntry>();
        using var connection = _connectionFactory.OpenConnection();
        using var command = connection.CreateCommand();
        var (where, parameters) = BuildFilter(search, module, action);
        // Sorting by id DESC as well breaks ties between rows logged in the same second, which
        // keeps page boundaries stable.
        command.CommandText =
            "SELECT * FROM activity_log" +
            (string.IsNullOrEmpty(where) ? "" : " WHERE " + where) +
            " ORDER BY created_at DESC, id DESC LIMIT @pageSize OFFSET @offset;";
        foreach (var p in parameters) command.Parameters.AddWithValue(p.Key, p.Value);
        command.Parameters.AddWithValue("@pageSize", pageSize);
        // Pages are 1-based: page 3 with size 20 skips 40 rows and returns rows 41 to 60.
        command.Parameters.AddWithValue("@offset", (page - 1) * pageSize);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // user_id is NULL for entries recorded with no user set, and created_at must match
            // DateFormat exactly or ParseExact throws.
            result.Add(new ActivityLogEntry
            {
                Id = Convert.ToInt64(reader["id"]),
                UserId = reader["user_id"] == DBNull.Value ? null : Convert.ToInt64(reader["user_id"]),
                UserName = reader["user_name"] as string,
                Action = (string)reader["action"],
                Module = (string)reader["module"],
                Message = reader["message"] as string,
                CreatedAt = DateTime.ParseExact((string)reader["created_at"], DateFormat, CultureInfo.InvariantCulture),
            });
        }
        return result;
    }

    public int Count(string role, string? search = null, string? module = null, string? action = null)
    {
        PermissionService.RequireManager(role);
        using var connection = _connectionFactory.OpenConnection();
        using var command = connection.CreateCommand();
        var (where, parameters) = BuildFilter(search, module, action);
        command.CommandText =
            "SELECT COUNT(*) FROM activity_log" + (string.IsNullOrEmpty(where) ? "" : " WHERE " + where) + ";";
        foreach (var p in parameters) command.Parameters.AddWithValue(p.Key, p.Value);
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>Xoá dòng cũ hơn 30 ngày.</summary>
    public void CleanupOld()
    {
        using var connection = _connectionFactory.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM activity_log WHERE created_at < @cutoff;";
        // The cutoff is now minus 30 days in local time, the same clock Record stamps with, and it
        // is compared as text.
        command.Parameters.AddWithValue("@cutoff", DateTime.Now.AddDays(-RetentionDays).ToString(DateFormat, CultureInfo.InvariantCulture));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Builds an AND-joined WHERE fragment plus its named parameters. With no usable filter it
    /// returns an empty string and no parameters, and callers then leave out WHERE.
    /// </summary>
    private static (string where, Dictionary<string, object?> parameters) BuildFilter(string? search, string? module, string? action)
    {
        var clauses = new List<string>();
        var parameters = new Dictionary<string, object?>();
        if (!string.IsNullOrWhiteSpace(search))
        {
            clauses.Add("(message LIKE @search OR user_name LIKE @search)");
            // Search is a trimmed substring match across both message and user name, so a search
            // of " abc " becomes %abc%.
            parameters["@search"] = "%" + search.Trim() + "%";
        }
        if (!string.IsNullOrEmpty(module))
        {
            clauses.Add("module = @module");
            parameters["@module"] = module;
        }
        // Any action other than these three is ignored rather than rejected, so the results come
        // back unfiltered by action.
        if (action is "create" or "update" or "delete")
        {
            clauses.Add("action = @action");
            parameters["@action"] = action;
        }
        return (string.Join(" AND ", clauses), parameters);
    }
}
