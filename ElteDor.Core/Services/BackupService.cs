using System;
using System.Globalization;
using System.IO;
using SQLite = System.Data.SQLite;
using ElteDor.Core.Data;
using ElteDor.Core.Data.Migrations;
using ElteDor.Core.Domain;

namespace ElteDor.Core.Services;

public class BackupService
{
    /// <summary>
    /// Backups with a higher db_schema_version are refused. Keep this in step with SchemaMigrator.
    /// </summary>
    private const string LatestSchemaVersion = "1";

    private static readonly string[] RequiredTables = { "users", "products", "sales", "sale_items", "settings" };

    private readonly SqliteConnectionFactory _connectionFactory;

    public BackupService(SqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Tao ban sao luu: chep an toan database dang dung sang file tam qua backup API cua SQLite,
    /// xoa license cua may nay + VACUUM tren file tam, roi copy file tam sang duong dan do nguoi dung chon.
    /// </summary>
    public void CreateBackup(string role, string destinationPath)
    {
        // Refuses the live file as the destination, so the overwrite below cannot clobber the
        // working database.
        PermissionService.RequireManager(role);
        RejectLiveDatabase(destinationPath);
        var tempPath = NewTempPath();
        try
        {
            // Uses SQLite's online backup API rather than a file copy, so the snapshot is
            // consistent while the app holds connections.
            CopyDatabase(_connectionFactory.DatabasePath, tempPath);
            using (var connection = Open(tempPath))
            {
                // The license is stripped from the copy only, never from the live file. VACUUM
                // then drops freed pages so removed rows do not linger on disk.
                Execute(connection, "DELETE FROM license;");
                Execute(connection, "VACUUM;");
            }
            File.Copy(tempPath, destinationPath, overwrite: true);
        }
        finally
        {
            DeleteQuietly(tempPath);
        }

        // Logged only after the copy succeeds. The finally block still removes the temp file on
        // failure.
        ActivityLog.Record("create", "backup", $"Sao lưu toàn bộ dữ liệu ra file \"{Path.GetFileName(destinationPath)}\"");
    }

    /// <summary>
    /// Xac nhan file (PRAGMA integrity_check + kiem tra bang + phien ban schema) -> tao backup
    /// tu dong cua du lieu hien tai (truoc-khoi-phuc-*.db) -> ghi de file live.
    /// Tra ve duong dan file tu dong backup.
    /// </summary>
    public string Restore(string role, string sourcePath)
    {
        PermissionService.RequireManager(role);
        RejectLiveDatabase(sourcePath);
        if (!File.Exists(sourcePath))
            throw new BackupException("Không tìm thấy file sao lưu.");

        var tempPath = NewTempPath();
        try
        {
            // Validation runs on a temp copy, so a bad file never touches the user's original.
            // Normal attributes clear read-only so SQLite can write to the copy.
            File.Copy(sourcePath, tempPath, overwrite: true);
            File.SetAttributes(tempPath, FileAttributes.Normal);
            PrepareForRestore(tempPath);  // throws BackupException khi file hong/thieu bang/sai dinh dang

            // Milliseconds in the name keep two restores in one second from colliding.
            var restoreBackupPath = Path.Combine(
                Path.GetDirectoryName(_connectionFactory.DatabasePath)!,
                "truoc-khoi-phuc-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + ".db");
            // The current data is saved before the overwrite. If this copy throws, the live file
            // is left untouched.
            CopyDatabase(_connectionFactory.DatabasePath, restoreBackupPath);
            CopyDatabase(tempPath, _connectionFactory.DatabasePath);

            ActivityLog.Record("update", "backup", $"Khôi phục dữ liệu từ file \"{Path.GetFileName(sourcePath)}\"");
            return restoreBackupPath;
        }
        finally
        {
            DeleteQuietly(tempPath);
        }
    }

    /// <summary>
    /// Dat file ung vien vao trang thai san sang de ghi de ban dang dung:
    /// xac nhan day la database SQLite nguyen ven, kiem bang can thiet, nang cap neu la file tu ban cu,
    /// roi giu license cua may nay. Throw BackupException voi thong bao cu the cho nguoi dung.
    /// </summary>
    private void PrepareForRestore(string path)
    {
        try
        {
            using var connection = Open(path);

            if (!string.Equals(Scalar(connection, "PRAGMA integrity_check;") as string, "ok", StringComparison.OrdinalIgnoreCase))
                throw new BackupException("File này không phải file sao lưu hợp lệ của phần mềm, hoặc đã bị hỏng.");

            foreach (var table in RequiredTables)
            {
                // `table` đến từ bảng hằng RequiredTables phía trên, không phải input người dùng.
                if (Convert.ToInt64(Scalar(connection, "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = '" + table + "';")) == 0)
                    throw new BackupException("File này không phải file sao lưu hợp lệ của phần mềm, hoặc đã bị hỏng.");
            }

            // A missing or non-numeric version is treated as not newer and goes on to migration.
            if (int.TryParse(Scalar(connection, "SELECT value FROM settings WHERE key = 'db_schema_version';") as string, out var backupVersion)
                && backupVersion > int.Parse(LatestSchemaVersion, CultureInfo.InvariantCulture))
            {
                throw new BackupException("File sao lưu được tạo bởi phiên bản phần mềm mới hơn. Hãy cập nhật phần mềm trước.");
            }

            // The upgrade runs before the manager check, so that check sees the upgraded schema.
            SchemaMigrator.MaybeUpgrade(connection);

            // Khôi phục hợp lệ phải có Quản lý còn hoạt động trong file sao lưu.
            if (Convert.ToInt64(Scalar(connection, "SELECT COUNT(*) FROM users WHERE role = 'manager' AND is_active = 1;")) == 0)
                throw new BackupException("File sao lưu không có tài khoản Quản lý nào đang hoạt động, khôi phục sẽ không đăng nhập được.");

            // Giu license cua may nay: thay dong license trong file sao luu bang dong license cua file dang dung.
            using (var command = connection.CreateCommand())
            {
                // The path is passed as a parameter, not spliced into the SQL.
                command.CommandText = "ATTACH DATABASE @path AS live;";
                command.Parameters.AddWithValue("@path", _connectionFactory.DatabasePath);
                command.ExecuteNonQuery();
            }
            // The restored file takes this machine's license rows, so a backup from another
            // machine does not bring its license.
            Execute(connection, "DELETE FROM main.license;");
            Execute(connection, "INSERT INTO main.license SELECT * FROM live.license;");
            Execute(connection, "DETACH DATABASE live;");
        }
        catch (SQLite::SQLiteException)
        {
            // Any SQLite error, including a file that is not SQLite at all, becomes the same user
            // message.
            throw new BackupException("File này không phải file sao lưu hợp lệ của phần mềm, hoặc đã bị hỏng.");
        }
    }

    private void RejectLiveDatabase(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new BackupException("Chưa chọn file.");

        // Compares full paths ignoring case, so relative paths and different casing to the same
        // file are still caught.
        if (string.Equals(Path.GetFullPath(path), Path.GetFullPath(_connectionFactory.DatabasePath), StringComparison.OrdinalIgnoreCase))
            throw new BackupException("Không được chọn chính file dữ liệu đang dùng của phần mềm.");
    }

    private static string NewTempPath() =>
        Path.Combine(Path.GetTempPath(), $"eltedor_backup_{Guid.NewGuid():N}.db");

    /// <summary>
    /// Mo file SQLite ngay ca khi file do khong phai SQLite / bi hong --
    /// van Open() duoc, nhung query se throw SQLiteException sau --
    /// PrepareForRestore se doi thanh thong bao than thien cho nguoi dung.
    /// </summary>
    private static SQLite.SQLiteConnection Open(string path)
    {
        // Opening a missing path creates an empty database file. CopyDatabase relies on this for
        // new destinations.
        var connection = new SQLite.SQLiteConnection(new SQLite.SQLiteConnectionStringBuilder
        {
            DataSource = path,
        }.ConnectionString);
        connection.Open();
        return connection;
    }

    private static void CopyDatabase(string sourcePath, string destinationPath)
    {
        using var source = Open(sourcePath);
        using var destination = Open(destinationPath);
        // -1 = chep tat ca trang trong mot buoc; 250ms cho giua cac lan thu lai khi database dang ban.
        source.BackupDatabase(destination, "main", "main", -1, null, 250);
    }

    private static void Execute(SQLite.SQLiteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    private static object? Scalar(SQLite.SQLiteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteScalar();
    }

    /// <summary>
    /// Only IOException is swallowed. Other errors, such as access denied, still propagate out of
    /// the finally block.
    /// </summary>
    private static void DeleteQuietly(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (IOException)
        {
            // File tam -- khong lam hong thao tac chinh.
        }
    }
}
