using System;

namespace ElteDor.Core.Services;

public static class CodeGenerator
{
    private const int MaxAttempts = 20;
    /// <summary>
    /// A shared Random that is not thread-safe, and not suited to secret values.
    /// </summary>
    private static readonly Random Random = new();

    /// <summary>
    /// Sinh mã <paramref name="digitCount"/> chữ số (có thể dẫn đầu 0) ghép sau <paramref name="prefix"/>.
    /// <paramref name="codeExists"/> trả true nếu mã đã tồn tại — sinh lại tối đa MaxAttempts lần cho tới khi duy nhất.
    /// </summary>
    public static string GenerateUniqueCode(string prefix, int digitCount, Func<string, bool> codeExists)
    {
        for (int attempt = 0; attempt < MaxAttempts; attempt++)
        {
            // The int cast overflows once digitCount exceeds 9. For 3 digits the range is 0 to
            // 999.
            var max = (int)Math.Pow(10, digitCount);  // exclusive, vd 1000 cho 3 số
            var number = Random.Next(0, max);
            // The zero-filled format string pads, so 7 with 3 digits gives prefix + "007".
            var code = prefix + number.ToString(new string('0', digitCount));
            if (!codeExists(code)) return code;
        }
        // Thrown once MaxAttempts draws all collide, which is likely when most codes in the range are
        // taken.
        throw new InvalidOperationException($"Không sinh được mã duy nhất với tiền tố '{prefix}' sau {MaxAttempts} lần thử.");
    }
}
