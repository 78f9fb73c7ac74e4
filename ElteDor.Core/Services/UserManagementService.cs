using System.Collections.Generic;
using ElteDor.Core.Data.Repositories;
using ElteDor.Core.Domain;

namespace ElteDor.Core.Services;

/// <summary>
/// Account management on the settings screen. Every member requires the manager role; rule
/// failures are reported as AuthException with a message for the user.
/// </summary>
public class UserManagementService
{
    private readonly UserRepository _userRepository;
    private readonly AuthService _authService;

    public UserManagementService(UserRepository userRepository, AuthService authService)
    {
        _userRepository = userRepository;
        _authService = authService;
    }

    public IEnumerable<User> ListUsers(string role)
    {
        PermissionService.RequireManager(role);
        return _userRepository.ListAll();
    }

    /// <summary>
    /// Creates the account through AuthService.CreateUser, which refuses a taken username and
    /// writes the log entry.
    /// </summary>
    public User CreateEmployee(string role, string username, string password, string? displayName, string employeeRole)
    {
        PermissionService.RequireManager(role);
        if (string.IsNullOrWhiteSpace(username))
            throw new AuthException("Tên đăng nhập không được để trống.");
        RequireValidPassword(password);
        RequireKnownRole(employeeRole);
        return _authService.CreateUser(username, password, displayName, employeeRole);
    }

    /// <summary>
    /// The stored user is loaded and only its display name, role and active flag change, because
    /// UserRepository.Update rewrites every column including the hashes.
    /// </summary>
    public void UpdateUser(string role, long userId, string? displayName, string newRole, bool isActive)
    {
        PermissionService.RequireManager(role);
        RequireKnownRole(newRole);
        var user = GetExisting(userId);

        // Demoting or deactivating an active manager is refused when no other active manager
        // would be left, so the shop never loses access to the manager screens.
        bool losesManager = user.Role == "manager" && user.IsActive && (newRole != "manager" || !isActive);
        if (losesManager && _userRepository.CountActiveManagers(userId) == 0)
            throw new AuthException("Phải còn ít nhất một tài khoản Quản lý đang hoạt động.");

        user.DisplayName = displayName;
        user.Role = newRole;
        user.IsActive = isActive;
        _userRepository.Update(user);
        ActivityLog.Record("update", "user", $"Sửa tài khoản \"{user.Username}\"");
    }

    public void ResetPassword(string role, long userId, string newPassword)
    {
        PermissionService.RequireManager(role);
        RequireValidPassword(newPassword);
        var user = GetExisting(userId);

        user.PasswordHash = PasswordHasher.Hash(newPassword);
        _userRepository.Update(user);
        ActivityLog.Record("update", "user", $"Đặt lại mật khẩu tài khoản \"{user.Username}\"");
    }

    private User GetExisting(long userId)
    {
        return _userRepository.GetById(userId) ?? throw new AuthException("Không tìm thấy tài khoản.");
    }

    private static void RequireValidPassword(string password)
    {
        if (string.IsNullOrEmpty(password) || password.Length < AuthService.MinPasswordLength)
            throw new AuthException($"Mật khẩu phải có ít nhất {AuthService.MinPasswordLength} ký tự.");
    }

    private static void RequireKnownRole(string employeeRole)
    {
        if (employeeRole != "manager" && employeeRole != "staff")
            throw new AuthException("Vai trò không hợp lệ.");
    }
}
