using System;
using System.Security.Cryptography;
using System.Text;
using ElteDor.Core.Data.Repositories;
using ElteDor.Core.Domain;

namespace ElteDor.Core.Services;

public class AuthService
{
    private readonly UserRepository _userRepository;
    private readonly Func<string?>? _licenseKeyProvider;

    /// <summary>Bảng chữ mã khôi phục (bỏ I/O/0/1 dễ nhầm) — 32 ký tự.</summary>
    private const string RecoveryAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>16 ký tự = ~80 bit.</summary>
    private const int RecoveryCodeLength = 16;

    public const int MinPasswordLength = 6;

    public AuthService(UserRepository userRepository, Func<string?>? licenseKeyProvider = null)
    {
        _userRepository = userRepository;
        _licenseKeyProvider = licenseKeyProvider;
    }

    /// <summary>Mã kích hoạt hiện tại (đã kích hoạt) có dùng để khôi phục mật khẩu không.</summary>
    public bool HasLicenseRecoveryKey() => !string.IsNullOrWhiteSpace(_licenseKeyProvider?.Invoke());

    public bool HasAnyUser() => _userRepository.HasAnyUser();

    /// <summary>Tài khoản Manager đầu tiên — chỉ cho phép khi chưa có user nào trong hệ thống.</summary>
    public User CreateFirstManager(string username, string password, string displayName)
    {
        if (_userRepository.HasAnyUser())
            throw new AuthException("Đã có tài khoản trong hệ thống, không thể tạo tài khoản Quản lý đầu tiên lần nữa.");
        return CreateUser(username, password, displayName, "manager");
    }

    /// <summary>
    /// Username is not trimmed here, while the reset path trims its lookup.
    /// </summary>
    public User CreateUser(string username, string password, string displayName, string role)
    {
        if (_userRepository.GetByUsername(username) != null)
            throw new AuthException("Tên đăng nhập đã tồn tại.");

        var user = new User
        {
            Username = username,
            PasswordHash = PasswordHasher.Hash(password),
            DisplayName = displayName,
            Role = role,
            IsActive = true,
        };
        user.Id = _userRepository.Insert(user);
        ActivityLog.Record("create", "user",
            $"Tạo tài khoản \"{username}\" (vai trò {(role == "manager" ? "Quản lý" : "Nhân viên")})");
        return user;
    }

    /// <summary>Xác thực đăng nhập. Trả null nếu sai tên đăng nhập / mật khẩu / tài khoản bị khoá.</summary>
    public User? Authenticate(string username, string password)
    {
        var user = _userRepository.GetByUsername(username);
        // Inactive accounts are rejected before the hash check, with the same null as a wrong
        // password, so the caller cannot tell them apart.
        if (user == null || !user.IsActive) return null;
        if (!PasswordHasher.Verify(password, user.PasswordHash)) return null;
        return user;
    }

    /// <summary>Tạo/thay mã khôi phục mật khẩu mới cho tài khoản — chỉ Quản lý.</summary>
    /// <returns>Mã khôi phục vừa tạo ra — chỉ hiển thị 1 lần, không lưu plaintext.</returns>
    public string IssueRecoveryCode(long userId)
    {
        var user = _userRepository.GetById(userId);
        if (user == null || !user.IsActive || user.Role != "manager")
            throw new AuthException("Chỉ tài khoản Quản lý đang hoạt động mới có mã khôi phục.");

        // Replaces any earlier code; only the hash is kept, so the old code stops working once
        // Update runs.
        var code = AssignNewRecoveryCode(user);
        _userRepository.Update(user);
        ActivityLog.Record("update", "user", $"Tạo mã khôi phục cho tài khoản \"{user.Username}\"");
        return code;
    }

    /// <summary>
    /// Quên mật khẩu — tự phục vụ, đúng tên đăng nhập + mã khôi phục (hoặc mã kích hoạt phần mềm).
    /// Thành công trả mã khôi phục MỚI (plaintext, chỉ hiển thị lần này),
    /// trả null khi khôi phục bằng mã kích hoạt (không cần mã mới cho lần này).
    /// </summary>
    public string? ResetPasswordWithRecoveryCode(string username, string recoveryCode, string newPassword)
    {
        if (string.IsNullOrWhiteSpace(newPassword) || newPassword.Length < MinPasswordLength)
            throw new AuthException($"Mật khẩu mới phải có ít nhất {MinPasswordLength} ký tự.");

        // A null or blank username becomes an empty lookup instead of throwing.
        var user = _userRepository.GetByUsername((username ?? "").Trim());
        var normalizedInput = NormalizeRecoveryCode(recoveryCode);
        var licenseKey = NormalizeRecoveryCode(_licenseKeyProvider?.Invoke());
        // Mã kích hoạt chỉ được chấp nhận thay mã khôi phục khi phần mềm đã kích hoạt.
        bool isLicenseFallback = licenseKey.Length > 0 && normalizedInput == licenseKey;
        // Every failure reason gives the same message, so it does not reveal which part was wrong.
        if (user == null || !user.IsActive || user.Role != "manager" ||
            (!isLicenseFallback && !PasswordHasher.Verify(normalizedInput, user.RecoveryCodeHash!)))
        {
            throw new AuthException("Tên đăng nhập hoặc mã khôi phục không đúng.");
        }

        user.PasswordHash = PasswordHasher.Hash(newPassword);
        // The license-key path keeps the existing recovery code. The normal path rotates it, so a
        // used code cannot be reused.
        string? newCode = isLicenseFallback ? null : AssignNewRecoveryCode(user);
        _userRepository.Update(user);
        ActivityLog.Record("update", "user",
            $"Khôi phục mật khẩu tài khoản \"{user.Username}\" bằng {(isLicenseFallback ? "mã kích hoạt" : "mã khôi phục")}");
        return newCode;
    }

    /// <summary>Sinh mã khôi phục mới 16 ký tự ngẫu nhiên, gán hash vào user, trả plaintext.</summary>
    private static string AssignNewRecoveryCode(User user)
    {
        var bytes = new byte[RecoveryCodeLength];
        using (var rng = RandomNumberGenerator.Create())
            rng.GetBytes(bytes);

        var sb = new StringBuilder();
        for (int i = 0; i < bytes.Length; i++)
        {
            if (i > 0 && i % 4 == 0) sb.Append('-');  // chỉ dễ đọc khi hiển thị/nhập, KHÔNG đưa vào phần hash
            // Exactly 16 symbols in groups of 4, for example XXXX-XXXX-XXXX-XXXX, which is 19
            // characters shown.
            sb.Append(RecoveryAlphabet[bytes[i] % RecoveryAlphabet.Length]);
        }
        var code = sb.ToString();
        // Hashing the normalized form lets hyphens, spaces and lowercase input still verify.
        user.RecoveryCodeHash = PasswordHasher.Hash(NormalizeRecoveryCode(code));
        return code;
    }

    /// <summary>Chuẩn hoá để so sánh/hash nhất quán bất kể hyphen/khoảng trắng/hoa-thường.</summary>
    private static string NormalizeRecoveryCode(string? code) =>
        (code ?? string.Empty).Replace("-", string.Empty).Replace(" ", string.Empty).Trim().ToUpperInvariant();
}
