namespace ElteDor.Core.Services;

/// <summary>
/// Ngữ cảnh người dùng hiện tại cho ghi nhật ký hoạt động — tên người dùng được lưu cùng mỗi dòng nhật ký.
/// </summary>
public static class ActivityContext
{
    /// <summary>
    /// Static, so one signed-in user per process; every later ActivityLog.Record call stamps this
    /// id and name until Clear runs.
    /// </summary>
    public static long? CurrentUserId { get; private set; }
    public static string? CurrentUserName { get; private set; }

    public static void SetCurrentUser(long userId, string userName)
    {
        CurrentUserId = userId;
        CurrentUserName = userName;
    }

    /// <summary>
    /// After Clear, log rows get a null user_id and the fallback name.
    /// </summary>
    public static void Clear()
    {
        CurrentUserId = null;
        CurrentUserName = null;
    }
}
